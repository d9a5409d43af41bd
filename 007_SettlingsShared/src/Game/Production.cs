namespace Settlings.Shared.Game;

/// <summary>One goods building's job: which worker may run it, what it eats, what it makes.</summary>
/// <param name="Worker">The settler class that works here.</param>
/// <param name="Tool">The tool the work takes. Null means no tool.</param>
/// <param name="Style">The way the work is done.</param>
/// <param name="Inputs">Goods the work consumes, each with its count.</param>
/// <param name="Output">The single good produced, or null when the work yields nothing.</param>
/// <param name="WorkTicks">Ticks to make one unit.</param>
/// <param name="Radius">The work's reach in hexes.</param>
/// <param name="Resource">The resource the work draws on. None means it draws on none.</param>
/// <param name="FavouriteFood">The food the worker prefers. Null means none.</param>
/// <param name="OutputChoices">The goods the building can be set to make, one at a time. Null means the building makes only <see cref="Output"/>.</param>
/// <param name="Byproduct">A second good the work makes alongside <see cref="Output"/>.</param>
/// <param name="Mana">The mana the work yields.</param>
/// <param name="Grazes">The reach, in hexes, whose grazing shortens the work; see <see cref="ProductionRules.GrazingPercent"/>. Zero means grazing is not taken into account.</param>
/// <param name="Beast">A creature the work keeps. Null means none.</param>
/// <param name="OutputCount">How many units one run of the work makes of the chosen good.</param>
/// <param name="ChoiceInputs">For a chosen output, the inputs that replace <see cref="Inputs"/>. Null means none.</param>
public sealed record Recipe(SettlerKind Worker, Good? Tool, WorkStyle Style, IReadOnlyList<(Good Good, int Count)> Inputs, Good? Output, int WorkTicks,
    int Radius = 0, Resource Resource = Resource.None, Good? FavouriteFood = null, IReadOnlyList<Good>? OutputChoices = null, Good? Byproduct = null,
    int Mana = 0, int Grazes = 0, Beast? Beast = null, int OutputCount = 1, IReadOnlyDictionary<Good, IReadOnlyList<(Good Good, int Count)>>? ChoiceInputs = null)
{
    /// <summary>The inputs the building takes when set to make this good: its own override of the building's inputs, or the building's own inputs when it has none.</summary>
    public IReadOnlyList<(Good Good, int Count)> InputsFor(Good? making)
        => making is Good good && ChoiceInputs is not null && ChoiceInputs.TryGetValue(good, out var inputs) ? inputs : Inputs;

    /// <summary>Every good any of the recipe's input lists takes.</summary>
    public IReadOnlyList<Good> AllInputs { get; }
        = [.. Inputs.Select(i => i.Good), .. (ChoiceInputs?.Values.SelectMany(v => v.Select(i => i.Item1)) ?? []).Distinct().Where(g => Inputs.All(i => i.Item1 != g))];

    /// <summary>The chosen output whose own inputs take <paramref name="input"/>, or null when the building takes <paramref name="input"/> for every choice or no choice takes it.</summary>
    public Good? ChoiceUsing(Good input)
    {
        // With no per-choice overrides, every input belongs to all choices, so no single choice
        // can be named.
        if (ChoiceInputs is null) return null;
        // An input in the shared list is taken whatever the choice, so it does not single one out.
        if (Inputs.Any(i => i.Item1 == input)) return null;
        // This assumes OutputChoices is set whenever ChoiceInputs is; the first choice in order
        // that takes the input wins.
        for (var i = 0; i < OutputChoices!.Count; i++)
            if (ChoiceInputs.TryGetValue(OutputChoices[i], out var inputs) && inputs.Any(j => j.Item1 == input)) return OutputChoices[i];
        // A choice may have no override entry, or no override may list this input.
        return null;
    }

    /// <summary>Every good that can come out of a run of the work: the goods among <see cref="OutputChoices"/>, or else <see cref="Output"/>, plus the byproduct.</summary>
    public IReadOnlyList<Good> Outputs { get; }
        = [.. OutputChoices ?? (Output is Good o ? [o] : (Good[])[]), .. Byproduct is Good b ? [b] : (Good[])[]];
}

