using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core;

/// <summary>
/// Which settlers the player has selected, and which of its own soldier kinds an
/// order may reach.
/// </summary>
public sealed class UnitSelection
{
    /// <summary>
    /// Order is selection order; no id appears twice, since Select skips ids already present.
    /// </summary>
    private readonly List<int> _selected = [];
    /// <summary>
    /// Squad number to the ids saved for it. Saved arrays are copies, so later selection changes
    /// leave squads alone.
    /// </summary>
    private readonly Dictionary<int, int[]> _squads = [];

    public IReadOnlyList<int> Selected => _selected;

    /// <summary>Whether one settler is one of the selection.</summary>
    public bool IsSelected(int id) => _selected.Contains(id);

    /// <summary>Selects settlers — replacing what was selected unless adding more.</summary>
    public void Select(IEnumerable<int> soldiers, bool add = false)
    {
        // Without add, the new set replaces the old one; an empty sequence then clears the
        // selection.
        if (!add)
        {
            _selected.Clear();
        }

        foreach (var id in soldiers)
        {
            // Keeps ids unique, so a double-click or repeated box never doubles a settler in
            // counts or orders.
            if (!_selected.Contains(id))
            {
                _selected.Add(id);
            }
        }
    }

    /// <summary>Clears the selection.</summary>
    public void Clear() => _selected.Clear();

    /// <summary>Remembers the soldiers selected as squad <paramref name="number"/>.</summary>
    public void SaveSquad(int number) => _squads[number] = _selected.ToArray();

    /// <summary>Selects squad <paramref name="number"/> again.</summary>
    public void RecallSquad(int number) =>
        Select(_squads.GetValueOrDefault(number, []));

    /// <summary>Forgets soldiers who died or stopped being selectable.</summary>
    public void Prune(ClientWorld world)
    {
        // The selection is held to the full Selectable rule, while squads below only drop settlers
        // gone from the world.
        _selected.RemoveAll(id => !Selectable(world, id));
        // Keys are copied to a list first because the loop assigns into the dictionary while
        // walking it.
        foreach (var squad in _squads.Keys.ToList())
        {
            // A squad can end up empty here; recalling it then clears the selection.
            _squads[squad] = _squads[squad]
                .Where(id => world.Settlers.ContainsKey(id)).ToArray();
        }
    }

    /// <summary>The player's own soldier, free to be ordered.</summary>
    public static bool Selectable(ClientWorld world, int id) =>
        !world.IsSpectator &&
        world.Settlers.TryGetValue(id, out var settler) &&
        settler.Player == world.PlayerId &&
        Orderable(settler.Kind, settler.Home);

    /// <summary>A kind the selection may command — a soldier away from his post, a priest, a scout, or a boat.</summary>
    public static bool Orderable(SettlerKind kind, int home) =>
        MilitaryRules.IsSoldier(kind) && home < 0
        || kind is SettlerKind.Priest or SettlerKind.Scout
            or SettlerKind.Warship or SettlerKind.CargoBoat
            or SettlerKind.Ferry;

    /// <summary>The rival unit nearest a point and within <paramref name="reach"/>, if any.</summary>
    public static int? NearestRival(
        ClientWorld world, float renderTick, float x, float y, float reach) =>
        NearestRival(world, s =>
        {
            var (dx, dy) = DrawnAt(world, s, renderTick);
            // Aims 10 units above the drawn foot point, so the click is matched against the body,
            // as Nearest does for own units.
            return (dx, dy - 10);
        }, x, y, reach);

    /// <summary>The rival unit whose placed point is nearest, within <paramref name="reach"/>, if any.</summary>
    public static int? NearestRival(
        ClientWorld world, Func<ClientSettler, (float X, float Y)?> place, float x, float y,
        float reach)
    {
        int? best = null;
        // Compared as squared distances, so reach 20 admits points up to 400 away squared and no
        // square root is needed.
        var bestD = reach * reach;
        foreach (var s in world.Settlers.Values)
        {
            // Skips own units, owners at or past PlayerCount, and players not at war with this
            // one.
            if (s.Player == world.PlayerId || s.Player >= world.PlayerCount ||
                !world.AtWar(world.PlayerId, s.Player))
            {
                continue;
            }

            // Only boats, or fighters away from a home post (Home below zero), count as targets;
            // unseen ones never do.
            if ((!Boats.IsBoat(s.Kind) && !(MilitaryRules.Fights(s.Kind) && s.Home < 0)) ||
                !world.IsSeen(s.TileAt(world.Map, world.Tick)))
            {
                continue;
            }

            // A null place means the unit has no point to match, so it cannot be picked.
            if (place(s) is not var (px, py))
            {
                continue;
            }

            var d = ((px - x) * (px - x)) + ((py - y) * (py - y));
            // With <= a later unit at an equal distance wins the tie, so the result follows
            // dictionary order.
            if (d <= bestD)
            {
                best = s.Id;
                bestD = d;
            }
        }

        return best;
    }

