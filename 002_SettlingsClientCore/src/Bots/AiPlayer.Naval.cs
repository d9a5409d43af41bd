using System.Numerics;
using Settlings.Client.Core;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Protocol;

namespace Settlings.Client.Core.Bots;

public sealed partial class AiPlayer : IBot
{
    // ── Naval: warships and trade ───────────────────────────────────────────────
    /// <summary>
    /// Keeps boats ordered at the ports, settles the player's own islands with a port and
    /// a city, runs the warships, and launches expeditions to neutral islands.
    /// </summary>
    private void Naval(View view)
    {
        if (!_profile.FullMining || !SeaMap(view.World))
        {
            return;
        }
        var world = view.World;
        var land = Land(world);
        var home = land.IslandOf(view.Start);

        var docks = view.OwnBuildings(BuildingType.Dock).Where(HasBerth).ToList();
        if (docks.Count == 0)
        {
            return;
        }
        // A boat counts as at hand unless it is aboard a boat or warship of this player; one
        // carried by a foreign vessel or a ferry is still counted as at hand.
        var ashore = world.Settlers.Values
            .Where(s => s.Player == world.PlayerId && Boats.IsBoat(s.Kind)
                        && (s.TaskAt(world.Tick) != SettlerTask.Aboard
                            || s.Home < 0
                            || world.Settlers[s.Home].Kind is not (SettlerKind.CargoBoat or SettlerKind.Warship)
                            || world.Settlers[s.Home].Player != world.PlayerId))
            .Select(s => s.Kind).ToList();
        // Completed docks are preferred, and ties go to the lowest id, so the same dock is picked
        // each time while nothing changes.
        var dock = docks.OrderBy(d => !d.IsSite ? 0 : 1).ThenBy(d => d.Id).First();

        // One boat of each kind is kept at hand, ordered when none is ashore or on order.
        foreach (var want in new[] { SettlerKind.CargoBoat, SettlerKind.Ferry })
        {
            // Each call orders at most one boat and returns, so the port and city work below waits
            // until every wanted boat is ashore or on order. No order is placed once the dock's
            // queue holds four.
            if (!ashore.Contains(want) && !docks.Any(d => d.BoatOrders.Contains(want)) && dock.BoatOrders.Length < DockRules.MaxOrders)
            {
                _client.BuildBoat(dock.Tile, want);
                LastDecision = $"ordering a {want} at {dock.Tile}";
                return;
            }
        }

        // Every island of ours gets a port first, then a city.
        foreach (var island in OwnIslands(view, land).Where(id => SeaRegion.MayBuildCities(view, land, id)))
        {
            // Pending placements count as well, so that a dock or city already sent off is not
            // ordered a second time before it appears.
            bool hasPort = view.OwnBuildings(BuildingType.Dock).Any(b => land.IslandOf(b.Tile) == island)
                           || _pending.Values.Any(p => p.Type == BuildingType.Dock && land.IslandOf(p.Tile) == island);
            bool hasCity = view.OwnBuildingsAnyState().Any(b => b.Type == BuildingType.Storage && land.IslandOf(b.Tile) == island)
                           || _pending.Values.Any(p => p.Type == BuildingType.Storage && land.IslandOf(p.Tile) == island);
            BuildingType? wanted = !hasPort ? BuildingType.Dock
                                 : !hasCity ? BuildingType.Storage : null;
            // When an island has no suitable spot the loop goes on to the next island rather than
            // returning.
            if (wanted is { } type && IslandSpot(view, land, island, type) is { } spot)
            {
                Place(type, spot);
                LastDecision += $" (on island {island})";
                return;
            }
        }

        // Keep the armada up and send it out on patrol.
        Warships(view, land, dock, ashore);

        NavalAttack(view, land, dock);

        // An expedition needs a boat ashore and none on order, because the boat that would carry
        // it must not be one still being built; at most three are ever launched, spaced by
        // ExpeditionEveryTicks.
        if (world.Tick < _nextExpedition || _expeditions >= MaxExpeditions || !ashore.Contains(SettlerKind.CargoBoat)
            || docks.SelectMany(d => d.BoatOrders).Any(o => o == SettlerKind.CargoBoat))
        {
            return;
        }
        var from = dock;
        if (DockRules.Berth(world.Map, from.Tile, world.Faction) is not { } s) { return; }

        var sea = land.WaterOf(s);
        var mine = OwnIslands(view, land);
        // Islands where any other player has a building count as taken and are never aimed at.
        var taken      = world.Buildings.Values.Where(b => b.Player != world.PlayerId).Select(b => land.IslandOf(b.Tile)).ToHashSet();
        HexCoord? nearest = null;
        var nearestDistance = int.MaxValue;
        var nearestRoomy      = false;
        var bigIsland = land.IslandSize(home);
        for (var n = 1; n <= land.IslandCount; n++)
        {
            if (mine.Contains(n) || taken.Contains(n) || _expeditionIslands.Contains(n)
                || land.IslandSize(n) < IslandWorthSettling || land.IslandSize(n) * 2 > bigIsland)
            {
                continue;
            }
            foreach (var t in land.TilesOf(n))
            {
                // Only unowned tiles on the shore of the port's own sea.
                if (world.OwnerOf(t) >= 0 || !land.OnShoreOf(t, sea, 2))
                {
                    continue;
                }
                var d   = HexCoord.Distance(t, from.Tile);
                // Once a roomy spot is held, nothing at the same or a greater distance can replace
                // it, so RoomToSettle is not run for it.
                if (nearestRoomy && d >= nearestDistance)
                {
                    continue;
                }
                var roomy = RoomToSettle(world, t);
                // While the best so far is not roomy, a roomy tile wins at any distance; among
                // tiles of equal roominess the nearer one wins. Once a roomy tile is found,
                // farther tiles are skipped before the costlier room check.
                if (nearestRoomy == roomy ? d < nearestDistance : roomy)
                {
                    nearestRoomy  = roomy;
                    nearestDistance = d;
                    nearest = t;
                }
            }
        }
        if (nearest is not { } target)
        {
            return;
        }
        _client.StartExpedition(from.Tile, target);
        _expeditionIslands.Add(land.IslandOf(target));
        _nextExpedition = world.Tick + ExpeditionEveryTicks;
        _expeditions++;
        LastDecision = $"sending an expedition to {target}";
        // Ticks are converted to whole minutes at 14 ticks per second; tick 2520 logs as "3m".
        History.Add($"{world.Tick / TicksPerSecond / 60}m expedition from {from.Tile} to {target}");
    }

