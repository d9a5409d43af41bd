namespace Settlings.Client.Core;

using Settlings.Protocol;
using Settlings.Shared.Game;

/// <summary>
/// The lobby's options, to both clients. Clients send slots back and the
/// server re-checks them, so sharing one list keeps the two in step.
/// </summary>
public static class LobbyChoices
{
    /// <summary>What each of a player's slots can be, in the order the join screen shows.</summary>
    public static IReadOnlyList<(string Label, Slot Slot)> Slots { get; } = new (string Label, Slot Slot)[]
    {
        ("Open", Slot.Open),
        ("AI (Easy)", Slot.Ai(AiLevel.Easy)),
        ("AI (Normal)", Slot.Ai(AiLevel.Normal)),
        ("AI (Hard)", Slot.Ai(AiLevel.Hard)),
        ("Closed", Slot.Closed),
    };

    /// <summary>The index of the entry matching a slot, whatever its faction and team; the first when none does.</summary>
    public static int IndexOf(Slot slot) =>
        Math.Max(0, Slots.ToList().FindIndex(c => (c.Slot with
        {
            Faction = slot.Faction,
            Team = slot.Team,
        }) == slot));

    /// <summary>No team, then teams one to four.</summary>
    public static IReadOnlyList<(string Label, int Team)> Teams { get; } = Enumerable.Range(0, 5)
        .Select(t => t == 0 ? ("No team", 0) : ($"Team {t}", t))
        .ToList();

    /// <summary>Each faction, by its name.</summary>
    public static IReadOnlyList<(string Label, Faction Faction)> Factions { get; } =
        FactionRules.All.Select(f => (FactionRules.Name(f), f)).ToList();

    /// <summary>The game's end conditions.</summary>
    public static IReadOnlyList<(string Label, GameMode Mode)> Modes { get; } = new[]
    {
        ("Conquest", GameMode.Conquest),
        ("Economy race", GameMode.Economy),
        ("Free play", GameMode.Free),
    };

    /// <summary>The map shapes offered.</summary>
    public static IReadOnlyList<(string Label, MapKind Kind)> MapKinds { get; } = new[]
    {
        ("Continent", MapKind.Continent),
        ("Islands", MapKind.Islands),
        ("Archipelago", MapKind.Archipelago),
    };

    /// <summary>
    /// The map sizes, as name, then width and height of the wide shape, then
    /// the side of the square one.
    /// </summary>
    public static IReadOnlyList<(string Label, int Width, int Height, int Square)> MapSizes { get; } = new[]
    {
        ("Small", 320, 240, 280),
        ("Medium", 512, 384, 448),
        ("Large", 800, 600, 696),
    };

    /// <summary>The map shapes, in the order of the picker's shape index.</summary>
    public static IReadOnlyList<string> MapShapes { get; } = new[] {"Wide", "Tall", "Square"};

    /// <summary>The tiles across and down that a size and a shape give, which is what the map becomes.</summary>
    public static (int Width, int Height) MapDimensions(int size, int shape)
    {
        // Shape 1 swaps the wide dimensions, and any shape past 2 falls back to wide.
        var (_, width, height, square) = MapSizes[size];
        return shape switch
        {
            1 => (height, width),
            2 => (square, square),
            _ => (width, height),
        };
    }

    /// <summary>
    /// The picker entry a map's own dimensions give, for the settings the host
    /// restored: a save names its map's size, not the size it was entered as, so
    /// the picker shows what the map is rather than defaulting to the middle one.
    /// </summary>
    public static (int Size, int Shape)? MapChoice(int width, int height)
    {
        // The first match wins, so when two size and shape pairs give the same dimensions the
        // smaller size and the earlier shape are the ones shown. Null when nothing matches.
        for (var size = 0; size < MapSizes.Count; size++)
        {
            for (var shape = 0; shape < MapShapes.Count; shape++)
            {
                var (w, h) = MapDimensions(size, shape);
                if (w == width && h == height)
                {
                    return (size, shape);
                }
            }
        }

        return null;
    }

    /// <summary>A map's name, by its size and shape, for the accounts.</summary>
    public static string MapLabel(int size, int shape)
    {
        var (width, height) = MapDimensions(size, shape);
        return $"{MapSizes[size].Label}, {MapShapes[shape].ToLowerInvariant()} ({width} × {height})";
    }