    /// <summary>What the selected warships carry, summed up — empty with none.</summary>
    public string WarshipLoad(ClientWorld world)
    {
        var ships = _selected
            .Where(id => world.Settlers.TryGetValue(id, out var s) &&
                         s.Kind == SettlerKind.Warship)
            .Select(id => world.Settlers[id])
            .ToList();
        // Capacity is 12 stones and 6 bowmen per ship; two ships holding 5 and 3 stones show
        // "stone 8/24".
        return ships.Count == 0 ? ""
            : $"stone {ships.Sum(s => s.Ammunition)}/{ships.Count * WarshipRules.MaxAmmunition}, " +
              $"bowmen {ships.Sum(s => s.Bowmen)}/{ships.Count * WarshipRules.MaxBowmen}";
    }

    /// <summary>Each selected settler and the tile it stands on — a stop to order a move to.</summary>
    public IReadOnlyList<(int Id, HexCoord Tile)> Stops(ClientWorld world)
    {
        var stops = new List<(int, HexCoord)>();
        // Skips ids no longer in the world, so a stop list may be shorter than the selection.
        stops.AddRange(_selected.Where(world.Settlers.ContainsKey)
            .Select(id => (id, world.Settlers[id].TileAt(world.Map, world.Tick))));
        return stops;
    }

    /// <summary>The selected settlers of one kind — what a fighting order may reach.</summary>
    public IReadOnlyList<int> OfKind(ClientWorld world, SettlerKind kind)
    {
        var ids = new List<int>();
        ids.AddRange(_selected.Where(id => world.Settlers.TryGetValue(id, out var s) &&
            s.Kind == kind));
        return ids;
    }

    /// <summary>The selected settlers that are soldiers — what a formation order may reach.</summary>
    public IReadOnlyList<int> Soldiers(ClientWorld world)
    {
        var ids = new List<int>();
        ids.AddRange(_selected.Where(id => world.Settlers.TryGetValue(id, out var s) &&
            MilitaryRules.IsSoldier(s.Kind)));
        return ids;
    }

    /// <summary>The unit groups of what is selected, in panel order.</summary>
    public IReadOnlyList<(SettlerKind Kind, int Count, float Health)> Groups(ClientWorld world)
    {
        var groups = new List<(SettlerKind, int, float)>();
        // Health is total Hp over total maximum Hp. Two swordsmen at 40 of 50 and 10 of 50 give
        // 0.5.
        groups.AddRange(_selected.Where(world.Settlers.ContainsKey)
            .Select(id => world.Settlers[id])
            .GroupBy(s => s.Kind)
            .OrderBy(g => g.Key)
            .Select(g => (g.Key, g.Count(),
                (float)g.Sum(s => s.Hp) / Math.Max(1, g.Sum(MaxHp)))));
        return groups;
    }

    /// <summary>
    /// Rank is raised to at least 1 before looking up starting Hp.
    /// </summary>
    private static int MaxHp(ClientSettler s) =>
        !MilitaryRules.CanBeHurt(s.Kind)
            ? 0
            : MilitaryRules.StartingHp(s.Kind, Math.Max(1, s.Rank));

    /// <summary>Keeps the kind, or with <paramref name="drop"/> removes it.</summary>
    public void Narrow(ClientWorld world, SettlerKind kind, bool drop = false) =>
        _selected.RemoveAll(id =>
            !world.Settlers.TryGetValue(id, out var s) || (s.Kind == kind) == drop);

    /// <summary>The units of one kind within a screen rectangle — a double-click picks them all.</summary>
    public static IEnumerable<int> OfKindInBox(
        ClientWorld world, SettlerKind kind, float renderTick,
        float x0, float y0, float x1, float y1) =>
        InBox(world, renderTick, x0, y0, x1, y1)
            .Where(id => world.Settlers[id].Kind == kind);

    /// <summary>What is selected, in the words the UI shows.</summary>
    public string Describe(ClientWorld world) =>
        string.Join(", ",
            Groups(world).Select(g => $"{g.Count} {Name(g.Kind, g.Count)}"));