    /// <summary>
    /// True when some spot near a candidate shore tile takes a whole city footprint whose
    /// tiles are in bounds, unowned, within five tiles of the shore, not mountain, fit for
    /// a city, and free of trees and rock.
    /// </summary>
    private static bool RoomToSettle(ClientWorld world, HexCoord shore)
    {
        foreach (var centre in Spots.Ring(shore, 4)) // enough to settle a city
        {
            var works = true;
            foreach (var h in BuildingRules.Footprint(BuildingType.Storage, world.Faction, centre))
            {
                if (!world.Map.Contains(h) || HexCoord.Distance(shore, h) > 5
                    || world.OwnerOf(h) >= 0 || world.Map[h] == Terrain.Mountain
                    || !BuildingRules.CanStandOn(BuildingType.Storage, world.Map[h])
                    || world.Trees.ContainsKey(h) || world.IsRockGround(h))
                {
                    works = false;
                    break;
                }
            }
            if (works)
            {
                return true;
            }
        }
        return false;
    }

    // ── Warships: keep an armada and bring it home ─────────────────────────────
    /// <summary>How many warships the armada is kept at.</summary>
    private int WarshipsWanted =>
        Level switch
        {
            AiLevel.Hard => 2,
            _ => 1,
        };

    /// <summary>
    /// <para>Builds warships, sends armed idle warships on patrol towards the nearest foe,
    /// and brings spent ones home to the berth.</para>
    /// <para>Called once per loop iteration before <see cref="NavalAttack"/> and before
    /// the expedition launch. Tick-based cooldown (<see cref="_warshipBusyUntil"/>) prevents
    /// the AI from issuing orders on top of actions already in flight.</para>
    /// </summary>
    private void Warships(View view, LandMap land, ClientBuilding dock, List<SettlerKind> boats)
    {
        var world = view.World; if (world.Tick < _nextWarships) { return; }
        // Warship handling runs at most once every 280 ticks, which is 20 seconds at 14 ticks per
        // second.
        _nextWarships = world.Tick + WarshipEveryTicks;
        var warships = world.Settlers.Values
            .Where(s => s.Player == world.PlayerId && s.Kind == SettlerKind.Warship)
            .OrderBy(s => s.Id).ToList();
        _onPatrol.RemoveWhere(id => !world.Settlers.ContainsKey(id));

        // Build another while a foe is near, the boats are at hand, and there is the wood for it.
        if (view.Enemies.Count > 0 && boats.Contains(SettlerKind.CargoBoat) && boats.Contains(SettlerKind.Ferry))
        {
            // Warships on order count alongside those afloat, so the queue never pushes the armada
            // past WarshipsWanted.
            var armada = warships.Count + view.OwnBuildings(BuildingType.Dock)
                .Sum(d => d.BoatOrders.Count(o => o == SettlerKind.Warship));
            if (armada < WarshipsWanted && view.Stock(Good.Plank) >= 4 && dock.BoatOrders.Length < DockRules.MaxOrders)
            {
                _client.BuildBoat(dock.Tile, SettlerKind.Warship);
                History.Add($"{world.Tick / TicksPerSecond / 60}m warship ordered at {dock.Tile}");
            }
        }
        if (warships.Count == 0 || DockRules.Berth(world.Map, dock.Tile, world.Faction) is not { } berth)
        {
            return;
        }
        foreach (var ship in warships)
        {
            var at  = ship.TileAt(world.Map, world.Tick);
            var idle = ship.StateAt(world.Tick) == SettlerState.Idle;
            // A ship on patrol that is found sleeping is marked on the first update; if it is
            // still sleeping at the next update, its patrol is dropped.
            if (!idle) { _lyingIdle.Remove(ship.Id); }
            else if (_onPatrol.Contains(ship.Id) && !_lyingIdle.Add(ship.Id))
            {
                // She has lain idle a whole update without going to sea, so her patrol is
                // dropped and she is free for a new order.
                _onPatrol.Remove(ship.Id);
                _lyingIdle.Remove(ship.Id);
            }

            // Skip armed ships that are still busy with a previous order (tick-based cooldown).
            if (_warshipBusyUntil.TryGetValue(ship.Id, out var busyUntil) && world.Tick < busyUntil && ship.Ammunition > 0) { continue; }

            // An empty ship always goes home. A partly spent ship, with fewer than 8 shots, goes
            // home only when it is idle and has no patrol.
            if (ship.Ammunition == 0 || ship.Ammunition < ShotsToSail && idle && !_onPatrol.Contains(ship.Id))
            {
                // Only ships that are idle or patrolling are moved, and only when they are more
                // than two tiles from the berth, so a ship already on its way in is not given the
                // order again.
                if (HexCoord.Distance(at, berth) > 2 && (idle || _onPatrol.Contains(ship.Id)))
                {
                    _client.MoveSoldiers([ship.Id], berth);
                }
                _onPatrol.Remove(ship.Id);
            }
            else if (ship.Ammunition >= ShotsToSail && idle && !_onPatrol.Contains(ship.Id) && view.Enemies.Count > 0)
            {
                // A patrol a short way out, towards the foe — through a Sea tile the keel can
                // cross, so every bay and channel is open to the armada.
                var foe = view.Enemies.MinBy(e => (HexCoord.Distance(e.Tile, berth), e.Id))!.Tile;
                var seaOfBerth = land.WaterOf(berth);
                HexCoord? bestPatrol = null;
                foreach (var t in Spots.Ring(berth, PatrolLength))
                {
                    // Patrol points lie at least 15 tiles from the berth and on the berth's own
                    // water body, so the ship can reach them without leaving that sea.
                    if (!world.Map.Contains(t) || HexCoord.Distance(berth, t) < 15 || land.WaterOf(t) != seaOfBerth)
                    {
                        continue;
                    }
                    // Ties in distance to the foe are broken by Y and then X, so the same point is
                    // chosen on every run.
                    if (bestPatrol is { } b && (HexCoord.Distance(t, foe), t.Y, t.X).CompareTo((HexCoord.Distance(b, foe), b.Y, b.X)) >= 0)
                    {
                        continue;
                    }
                    bestPatrol = t;
                }

                if (bestPatrol is { } patrol)
                {
                    _client.Patrol([ship.Id], patrol);
                    _onPatrol.Add(ship.Id);
                    History.Add($"{world.Tick / TicksPerSecond / 60}m warship {ship.Id} patrols to {patrol}");
                }
            }
        }
    }

