using System.Collections.Generic;
using System.Linq;
using Settlings.Shared.Grid;

namespace Settlings.Shared.Game;

// What the buildings cost, hold and allow.
public static class BuildingRules
{
    // How far from a door a way out must reach.
    public const int WayOutReach = 8;

    // The goods that are building materials.
    public static IReadOnlyList<Good> Materials { get; } = Goods.All.Where((Good g) => GameData.Base.Good(g).Material).ToList().AsReadOnly();

    public static BuildingCost Cost(BuildingType type)
    {
        return GameData.Base.Building(type).Cost;
    }

    // The buildings built on the grid: all but a pile and the expansions,
    // which live under their main building.
    // See buildings.md#Free-standing and where they stand.
    public static bool IsPlaceable(BuildingType type)
    {
        return type switch
        {
            BuildingType.Pile => false,
            BuildingType.Storehouse => false,
            BuildingType.Stables => false,
            _ => true,
        };
    }

    // An expansion lives under its main building — two buildings on one tile
    // (buildings.md#Expansions).
    public static bool IsExpansion(BuildingType type)
    {
        return type is BuildingType.Storehouse or BuildingType.Stables;
    }

    // The figure an expansion adds under its main building, or none.
    public static PostExpansions ExpansionFlag(BuildingType type)
    {
        return type switch
        {
            BuildingType.Storehouse => PostExpansions.Storehouse,
            BuildingType.Stables => PostExpansions.Stables,
            _ => PostExpansions.None,
        };
    }

    // The buildings that stand on mine ground.
    public static bool IsMine(BuildingType type)
    {
        return type is BuildingType.CoalMine or BuildingType.IronMine or BuildingType.StoneMine or BuildingType.GoldMine;
    }

    // What a building may stand on. A dock follows its own rules; a pile may
    // stand on beach sand too. A mine needs mine ground, everything else
    // natural ground.
    public static bool CanStandOn(BuildingType type, Terrain terrain)
    {
        if (type == BuildingType.Dock)
        {
            return DockRules.CanStandOn(terrain);
        }
        if (type == BuildingType.Pile && terrain == Terrain.Beach)
        {
            return true;
        }
        // A mine needs ground whose build kind is Mine; any other building needs Natural, so
        // neither can stand on the other's ground.
        BuildRule required = ((!IsMine(type)) ? BuildRule.Buildings : BuildRule.Mines);
        return TerrainRules.Info(terrain).Build == required;
    }

    // How big a building is; size decides reach and claim (buildings.md#Size).
    public static BuildingSize Size(BuildingType type)
    {
        return GameData.Base.Building(type).Size;
    }

    // The tiles a building whose door is at `tile` occupies on `faction`'s
    // grid.
    // See buildings.md#the-data and region-grid.md#Builds.
    public static IEnumerable<HexCoord> Footprint(BuildingType type, Faction faction, HexCoord tile, int turn = 0)
    {
        return BuildingData.Shape(type, faction).At(tile, turn);
    }

    // How far a footprint reaches from its door (buildings.md#Solid footprint).
    public static int FootprintReach(BuildingType type, Faction faction)
    {
        return BuildingData.Shape(type, faction).Reach;
    }

    // The solid tiles of a footprint: the tiles whose six neighbours all lie
    // inside it. Only these refuse passage — the edge tiles stand around them
    // as gaps (road-map.md#Solid and passable footprint tiles).
    public static List<HexCoord> SolidBody(BuildingType type, Faction faction, HexCoord door, int turn = 0)
    {
        // A hash set drops duplicate tiles and makes each neighbour test cheap.
        HashSet<HexCoord> occupied = Footprint(type, faction, door, turn).ToHashSet();
        List<HexCoord> body = new List<HexCoord>();
        foreach (HexCoord point in occupied)
        {
            bool encircled = true;
            System.ReadOnlySpan<HexDirection> all = HexDirections.All;
            for (int i = 0; i < all.Length; i++)
            {
                HexDirection direction = all[i];
                // A tile at the footprint's edge has at least one neighbour outside, so only inner
                // tiles count as solid; a footprint two tiles thick or less has none.
                encircled &= occupied.Contains(point.Neighbor(direction));
            }
            if (encircled)
            {
                body.Add(point);
            }
        }
        return body;
    }

    // Whether a door still has a way out — a tile `WayOutReach` away reached
    // over passable ground that can be stepped on and that `solid` does not
    // block.
    // See large-buildings.md#Ways out.
    public static bool HasWayOut(HexMap map, HexCoord door, System.Func<HexCoord, bool> solid)
    {
        // The door itself is never tested against `solid` or terrain; only the steps away from it
        // are.
        HashSet<HexCoord> seen = new HashSet<HexCoord> { door };
        Queue<HexCoord> queue = new Queue<HexCoord>(new[] { door });
        while (queue.TryDequeue(out var tile))
        {
            // The search stops at the first tile 8 or more steps from the door, in straight
            // distance, not path length.
            if (HexCoord.Distance(door, tile) >= WayOutReach)
            {
                return true;
            }
            System.ReadOnlySpan<HexDirection> all = HexDirections.All;
            for (int i = 0; i < all.Length; i++)
            {
                HexCoord next = tile.Neighbor(all[i]);
                // Tiles are marked seen only once they prove passable, so a tile refused from one
                // side may still be reached from another.
                if (map.Contains(next) && !seen.Contains(next) && TerrainRules.IsPassable(map[next]) && WalkTiming.CanStep(map, tile, next) && !solid(next) && seen.Add(next))
                {
                    queue.Enqueue(next);
                }
            }
        }
        return false;
    }

    // Two footprints overlap when any tile of one is a tile of the other.
    public static bool FootprintsOverlap(
        BuildingType a,
        Faction factionA,
        HexCoord atA,
        BuildingType b,
        Faction factionB,
        HexCoord atB,
        int turnA = 0,
        int turnB = 0)
    {
        // If the doors are further apart than the two reaches together, no tiles can meet, so the
        // footprints are never built.
        if (HexCoord.Distance(atA, atB) > FootprintReach(a, factionA) + FootprintReach(b, factionB))
        {
            return false;
        }
        HashSet<HexCoord> one = Footprint(a, factionA, atA, turnA).ToHashSet();
        return Footprint(b, factionB, atB, turnB).Any(one.Contains);
    }

    // What a hand may stop at will: everything with production, barracks
    // included.
    // See buildings.md#Drop/Idle.
    public static bool CanBeStopped(BuildingType type)
    {
        return ProductionRules.For(type) != null || type == BuildingType.Barracks;
    }

    // What a hand may demolish at will: everything but a pile of goods and an
    // expansion (buildings.md#Expansions).
    public static bool IsDemolishable(BuildingType type)
    {
        if (type != BuildingType.Pile)
        {
            // Piles and expansions are refused; every other type may be demolished.
            return !IsExpansion(type);
        }
        return false;
    }

    public static int Refund(int materials)
    {
        // Half the materials come back, rounded down, e.g. 5 gives 2 and 1 gives 0.
        return materials / 2;
    }

    public static int ClaimRadius(BuildingType type)
    {
        return GameData.Base.Building(type).Claim;
    }

    // How many hands live in a building.
    // See buildings.md#Workers.
    public static int Residents(BuildingType type)
    {
        return GameData.Base.Building(type).Residents;
    }
}
