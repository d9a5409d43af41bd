/*
 * Builds a one-time snapshot of the bot's own side from a ClientWorld: its buildings and building
 * counts, stock, settlers, enemy towers and the land it can walk. The View constructor first walks
 * the owned buildings, then all settlers, and then searches outward over owned, steppable land to
 * find reachable tiles. Layouts that are pending but not yet placed are counted as sites in the
 * counts, the military tiles and the tower totals. All fields are filled in the constructor, and
 * the public members only read from them afterwards.
 */
using System.Collections.Immutable;

using Settlings.Protocol;

using Settlings.Shared.Grid;

using Settlings.Shared.Game;

namespace Settlings.Client.Core.Bots;

public sealed partial class AiPlayer : IBot
{
    /// <summary>The tuning knobs of one AI personality.</summary>
    private sealed partial record Profile;

    /// <summary>
    /// Holds the state exactly as it was when it was built, so it does not follow later changes to
    /// the world.
    /// </summary>
    private sealed class View
    {
        public List<int> FreeSoldierIds { get; } = new();
        public List<int> FreeGuardIds { get; } = new();
        public List<HexCoord> EnemySoldiers { get; } = new();
        /// <summary>Our soldiers, by id.</summary>
        public Dictionary<int, ClientSettler> Soldiers { get; } = new();