/// <summary>What each worker-kind building does, once staffed.</summary>
public static class ProductionRules
{
    /// <summary>How many of one kind of input a workshop holds.</summary>
    public const int InputCapacityPerGood = 8;
    /// <summary>The food a mine keeps.</summary>
    public const int MineFoodStore = 4;
    /// <summary>How many tries a worker makes for its favourite food.</summary>
    public const int FavouriteFoodAttempts = 10;
    /// <summary>How many tries a worker makes for any other food.</summary>
    public const int OtherFoodAttempts = 2;
    /// <summary>How many tries a worker makes before working without food.</summary>
    public const int FreeAttempts = 10;

    /// <summary>The mean terrain grazing percent of the hexes no farther off from <paramref name="tile"/> than <paramref name="type"/>'s own <see cref="Recipe.Grazes"/>. Hexes off the map count as zero. Zero for a building that has no such reach.</summary>
    public static int GrazingPercent(BuildingType type, Grid.HexMap map, Grid.HexCoord tile)
    {
        // A building with no recipe counts as having no grazing reach.
        var reach = For(type)?.Grazes ?? 0;
        // Returning here also keeps the division below from ever seeing a zero count.
        if (reach <= 0) return 0;
        var sum = 0;
        var count = 0;
        // The square of axial offsets is wider than the hex range, so its corners are dropped by
        // distance below.
        for (var dr = -reach; dr <= reach; dr++)
            for (var dq = -reach; dq <= reach; dq++)
            {
                var hex = tile + new Grid.HexCoord(dq, dr);
                // For reach 1 this keeps 7 of the 9 offsets, and for reach 2 it keeps 19 of 25.
                if (Grid.HexCoord.Distance(tile, hex) > reach) continue;
                // Hexes off the map still count toward the divisor, so a building near the edge
                // gets a lower mean.
                count++;
                if (map.Contains(hex)) sum += Grid.TerrainRules.Info(map[hex]).GrazingPercent;
            }
        // Integer division rounds down. With reach 1, six hexes at 50 and one off the map give 300
        // / 7 = 42.
        return sum / count;
    }

    /// <summary>A work's own time to make a good, shortened by <paramref name="grazingPercent"/>. Zero keeps the ticks unchanged.</summary>
    public static int WithGrazing(int workTicks, int grazingPercent) => workTicks * 100 / (100 + grazingPercent);

    /// <summary>The good a food is eaten as, or the food itself.</summary>
    public static Good EatenAs(Good food) => GameData.Base.Good(food).EatenAs ?? food;

    /// <summary>
    /// These three lists are built once, from the base game data, the first time the class is used.
    /// </summary>
    public static IReadOnlyList<Good> Foods { get; } = [.. Goods.All.Where(g => GameData.Base.Good(g).Food)];
    public static IReadOnlyList<Good> Tools { get; } = [.. Goods.All.Where(Goods.IsTool)];
    public static IReadOnlyList<Good> Weapons { get; } = [.. Goods.All.Where(g => GameData.Base.Good(g).Weapon)];
    /// <summary>
    /// This is null for a building that does no work.
    /// </summary>
    public static Recipe? For(BuildingType type) => GameData.Base.Building(type).Recipe;

    /// <summary>Every workplace's recipe, once.</summary>
    public static IEnumerable<(BuildingType Building, Recipe Recipe)> All => Enum.GetValues<BuildingType>().Where(t => For(t) is not null).Select(t => (t, For(t)!));

    /// <summary>The production buildings where the player chooses which good to make.</summary>
    public static IReadOnlyList<BuildingType> OrderedWorkshops { get; } = [BuildingType.Toolsmith, BuildingType.Weaponsmith];
}
