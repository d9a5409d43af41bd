using Settlings.Shared.Grid;

namespace Settlings.Shared.Game;

/// <summary>
/// The numbers are pinned explicitly, so a command keeps its value if entries are reordered; new
/// kinds should take the next free number.
/// </summary>
public enum CommandKind : byte
{
    PlaceBuilding = 0,
    SpawnCarriers = 1,
    Demolish = 2,
    SetPriority = 3,
    Survey = 4,
    SetActive = 5,
    QueueOrder = 6,
    CancelOrder = 7,
    SetOrderMode = 8,
    SetRecruitRank = 9,
    MoveSoldiers = 10,
    AttackBuilding = 11,
    CastSpell = 12,
    SendScout = 13,
    ProposeDiplomacy = 14,
    AnswerDiplomacy = 15,
    DeclareWar = 16,
    PostOffer = 17,
    CancelAgreement = 18,
    AcceptOffer = 19,
    ExpandPost = 20,
    SetGuards = 21,
    MakePioneers = 22,
    DismissPioneers = 23,
    SetWorkArea = 24,
    SetGarrison = 25,
    BuildBoat = 26,
    LoadFerry = 27,
    UnloadFerry = 28,
    StartExpedition = 29,
    AttackUnit = 30,
    Patrol = 31
}

/// <summary>
/// The outcome values follow declaration order, so adding entries anywhere but at the end changes
/// the numbers of the later ones.
/// </summary>
public enum CommandOutcome : byte
{
    Accepted,
    UnknownPlayer,
    UnknownCommand,
    OutOfBounds,
    BlockedTile,
    InvalidCount,
    RateLimited,
    NotAllowed,
    NoBuilding,
    OutsideTerritory,
    NoGeologist,
    TooSteep,
    Defeated,
    GameOver,
    NotEnoughMana,
    NoCarrier,
    NotReady,
    NotAtWar,
    NoProposal,
    AtWar,
    NoAgreement,
    MissingTool,
    NoBerth
}

public static class WorkAreas
{
    /// <summary>Radius of a farm's field.</summary>
    public const int FieldRadius = 5;
    /// <summary>Farthest zone move from base.</summary>
    public const int MaxMove = 20;

    /// <summary>
    /// Only buildings whose work style is Gather, Plant, Farm or Hunt may have their zone moved; a
    /// building without production rules never can.
    /// </summary>
    public static bool Movable(BuildingType type)
        => ProductionRules.For(type) is { Style: WorkStyle.Gather or WorkStyle.Plant or WorkStyle.Farm or WorkStyle.Hunt };

    /// <summary>Zone radius. Zero for a building without a work zone.</summary>
    public static int Radius(BuildingType type)
        => ProductionRules.For(type) is { Style: WorkStyle.Farm } ? FieldRadius
           : ProductionRules.For(type)?.Radius ?? 0;

    /// <summary>The middle of a building's work zone: the chosen point if there is one,
    /// the door for anything but a farm, and for a farm six tiles out from the door
    /// along its front.</summary>
    public static HexCoord Center(BuildingType type, Faction faction, HexCoord door, HexCoord? chosen = null, int turn = 0)
    {
        // A chosen point wins even for a farm, so a moved field no longer sits in front of the
        // door.
        if (chosen is { } center) return center;
        if (ProductionRules.For(type) is not { Style: WorkStyle.Farm }) return door;
        var d = HexDirections.Offset(Front(type, faction, turn));
        // The centre is FieldRadius + 1 steps out so the field's edge stays one tile clear of the
        // door; with the offset (1, 0) the middle is door + (6, 0).
        return door + new HexCoord(d.X * (FieldRadius + 1), d.Y * (FieldRadius + 1));
    }

    /// <summary>The number of fishing waters in <paramref name="radius"/> of <paramref name="center"/>,
    /// and the fish they hold together.</summary>
    public static (int Fish, int Schooling) FishInReach(HexMap map, HexCoord center, int radius)
    {
        int fish = 0, schooling = 0;
        foreach (var tile in FishWaters(map, center, radius))
        {
            fish++;
            schooling += map.Fish(tile);
        }

        return (fish, schooling);
    }

    /// <summary>Water tiles with fish in <paramref name="radius"/> of <paramref name="center"/>
    /// that border passable ground.</summary>
    public static IEnumerable<HexCoord> FishWaters(HexMap map, HexCoord center, int radius)
    {
        for (int dy = -radius; dy <= radius; dy++)
        {
            for (int dx = -radius; dx <= radius; dx++)
            {
                var tile = center + new HexCoord(dx, dy);
                // The square loop covers more than the hex, so the distance test trims its
                // corners; tiles off the map are skipped before the map is read.
                if (!map.Contains(tile) || HexCoord.Distance(center, tile) > radius
                    || map[tile] != Terrain.Water || map.Fish(tile) == 0)
                    continue;
                // A water tile counts once however many passable neighbours it has, because of the
                // break.
                foreach (var direction in HexDirections.All)
                    if (map.IsPassable(tile.Neighbor(direction)))
                    {
                        yield return tile;
                        break;
                    }
            }
        }
    }

    /// <summary>The side a farm's field lies on, turned by <paramref name="turn"/> steps.</summary>
    public static HexDirection Front(BuildingType type, Faction faction, int turn)
        => (HexDirection)((((byte)Front(type, faction) + turn % HexDirections.Count) + HexDirections.Count) % HexDirections.Count);

    /// <summary>The direction whose offset lies farthest from the middle of the building's shape.</summary>
    public static HexDirection Front(BuildingType type, Faction faction) // chooses the direction.
    {
        var walls = BuildingData.Shape(type, faction);
        double x = 0, y = 0;
        foreach (var tile in walls.Tiles) { x += tile.X; y += tile.Y; }
        // An empty shape would divide by zero and leave NaN, so the loop would keep East.
        x /= walls.Tiles.Count; y /= walls.Tiles.Count;
        var mostFreedom = HexDirection.East;
        double mostDistance = double.MinValue;
        foreach (var direction in HexDirections.All)
        {
            var o = HexDirections.Offset(direction);
            // This maps axial offsets to flat coordinates, x shifted by half a row and y scaled by
            // about sqrt(3)/2, so distances are equal in every direction.
            var dx = o.X - o.Y * 0.5 - (x - y * 0.5);
            var dy = (o.Y - y) * 0.866;
            // The comparison is strict, so on a tie the earlier direction in HexDirections.All
            // wins.
            if (dx * dx + dy * dy > mostDistance)
            { mostFreedom = direction; mostDistance = dx * dx + dy * dy; }
        }
        return mostFreedom;
    }
}

/// <summary>
/// The expansions are bit flags, so one post can hold both Storehouse and Stables at the same time.
/// </summary>
[Flags]
public enum PostExpansions : byte { None, Storehouse = 1, Stables = 2 }