        /// <summary>
        /// The pending layouts are counted as sites even though they are not yet in
        /// world.Buildings. Any building id in gone is left out of Enemies.
        /// </summary>
        public View(ClientWorld world, IEnumerable<(BuildingType Type, HexCoord Tile)> pending, IReadOnlySet<int> gone)
        {
            World = world;
            Start = world.StartTile;
            foreach (var b in world.Buildings.Values)
                if (b.Player==world.PlayerId && !b.Demolishing)
                {
                    _own.Add(b);
                    if (b.Type is BuildingType.Storage or BuildingType.Pile)
                    {
                        // Storehouses and piles add every Inputs slot into the matching good, so
                        // Inputs is read as indexed by Good across all Goods.Count slots.
                        for (int i = 0; i < _stock.Length; i++) _stock[i] += b.Inputs[i];
                    }
                    else if (!b.IsSite && ProductionRules.For(b.Type) is { Output: { } good })
                    {
                        // Only finished producers add to the stock, adding their waiting Output to
                        // their single output good. Sites add nothing.
                        _stock[(int)good] += b.Output;
                    }
                    // Piles still count toward _own and the stock, but not toward the type counts,
                    // Total or Sites.
                    if (b.Type != BuildingType.Pile)
                    {
                        _counts[b.Type] = _counts.GetValueOrDefault(b.Type)+1;
                        Total++;
                        if (b.IsSite) { Sites++; _siteCounts[b.Type] = _siteCounts.GetValueOrDefault(b.Type)+1; }
                    }
                }
            // Everything laid out that has not been placed yet counts as a site.
            foreach (var (type, _) in pending) { _counts[type] = _counts.GetValueOrDefault(type)+1; _siteCounts[type] = _siteCounts.GetValueOrDefault(type)+1; }
            // Includes owned military sites as well as pending military layouts.
            Military = _own.Where(b => MilitaryRules.IsMilitary(b.Type)).Select(b => b.Tile).Concat(pending.Where(p => MilitaryRules.IsMilitary(p.Type)).Select(p => p.Tile)).ToList();
            // Holds the ids of buildings that have at least one soldier garrisoned at the current
            // tick.
            var manned = world.Settlers.Values.Where(s => s.Player==world.PlayerId && MilitaryRules.IsSoldier(s.Kind) && s.Home >= 0 && s.TaskAt(world.Tick)==SettlerTask.Garrisoned).Select(s => s.Home).ToHashSet();
            var walkable = ReachableLand(world, Start).ToHashSet();
            // A pending military layout has no garrison, so it counts as unmanned whenever its
            // tile is reachable from Start.
            UnmannedTowers = _own.Count(b => MilitaryRules.IsMilitary(b.Type) && !manned.Contains(b.Id) && walkable.Contains(b.Tile)) + pending.Count(p => MilitaryRules.IsMilitary(p.Type) && walkable.Contains(p.Tile));
            // Counts all owned military buildings, sites included, plus pending ones, minus one.
            // For example, 3 owned and 1 pending gives 3.
            Towers = _own.Count(b => MilitaryRules.IsMilitary(b.Type)) - 1 + pending.Count(p => MilitaryRules.IsMilitary(p.Type));
            // Spares: every garrisoned soldier beyond the first one in each building.
            Spares = world.Settlers.Values
                .Where(s => s.Player==world.PlayerId && MilitaryRules.IsSoldier(s.Kind) && s.Home >= 0 && s.TaskAt(world.Tick)==SettlerTask.Garrisoned && world.Buildings.ContainsKey(s.Home))
                .GroupBy(s => s.Home)
                .OrderBy(g => g.Key)
                .SelectMany(g => g.OrderBy(s => s.Id).Skip(1).Select(s => (s.Id, world.Buildings[g.Key].Tile)))
                .ToList();
            // Only finished military buildings count, and only those of players still Playing and
            // at war with us.
            Enemies = world.Buildings.Values.Where(b => b.Player!=world.PlayerId && !b.IsSite && MilitaryRules.IsMilitary(b.Type) && !gone.Contains(b.Id) && world.StatusOf(b.Player)==PlayerStatus.Playing && world.AtWar(world.PlayerId, b.Player)).ToList();
            foreach (var s in world.Settlers.Values)
                if (s.Player!=world.PlayerId)
                {
                    // Enemy settlers are kept only if they have no home building, recorded at
                    // their tile for the current tick.
                    if (SeemsSoldier(s.Kind) && s.Home < 0 && world.AtWar(world.PlayerId, s.Player)) EnemySoldiers.Add(s.TileAt(world.Map, world.Tick));
                }
                else
                {
                    // A settler counts as idle only when its state is Idle and it also has no
                    // task.
                    bool idle = s.StateAt(world.Tick)==SettlerState.Idle && s.TaskAt(world.Tick)==SettlerTask.None;
                    if (MilitaryRules.IsSoldier(s.Kind)) Soldiers[s.Id] = s;
                    if (s.Kind==SettlerKind.Carrier && idle) IdleCarriers++;
                    else if (s.Kind==SettlerKind.Geologist && idle) IdleGeologists++;
                    else if (MilitaryRules.IsSoldier(s.Kind) && s.Home < 0)
                    {
                        // Ungarrisoned soldiers stand where they were left.
                        FreeSoldiers++; FreeSoldierIds.Add(s.Id);
                        if (!MilitaryRules.IsSpecial(s.Kind)) FreeGuardIds.Add(s.Id);
                    }
                }
            // The search starts from Start if we still own it. Otherwise it starts from the
            // finished military building on our own land that is nearest Start, with ties broken
            // by lower id. If there is no such building, it falls back to Start.
            var hub = world.OwnerOf(Start)==world.PlayerId
                ? Start
                : _own.Where(b => MilitaryRules.IsMilitary(b.Type) && !b.IsSite && world.OwnerOf(b.Tile)==world.PlayerId)
                    .OrderBy(b => HexCoord.Distance(b.Tile, Start)).ThenBy(b => b.Id)
                    .Select(b => b.Tile).DefaultIfEmpty(Start).First();
            OwnTiles = ReachableLand(world, hub);
            _reachable = OwnTiles.ToHashSet();
            Stores = _own.Where(b => b.Type is BuildingType.Storage or BuildingType.Pile).Select(b => b.Tile).ToList();
            // With no storehouse or pile, Start stands in as the only store, so distance checks
            // always have at least one point.
            if (Stores.Count == 0) Stores = [Start];
            // A non-store building or a pending layout qualifies only if every store is more than
            // StoreReach away from it. Among those, the one nearest Start is chosen, and the
            // result is null if none qualify.
            FarFromStores = _own.Where(b => b.Type is not (BuildingType.Storage or BuildingType.Pile)).Select(b => b.Tile)
                .Concat(pending.Select(p => p.Tile))
                .Where(t => Stores.All(s => HexCoord.Distance(s, t) > StoreReach))
                .OrderBy(t => HexCoord.Distance(Start, t))
                .Select(t => (HexCoord?)t)
                .FirstOrDefault();
        }