    /// <summary>The goods an economy race can be won at.</summary>
    public static IReadOnlyList<Good> TargetGoods { get; } = new[]
    {
        Good.Gold, Good.Log, Good.Grain,
    };

    /// <summary>Changes one slot's state, saying how it is set and not what to.</summary>
    public static GameSettings WithSlot(GameSettings settings, int index, Slot slot) =>
        settings with {Slots = settings.Slots.SetItem(index, slot)};

    /// <summary>One more slot, an AI: opening a seat is for a human to take.</summary>
    public static GameSettings WithSlotAdded(GameSettings settings) =>
        settings.Slots.Length < 8
            ? settings with {Slots = settings.Slots.Add(Slot.Ai(AiLevel.Normal))}
            : settings;

    /// <summary>Drops the last slot, unless a player sits there; the only slot always stays.</summary>
    public static GameSettings WithLastSlotRemoved(GameSettings settings, LobbyStateMessage lobby)
    {
        // A single slot is never removed, whoever holds it.
        if (settings.Slots.Length <= 1)
        {
            return settings;
        }

        // Seats and slots are expected to be the same length, so the last seat goes with the last
        // slot.
        var last = lobby.Seats[lobby.Seats.Length - 1];
        // An AI slot can always be removed even when its seat has a name, since that name belongs
        // to the AI and not to a player.
        return last.Name.Length == 0 || settings.Slots[^1].Kind == SlotKind.Ai
            ? settings with {Slots = settings.Slots.RemoveAt(settings.Slots.Length - 1)}
            : settings;
    }

    /// <summary>Changes the win condition, keeping the commodity under an economy race as last chosen.</summary>
    public static GameSettings WithMode(GameSettings settings, GameMode mode) =>
        settings with
        {
            Match = mode != GameMode.Economy
                ? new MatchRules(mode, Good.Gold, 0)
                : MatchRules.Economy(
                    settings.Match.Mode == GameMode.Economy
                        ? settings.Match.TargetGood
                        : Good.Gold,
                    settings.Match.Mode == GameMode.Economy ? settings.Match.TargetCount : 100),
        };

    /// <summary>Whether a slot may be changed: an AI's always, any other only while nobody sits in it.</summary>
    public static bool CanChange(LobbyStateMessage lobby, int slot) =>
        lobby.Settings.Slots[slot].Kind == SlotKind.Ai || lobby.Seats[slot].Name.Length == 0;

    /// <summary>Whether the game can start: every human seated besides the host is ready.</summary>
    public static bool CanStart(LobbyStateMessage lobby) =>
        Enumerable.Range(0, lobby.Seats.Length).All(slot =>
            slot == lobby.HostSlot ||
            lobby.Settings.Slots[slot].Kind != SlotKind.Open ||
            lobby.Seats[slot].Name.Length == 0 ||
            lobby.Seats[slot].Ready);

    /// <summary>One slot's line: who it is and what it is doing there.</summary>
    public static string Describe(LobbyStateMessage lobby, int slot)
    {
        var seat = lobby.Seats[slot];
        // Open and human slots both fall through to the last arms; an empty name means nobody has
        // taken the seat yet.
        var who = lobby.Settings.Slots[slot].Kind switch
        {
            SlotKind.Ai => seat.Name,
            SlotKind.Closed => "(closed)",
            _ when seat.Name.Length == 0 => "(open: waiting for a player)",
            _ => seat.Name +
                (slot == lobby.YourSlot ? " (you)" : "") +
                (slot == lobby.HostSlot ? ", host" : "") +
                (slot == lobby.HostSlot ? "" : seat.Ready ? ", ready" : ", not ready"),
        };
        var slotInfo = lobby.Settings.Slots[slot];
        // Closed slots show no faction or team; team 0 means no team and is left out.
        return $"{slot + 1}. {who}" +
            (slotInfo.Kind == SlotKind.Closed
                ? ""
                : $"  [{FactionRules.Name(slotInfo.Faction)}" +
                    (slotInfo.Team > 0 ? $", team {slotInfo.Team}" : "") +
                    "]");
    }
}
