using Settlings.Shared.Grid;

namespace Settlings.Shared.Game;

/// <summary>
/// The dock: where boats are built and what an expedition takes along. The dock stands on the
/// shore with its door on land; the open water near the door is the berth its boats use.
/// </summary>
public static class DockRules
{
    /// <summary>The hex range at which a dock takes what it is built to carry.</summary>
    public const int LoadReach = 4;

    /// <summary>Men one ferry lifts.</summary>
    public const int FerryCapacity = 12;

    // Who an expedition lands with.
    public const int ExpeditionBuilders = 2;
    public const int ExpeditionDiggers = 1;
    public const int ExpeditionCarriers = 4;
    public const int ExpeditionPioneers = 2;

    public const int ExpeditionStake = 5;
    public const int ExpeditionReach = 8;

    /// <summary>How far from the door a berth is looked for, in hexes.</summary>
    public const int BerthReach = 3;

    /// <summary>How many boat orders a dock holds at once.</summary>
    public const int MaxOrders = 4;

    /// <summary>The top of the progress range, which is a state rather than a progress.</summary>
    public const int WaitingForPlanks = 127;

    /// <summary>What an expedition sends of each good for a faction: what the faction's dock
    /// and small tower cost, and two shovels.</summary>
    public static int ExpeditionGoods(Good good, Faction faction)
    {
        // The dock's cost and the small tower's cost both come through the faction's exchanges, so
        // an expedition carries what that faction actually pays.
        BuildingCost dock = FactionRules.Cost(BuildingType.Dock, faction);
        BuildingCost tower = FactionRules.Cost(BuildingType.SmallTower, faction);
        // Shovels are always 2, whatever the buildings cost.
        return good == Good.Shovel ? 2 : dock.Of(good) + tower.Of(good);
    }

    /// <summary>How long one boat takes: a warship twice as long as any other boat.</summary>
    public static int BuildSeconds(SettlerKind boat) => boat == SettlerKind.Warship ? 90 : 45;

    /// <summary>What one boat takes, per material: a cargo boat is the cheapest, a warship
    /// also needs iron.</summary>
    public static int Planks(SettlerKind boat) => Cost(boat, Good.Plank);
    public static int Cost(SettlerKind boat, Good good) => boat switch
    {
        SettlerKind.Ferry when good == Good.Plank => 6,
        SettlerKind.CargoBoat when good == Good.Plank => 4,
        SettlerKind.Warship when good == Good.Plank => 8,
        SettlerKind.Warship when good == Good.Iron => 4,
        _ => 0,
    };

    /// <summary>Where a dock can stand: ground that takes buildings, a beach, or water.</summary>
    public static bool CanStandOn(Terrain terrain) =>
        TerrainRules.Info(terrain).Build == BuildRule.Buildings ||
        terrain is Terrain.Beach or Terrain.Water or Terrain.Shallows;

    /// <summary>Whether the dock's door is on the map and on passable ground.</summary>
    public static bool DoorOnShore(HexMap map, HexCoord door) => map.Contains(door) && map.IsPassable(door);

    /// <summary>The boat's tile: OPEN WATER beside the dock. The dock stands ON THE SHORE (its
    /// door facing the sea), and its boats sit out where a boat can turn, not before its own gate.</summary>
    public static HexCoord? Berth(HexMap map, HexCoord door, Faction faction = Faction.Forest, int turn = 0)
    {
        // The dock's OWN footprint, whatever family it is: every family's dock stands where a
        // boat has room to turn, not only where the forest's does.
        HashSet<HexCoord> stand = BuildingRules.Footprint(BuildingType.Dock, faction, door, turn).ToHashSet();
        // The first hit always wins on distance, since nothing is nearer than the starting
        // maximum. By the time the tie-break reads the best so far, it is always set.
        HexCoord? best = null;
        int bestDistance = int.MaxValue;
        // The loop scans a square of offsets, and the distance test trims it to a hex of radius
        // BerthReach around the door.
        for (int q = -BerthReach; q <= BerthReach; q++)
        for (int r = -BerthReach; r <= BerthReach; r++)
        {
            HexCoord o = door + new HexCoord(q, r);
            int distance = HexCoord.Distance(door, o);
            if (distance <= BerthReach &&
                map.Contains(o) &&
                WalkTiming.Sailable(map[o]) &&
                // OPEN water: on the coast, so a ship does not pick a cove to sit in.
                OpenWater(map, o) &&
                // NOT the dock's own stand: a dock on the shallows has water beside its door,
                // and the berth goes IN FRONT of it, not inside it.
                !stand.Contains(o) &&
                // The closest open water, ties going to the lowest row, then the lowest column.
                (distance < bestDistance || distance == bestDistance &&
                    (o.Y, o.X).CompareTo((best!.Value.Y, best.Value.X)) < 0))
            {
                best = o;
                bestDistance = distance;
            }
        }
        // Null means no open, sailable tile outside the dock's footprint lies within reach.
        return best;
    }