    /// <summary>One kind's name, singular or plural.</summary>
    public static string Name(SettlerKind kind, int count) => (kind, count == 1) switch
    {
        (SettlerKind.Swordsman, true) => "swordsman",
        (SettlerKind.Swordsman, false) => "swordsmen",
        (SettlerKind.Bowman, true) => "bowman",
        (SettlerKind.Bowman, false) => "bowmen",
        (SettlerKind.HorseArcher, true) => "horse archer",
        (SettlerKind.HorseArcher, false) => "horse archers",
        (SettlerKind.NaphthaThrower, true) => "naphtha thrower",
        (SettlerKind.NaphthaThrower, false) => "naphtha throwers",
        (SettlerKind.Trapper, true) => "trapper",
        (SettlerKind.Trapper, false) => "trappers",
        (SettlerKind.Priest, true) => "priest",
        (SettlerKind.Priest, false) => "priests",
        (SettlerKind.Scout, true) => "scout",
        (SettlerKind.Scout, false) => "scouts",
        (_, true) => kind.ToString().ToLowerInvariant(),
        _ => kind.ToString().ToLowerInvariant() + "s",
    };

    /// <summary>
    /// Where a settler stands right now, on its walk.
    /// </summary>
    public static (float X, float Y) DrawnAt(
        ClientWorld world, ClientSettler settler, float renderTick)
    {
        // The tick is floored to pick the step, and the fraction then places the settler part way
        // along it.
        var position = settler.PositionAt(world.Map, (int)MathF.Floor(renderTick));
        var progress = position.Progress(renderTick);
        return HexLayout.LiftedLerp(position.Tile, position.Next, progress, world.Map);
    }

    /// <summary>
    /// Your own settlers whose body falls inside a screen rectangle.
    /// Matched where each is drawn, so a box around what you see takes what you hit.
    /// </summary>
    public static IEnumerable<int> InBox(
        ClientWorld world, float renderTick,
        float x0, float y0, float x1, float y1)
    {
        var left = Math.Min(x0, x1);
        var right = Math.Max(x0, x1);
        var top = Math.Min(y0, y1);
        var bottom = Math.Max(y0, y1);

        foreach (var settler in world.Settlers.Values)
        {
            if (!Selectable(world, settler.Id))
            {
                continue;
            }

            var (x, y) = DrawnAt(world, settler, renderTick);
            // The box reaches 10 above and 4 below the foot point, so dragging across a sprite's
            // head or feet still takes it.
            if (x >= left && x <= right &&
                y >= top - 10 && y <= bottom + 4)
            {
                yield return settler.Id;
            }
        }
    }

    /// <summary>
    /// Your own settlers whose placed point falls inside a screen rectangle.
    /// </summary>
    public static IEnumerable<int> InBox(
        ClientWorld world, Func<ClientSettler, (float X, float Y)?> place,
        float x0, float y0, float x1, float y1)
    {
        var left = Math.Min(x0, x1);
        var right = Math.Max(x0, x1);
        var top = Math.Min(y0, y1);
        var bottom = Math.Max(y0, y1);

        foreach (var settler in world.Settlers.Values)
        {
            if (!Selectable(world, settler.Id))
            {
                continue;
            }

            if (place(settler) is not var (x, y))
            {
                continue;
            }

            if (x >= left && x <= right && y >= top && y <= bottom)
            {
                yield return settler.Id;
            }
        }
    }

    /// <summary>
    /// The closest unit to a point, if it is within reach — where a click lands.
    /// </summary>
    public static int? Nearest(
        ClientWorld world, float renderTick,
        float x, float y, float reach) =>
        Nearest(world, s =>
        {
            var (sx, sy) = DrawnAt(world, s, renderTick);
            return (sx, sy - 10);
        }, x, y, reach);

    /// <summary>
    /// The closest of your units whose placed point is nearest, within reach — the
    /// click that picks by terrain rather than by where the sprite stands.
    /// </summary>
    public static int? Nearest(
        ClientWorld world, Func<ClientSettler, (float X, float Y)?> place,
        float x, float y, float reach)
    {
        int? best = null;
        var bestDistance = reach * reach;

        foreach (var settler in world.Settlers.Values)
        {
            if (!Selectable(world, settler.Id))
            {
                continue;
            }

            if (place(settler) is not var (sx, sy))
            {
                continue;
            }

            var dx = sx - x;
            var dy = sy - y;
            var distance = dx * dx + dy * dy;
            if (distance <= bestDistance)
            {
                best = settler.Id;
                bestDistance = distance;
            }
        }

        return best;
    }
}