        /// <summary>
        /// Breadth-first search over tiles we own that lie within LandRadius of start and can be
        /// stepped onto from the previous tile. The start tile is always included, even if it is
        /// not owned.
        /// </summary>
        private static IReadOnlyList<HexCoord> ReachableLand(ClientWorld world, HexCoord start)
        {
            var board = world.Map;
            var reached = new HashSet<HexCoord> { start };
            var queue = new Queue<HexCoord>(reached);
            while (queue.TryDequeue(out var tile))
                foreach (HexDirection direction in HexDirections.All)
                {
                    var next = tile.Neighbor(direction);
                    // reached.Add returns false for a tile already seen, so each tile is queued at
                    // most once.
                    if (board.Contains(next) && world.OwnerOf(next) == world.PlayerId && HexCoord.Distance(start, next) <= LandRadius && WalkTiming.CanStep(board, tile, next) && reached.Add(next)) queue.Enqueue(next);
                }
            // Sorting by distance, then Y, then X gives the same order every time for the same
            // tiles.
            return reached.OrderBy(t => HexCoord.Distance(start, t)).ThenBy(t => t.Y).ThenBy(t => t.X).ToList();
        }

        public ClientWorld World { get; }
        public HexCoord Start { get; }
        public int Total { get; }
        public int Sites { get; }
        public int IdleCarriers { get; }
        public int IdleGeologists { get; }
        public int FreeSoldiers { get; }
        public int UnmannedTowers { get; }
        public int Towers { get; }
        public IReadOnlyList<HexCoord> Military { get; }
        public IReadOnlyList<HexCoord> OwnTiles { get; }
        public bool Reaches(HexCoord tile) => _reachable.Contains(tile);
        public int Count(BuildingType type) => _counts.GetValueOrDefault(type);
        public IEnumerable<HexCoord> Own(BuildingType type) => _own.Where(b => b.Type == type).Select(b => b.Tile);
        public IEnumerable<ClientBuilding> OwnBuildings(BuildingType type) => _own.Where(b => b.Type == type);
        /// <summary>Every owned building, finished or not.</summary>
        public IReadOnlyList<ClientBuilding> OwnBuildingsAnyState() => _own;
        public IEnumerable<ClientBuilding> OwnSites => _own.Where(b => b.IsSite);
        public IReadOnlyList<HexCoord> Stores { get; }
        /// <summary>The building or site nearest the start that lies beyond the reach of every store, if any.</summary>
        public HexCoord? FarFromStores { get; }
        public IReadOnlyList<(int Id, HexCoord Tile)> Spares { get; }
        public IReadOnlyList<ClientBuilding> Enemies { get; }
        public int Stock(Good good) => _stock[(int)good];
        /// <summary>
        /// Compares the stock against all three costs: planks, stone and hides. The stock includes
        /// output still waiting at producers, not only goods held in storehouses.
        /// </summary>
        public bool CanAfford(BuildingType type) => Stock(Good.Plank)>=World.CostOf(type).Planks && Stock(Good.Stone)>=World.CostOf(type).Stone && Stock(Good.Hide)>=World.CostOf(type).Hides;
        /// <summary>Finished buildings with no site of the same kind still waiting on it.</summary>
        public int Finished(BuildingType type) => Count(type) - SitesOf(type);
        public int SitesOf(BuildingType type) => _siteCounts.GetValueOrDefault(type);
        private readonly Dictionary<BuildingType, int> _counts = new();
        private readonly Dictionary<BuildingType, int> _siteCounts = new();
        /// <summary>
        /// A set built from OwnTiles so that Reaches can look up a tile quickly. It is based on the
        /// hub, not on Start.
        /// </summary>
        private readonly HashSet<HexCoord> _reachable;
        /// <summary>Total stock across the storehouses plus the output waiting at finished producers.</summary>
        private readonly int[] _stock = new int[Goods.Count];
        private readonly List<ClientBuilding> _own = new();
    }
}