    /// <summary>Which islands get a port and a city of their own.</summary>
    private static class SeaRegion
    {
        /// <summary>An island of ours other than the home one, large enough to be worth settling.</summary>
        public static bool MayBuildCities(View view, LandMap land, int island) =>
            island != land.IslandOf(view.Start) && land.IslandSize(island) >= IslandWorthSettling;
    }

    /// <summary>A dock that has a berth on the water to launch from.</summary>
    private bool HasBerth(ClientBuilding dock) =>
        DockRules.Berth(_client.World!.Map, dock.Tile, dock.Faction, dock.Turn) is not null;

    /// <summary>Every island the player owns, completed or still under construction —
    /// the ground is ours from the moment the claim is registered.</summary>
    private HashSet<int> OwnIslands(View view, LandMap land)
    {
        var islands = new HashSet<int>();
        foreach (var isle in view.OwnBuildingsAnyState().Select(b => land.IslandOf(b.Tile)).Where(n => n > 0))
        {
            islands.Add(isle);
        }
        return islands;
    }

    /// <summary>
    /// A place on <paramref name="island"/> near the first building there where a
    /// <paramref name="type"/> can go: our own ground, not recently refused, buildable,
    /// easy to level, clear of construction orders already in flight, and for a dock a
    /// berth on the same water as the map's corner.
    /// </summary>
    private HexCoord? IslandSpot(View view, LandMap land, int island, BuildingType type)
    {
        var world = view.World;
        var raised = view.OwnBuildingsAnyState().Where(b => land.IslandOf(b.Tile) == island).Select(b => b.Tile).ToList();
        if (raised.Count == 0)
        {
            return null;
        }
        // The first building found on the island is taken as the anchor, and the search ring is
        // centred on it.
        var anchor = raised[0];
        // Docks are accepted only if their berth lies on the same water as tile (0,0), which keeps
        // new ports on one shared sea.
        var cornerSea     = land.WaterOf(new HexCoord(0, 0));
        foreach (var tile in Spots.Ring(anchor, 16))
        {
            if (land.IslandOf(tile) != island || world.OwnerOf(tile) != world.PlayerId
                || _refusedUntil.ContainsKey(tile)
                || !world.CanBuildAt(tile, type)
                || !Levelling.IsEasy(world.Map, type, world.Faction, tile)
                || _pending.Values.Any(p => BuildingRules.FootprintsOverlap(p.Type, world.Faction, p.Tile, type, world.Faction, tile)))
            {
                continue;
            }
            if (type == BuildingType.Dock)
            {
                if (DockRules.Berth(world.Map, tile, world.Faction) is not { } s || land.WaterOf(s) != cornerSea)
                {
                    continue;
                }
            }
            return tile;
        }
        return null;
    }