    /// <summary>OPEN WATER: at least three of its neighbours are sailable, so a boat is always
    /// free to turn for the sea.</summary>
    private static bool OpenWater(HexMap map, HexCoord tile)
    {
        // Neighbours off the map count as closed. A tile on the map edge therefore needs more of
        // its neighbours on the map to qualify.
        int open = 0;
        foreach (HexDirection direction in HexDirections.All)
        {
            HexCoord o = tile.Neighbor(direction);
            if (map.Contains(o) && WalkTiming.Sailable(map[o]))
                open++;
        }
        // Three out of six neighbours is the threshold.
        return open >= 3;
    }

    /// <summary>The whole thing in one int: <c>count | p0&lt;&lt;3 | p1&lt;&lt;5 | p2&lt;&lt;7 | p3&lt;&lt;9 |
    /// progress&lt;&lt;11 | expedition&lt;&lt;18</c>. A packed int crosses every seam the
    /// fields did and stays one value.</summary>
    public static int Pack(IReadOnlyList<SettlerKind> orders, int progress, ExpeditionPhase expedition = ExpeditionPhase.None)
    {
        // Orders past MaxOrders are dropped. The count needs 3 bits, and 4 orders take 2 bits
        // each, which fills bits 3 to 10.
        int count = Math.Min(orders.Count, MaxOrders);
        int packed = count;
        for (int i = 0; i < count; i++)
            packed |= OrderCode(orders[i]) << (3 + 2 * i);
        // Progress is clamped to 0..127 so that it fits its 7 bits at 11 to 17 and cannot spill
        // into the phase bits. For example, a Ferry then a Warship at progress 50 packs to 2 | 8 |
        // 64 | 102400 = 102474.
        return packed | (Math.Clamp(progress, 0, WaitingForPlanks) << 11) | ((int)expedition << 18);
    }

    /// <summary>
    /// A cargo boat and an empty slot share code 0. The count is therefore what tells the two
    /// apart.
    /// </summary>
    private static int OrderCode(SettlerKind boat) => boat switch
    {
        SettlerKind.Ferry => 1,
        SettlerKind.Warship => 2,
        _ => 0,
    };

    /// <summary>The orders and the progress back out, in order. Takes any int and reads it
    /// as it stands; an empty code is a cargo boat.</summary>
    public static (SettlerKind[] Orders, int Progress) Unpack(int packed)
    {
        // The count is read as 3 bits, so from an arbitrary int it can be anything from 0 to 7.
        SettlerKind[] orders = new SettlerKind[packed & 7];
        for (int i = 0; i < orders.Length; i++)
            orders[i] = (packed >> (3 + 2 * i) & 3) switch
            {
                1 => SettlerKind.Ferry,
                2 => SettlerKind.Warship,
                _ => SettlerKind.CargoBoat,
            };
        // Progress comes back as stored, 0 to 127, with 127 meaning it is waiting for planks.
        return (orders, (packed >> 11) & WaitingForPlanks);
    }

    /// <summary>
    /// The phase is the two bits at 18 and 19.
    /// </summary>
    public static ExpeditionPhase ExpeditionOf(int packed) => (ExpeditionPhase)((packed >> 18) & 3);

    /// <summary>Whether an int is a valid dock packing: not negative, nothing above the phase
    /// bits, no more than <see cref="MaxOrders"/> orders, a progress of at most 100 or the wait
    /// for planks, no order code 3, and no order code set past the order count.</summary>
    public static bool IsValid(int packed)
    {
        // Bits 20 and up must be clear, and the sign check covers bit 31 as well.
        if (packed < 0 || packed >> 20 != 0 || (packed & 7) > MaxOrders)
            return false;
        int progress = (packed >> 11) & WaitingForPlanks;
        // Values 101 to 126 fit the field, but they are neither a percentage nor the wait for
        // planks.
        if (progress is > 100 and < WaitingForPlanks)
            return false;
        for (int i = 0; i < MaxOrders; i++)
        {
            int code = (packed >> (3 + 2 * i)) & 3;
            // A non-zero code past the count would be silently lost by Unpack. Code 3 has no boat
            // kind, so both are rejected.
            if (code != 0 && i >= (packed & 7) || code == 3)
                return false;
        }
        return true;
    }

    /// <summary>The goods an expedition's shiploads carry, kind by kind.</summary>
    public static readonly Good[] ExpeditionKinds = [Good.Plank, Good.Stone, Good.Hide, Good.Shovel];

    // And what one BOAT is made of: planks, then iron.
    public static readonly Good[] BoatGoods = [Good.Plank, Good.Iron];
}
