using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Sim;

/// <summary>The game's balance: stacks, speeds, reaches, crews, costs, and starting loadouts,
/// plus which goods each building takes in and hands out.</summary>
public static class Rules
{
    /// <summary>
    /// Sized for indexing by Good id, so it must stay above the highest id.
    /// </summary>
    public const int GoodCount = 36;          // highest Good id, plus the "out of thin air" 0
    public const int TicksPerSecond = 14;        // one world tick — the unit every timer in the sim speaks
    public const int OutputPileCapacity = 8;        // a building's front pile: finished goods wait here for carriers
    public const int SurplusThreshold = 4;         // a spare carrier fetches a good only when its source pile holds this many
    public const int BuildTicksPerMaterial = 56; // one building work-step per material delivered
    public const int MaxBuildersPerSite = 2;      // builders working one site at once
    public const int StartingDiggers = 4;         // diggers per player to begin the match
    public const int MaxDiggersPerSite = 4;        // diggers working one site at once
    public const int DigTicks = 42;       // one dig step (3 s)
    public const int DigRetryTicks = 14;  // a digger holds at a boxed-in site this long before looking for another
    public const int SiteRequestCap = 8;   // outstanding material requests per site
    public const int StartingCarriers = 20;       // carriers per player to begin the match
    public const int StartingBuilders = 4;       // pre-trained builders per player alongside the carriers
    public const int StartingGeologists = 2;     // geologists per player to begin the match
    public const int StartingFreeSwordsmen = 6; // swordsmen per player to begin the match
    public const int StartingFreeBowmen = 6;    // bowmen per player to begin the match
    /// <summary>
    /// Equals StartingFreeSwordsmen plus StartingFreeBowmen (6 + 6); change all three together.
    /// </summary>
    public const int StartingFreeSoldiers = 12;   // swordsmen plus bowmen
    public const int StartingPileSize = 8;
    public const int OrderQueueCap = 32;         // active orders, including the one in progress, per unit
    public const int SurveyRadius = 4;         // rings read around a survey's spot
    public const int SurveyTicks = 84;          // one survey (6 s)
    public const int MaxDeposit = 15;            // per mine tile
    public const int TreeGrowTicks = 2520;        // base planted sapling to mature forest tile
    public const int CropGrowTicks = 2100;        // base planted seed to full farm tile
    public const int FishReturnTicks = 1680;      // base fished water back to full stock
    public const int TreeGrowJitterTicks = 420;  // spread around the tree growth time
    public const int WorkerRestTicks = 14;     // each settler's individual break between errands
    public const int HutRestTicks = 56;        // the hut's break between launching a pile-run and finding the next
    public const int RequestRetryTicks = 14;  // a worker retries an unanswered material request this often
    public const int TransportRadius = 256;     // how far a carrier moves goods between buildings
    public const int WalkHomeRadius = 96;       // a villager's default leash — within this reach of its hut it works on its own
    public const int BarracksSpecialStock = 2;   // flavored special pile a barracks keeps ready to spend
    public const int ChoiceInputStock = 2;      // courtesy top-up for each of an OR-fed building's goods
    public const int PriestTicks = 2520;          // one tower conversion (180 s)
    public const int MaxPriests = 6;           // a populated tower's conversion crew
    public const int ScoutCooldownTicks = 2520;   // wait before the next look (180 s)
    public const int ScoutLookTicks = 70;       // the ordered look's travel time (5 s)
    public const int ScoutCaughtRadius = 6;    // an enemy fighter this close catches a scout
    public const int OutpostFoundRadius = 3;   // free land within this ring of a settler's spot is his outpost
    public const int OutpostWatchTicks = 28;    // how often a standing scout outpost re-checks detection
    public const int PioneerReach = 12;       // freehand only carves hexes within this ring of the digger's own hex
    public const int StakeTicks = 28;          // a pioneer's per-hex stake-out pace
    public const int CombatScanTicks = 7;     // how often a patrol looks for a fight (0.5 s)
    public const int AttackTicks = 17;         // one swing
    public const int StrengthTicks = 28;       // one training pulse (2 s)
    public const int StatusCheckTicks = 28;   // a formed soldier digests orders this often
    public const int RecruitCheckTicks = 7;  // a formed soldier notices new orders or patrol status within this long