    // ── Islands: armies, landings, settling ─────────────────────────────────────
    /// <summary>
    /// The point across the map from <paramref name="start"/> on every ninth turn; otherwise
    /// one of eight points around the map, stepping on from the one nearest that far point.
    /// </summary>
    private static HexCoord LookPoint(HexMap map, HexCoord start, int n)
    {
        var w = map.Width; var h = map.Height;
        // The far point mirrors the start through the map centre by column and row.
        var across = map.At(w - 1 - map.ColumnOf(start), h - 1 - start.Y);
        if (n % 9 == 0) { return across; }
        HexCoord[] ring = [map.At(w / 4, h / 4), map.At(w / 2, h / 4), map.At(3 * w / 4, h / 4), map.At(3 * w / 4, h / 2), map.At(3 * w / 4, 3 * h / 4), map.At(w / 2, 3 * h / 4), map.At(w / 4, 3 * h / 4), map.At(w / 4, h / 2)];
        // For n not a multiple of 9, n % 9 - 1 runs from 0 to 7, so n = 1 gives the ring point
        // nearest the far point, and each later n steps one point further round the ring.
        var near = Enumerable.Range(0, ring.Length).MinBy(i => HexCoord.Distance(ring[i], across));
        return ring[(near + n % 9 - 1) % ring.Length];
    }

    /// <summary>The sea tile to land a man on when his target stands on a foreign island.</summary>
    private static HexCoord Landing(HexMap map, LandMap land, int sea, HexCoord target)
    {
        // Rings are searched outward from the target, and the first ring holding sailable water on
        // the given sea ends the search. Within a ring, the lowest Y and then the lowest X wins.
        for (var radius = 0; radius <= 64; radius++)
        {
            HexCoord? best = null;
            for (var y = -radius; y <= radius; y++)
            {
                for (var x = -radius; x <= radius; x++)
                {
                    var t = target + new HexCoord(x, y);
                    // The square loop covers more ground than the ring, so tiles whose hex
                    // distance from the target is not exactly the radius are skipped.
                    if (HexCoord.Distance(target, t) != radius || !map.Contains(t) ||
                        !WalkTiming.Sailable(map[t]) || land.WaterOf(t) != sea)
                    {
                        continue;
                    }
                    if (best is { } k && (t.Y, t.X).CompareTo((k.Y, k.X)) >= 0)
                    {
                        continue;
                    }
                    best = t;
                }
            }
            if (best is { } spot)
            {
                return spot;
            }
        }
        return target; // the map knows no sailable water there; the order will simply fail
    }
}