    public static bool IsStorage(BuildingType type) =>
        type is BuildingType.Storage or BuildingType.Storehouse or BuildingType.Pile;

    /// <summary>
    /// Market and Dock hand out every good; a type with no production rule hands out nothing.
    /// </summary>
    public static IReadOnlyList<Good> Outputs(BuildingType type) =>
        type is BuildingType.TradePost or BuildingType.Dock
            ? AllGoods
            : ProductionRules.For(type)?.Outputs ?? Array.Empty<Good>();

    /// <summary>
    /// Headquarters and Market accept every good; a type absent from the recipe table takes in
    /// nothing.
    /// </summary>
    public static IReadOnlyList<Good> Inputs(BuildingType type) => type switch
    {
        BuildingType.Storage => AllGoods,
        BuildingType.Barracks => BarracksInputs,
        BuildingType.LargeTemple => LargeTempleInputs,
        BuildingType.TradePost => AllGoods,
        BuildingType.Dock => DockInputs,
        _ => RecipeInputs.GetValueOrDefault(type, Array.Empty<Good>()),
    };

    public static int InputCapacity(BuildingType type)
    {
        // Market, Dock and Headquarters hold a fixed input stock; every other building's capacity
        // derives from its inputs.
        switch (type)
        {
            case BuildingType.Storage:
                return 512;
            case BuildingType.TradePost:
                return 8;
            case BuildingType.Dock:
                return 48;
        }
        // A building fed by any one of several goods (Choice style) holds 4 in total, not 8 per
        // good.
        if (ProductionRules.For(type) is { Style: WorkStyle.Mine })
            return ProductionRules.MineFoodStore;
        // Eight of each good taken in, so a building with three inputs holds 24; a building with
        // no inputs holds 0.
        return ProductionRules.InputCapacityPerGood * Inputs(type).Count;
    }

    /// <summary>
    /// Market and Lookout Tower are staffed outside the production rules; null means the building
    /// takes no worker.
    /// </summary>
    public static SettlerKind? Worker(BuildingType type) => type switch
    {
        BuildingType.TradePost => SettlerKind.Trader,
        BuildingType.Watchtower => SettlerKind.Lookout,
        _ => ProductionRules.For(type)?.Worker,
    };

    /// <summary>
    /// Each pair is a good and the count a player starts with.
    /// </summary>
    public static readonly (Good, int)[] StartingStock =
    {
        (Good.Plank, 50), (Good.Stone, 30), (Good.Iron, 4),
        (Good.Hammer, 2), (Good.Shovel, 4), (Good.Pickaxe, 2), (Good.Saw, 3),
        (Good.Axe, 3), (Good.Scythe, 2), (Good.FishingPole, 2), (Good.Bow, 2),
    };

    /// <summary>
    /// Offset of the starting pile yard from the player's start spot.
    /// </summary>
    public static readonly HexCoord StartingPileYard = new(-12, -12);

    /// <summary>
    /// Read by both Inputs and Outputs, so all-goods buildings share one array.
    /// </summary>
    private static readonly Good[] AllGoods = Goods.All.ToArray();

    private static readonly Good[] DockInputs =
        { Good.Plank, Good.Stone, Good.Iron, Good.Shovel, Good.Hide };

    private static readonly Good[] BarracksInputs =
        { Good.Sword, Good.Bow, Good.Hide, Good.Snare, Good.FirePot, Good.Gold, Good.Horse };

    private static readonly Good[] LargeTempleInputs = { Good.Gold };

    /// <summary>
    /// Built once from the production rules; a building type listed twice would make ToDictionary
    /// throw.
    /// </summary>
    private static readonly Dictionary<BuildingType, Good[]> RecipeInputs =
        ProductionRules.All.ToDictionary(r => r.Item1, r => r.Item2.AllInputs.ToArray());
}
