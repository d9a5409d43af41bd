/*
 * A computer player that plays only by issuing commands through the same GameClient a human uses.
 * Update runs every frame but acts only once per profile think interval: it prunes expired
 * bookkeeping, notes the starting army once, then hands a fresh View to Think. Think runs the
 * standing duties (survey, pioneers, scouting, mines, military, naval, spells, and throttled
 * diplomacy and trade) and then places at most one building. Sites it has ordered but not yet seen
 * in the world are held in _pending by command sequence. They count towards the site limit until
 * the building appears at its tile or the command is reported lost.
 */
using System.Runtime.CompilerServices;
using Settlings.Protocol;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core.Bots;

/// <summary>
/// A computer player, driven only through the same client a human uses.
/// </summary>
public sealed partial class AiPlayer : IBot
{
    /// <summary>World ticks a second, the Sim's tick rate.</summary>
    private const int TicksPerSecond = 14;
    private const int SearchRadius = 60;
    private const int LandRadius = 140;
    /// <summary>
    /// 60 seconds at 14 ticks a second, so 840 ticks.
    /// </summary>
    private const int RefusalTicks = 60 * TicksPerSecond;
    private const int SeamRadius = 16;
    /// <summary>
    /// 300 seconds, so 4200 ticks; Think uses this to set aside deposits near a mine target that no
    /// tower can reach.
    /// </summary>
    private const int UnreachedTicks = 300 * TicksPerSecond;
    private const int SurveyEveryTicks = 20 * TicksPerSecond;
    private const int MinFreshLand = 40;
    private const int MinFreshMountain = 12;
    private const int KeepClearRadius = 18;
    private const int TakesInBonus = 1000000;
    private const int RecruitWhileIdleCarriers = 6;
    private const int DefendRadius = 20;
    private const int DefendEveryTicks = 10 * TicksPerSecond;
    private const int BorderDistance = 48;
    private const int GuardRadius = 16;
    private const int DefensiveTicks = 240 * TicksPerSecond;
    private const int MusterRadius = 10;
    private const int MusterEveryTicks = 20 * TicksPerSecond;
    private const int GarrisonEveryTicks = 10 * TicksPerSecond;
    private const int StoreReach = 68;
    private const int AttackEveryTicks = 30 * TicksPerSecond;
    private const int MinIdleCarriers = 5;
    private const int SurveyRadius = 4;
    private readonly GameClient _client;
    private readonly Profile _profile;
    private HashSet<int>? _startingSoldiers;
    private bool _armyNoted;
    private int _scoutsSent;
    private int _nextAttack;
    private int _nextDefence;
    private int _nextGarrisons;
    private int _nextMuster;
    private int _nextThink;
    private int _nextSurvey;
    private int _nextDealings;
    private int _peakMilitary;
    private int _guards;
    private bool _modesSet;
    private bool _toolsAuto;
    private const string NoTowerSpot = "no spot worth a tower";
    private const int IronGlut = 4;
    private const int IronLow = 1;
    private const int Unwalked = 10000;
    private const int LargeTowerReserve = 6;
    private HexCoord? _lastAttackTarget;
    private const int ArmyMemoryTicks = 600 * TicksPerSecond;
    private HexCoord? _keepClear;
    private int _nextCast;
    private const int CastEveryTicks = 30 * TicksPerSecond;
    private const int PioneerRange = 5;
    private const int PioneersSent = 2;
    private const int PioneerTicks = 360 * TicksPerSecond;
    private HexCoord? _pioneerTarget;
    private int _pioneersUntil;
    private const int RoomReach = 6;
    private const int RecallDistance = 16;
    private const int RecallEveryTicks = 120 * TicksPerSecond;
    private int _nextRecall;
    private const int SeamAimTicks = 180 * TicksPerSecond;
    private const int SurveyBeyond = 6;
    private const int FirstScoutTicks = 300 * TicksPerSecond;
    private const int FishWorthFishing = 8;
    private const int GameWorthHunting = 4;
    private const int HidesWanted = 20;
    private const int MineTiles = 20;
    private const int DealingsEveryTicks = 10 * TicksPerSecond;
    private const int ProposeEveryTicks = 180 * TicksPerSecond;
    private const int ExpeditionEveryTicks = 480 * TicksPerSecond;
    private const int MaxExpeditions = 3;
    private const int IslandWorthSettling = 200;
    private LandMap? _landMap;
    private int _nextExpedition;
    private int _expeditions;
    private const int IronForWarship = 4;
    private const int ShotsToSail = 8;
    private const int WarshipEveryTicks = 20 * TicksPerSecond;
    private const int PatrolLength = 30;
    private const int BombardTicks = 240 * TicksPerSecond;
    private int _nextWarships;
    private NavalPhase _naval;
    private int _navalSince;
    private int _nextNaval;
    private HexCoord _navalTarget;
    private HexCoord _navalMuster;
    private int _nextStragglers;
    private const int StragglerTicks = 60 * TicksPerSecond;
    private const int NavalStepTicks = 360 * TicksPerSecond;
    private const int LookEveryTicks = 180 * TicksPerSecond;
    private int _nextLook;
    private int _looks;
    private const int NavalEveryTicks = 120 * TicksPerSecond;

    /// <summary>The house types, in the order they are tried.</summary>
    private static readonly BuildingType[] Houses =
    [
        BuildingType.ResidenceSmall, BuildingType.ResidenceMedium, BuildingType.ResidenceLarge,
    ];
    /// <summary>
    /// Site orders sent but not yet visible as buildings, keyed by command sequence. They are
    /// counted as busy in Think and passed into each View, so planning treats them as taken.
    /// </summary>
    private readonly Dictionary<uint, (BuildingType Type, HexCoord Tile)> _pending = new();
    private readonly Dictionary<uint, int> _pendingTurn = new();
    /// <summary>
    /// Spots that are off limits until the stored tick; Update removes entries once that tick is
    /// reached.
    /// </summary>
    private readonly Dictionary<HexCoord, int> _refusedUntil = new();
    private readonly Dictionary<HexCoord, int> _unreachedUntil = new();
    private readonly HashSet<HexCoord> _surveyed = new();
    private readonly HashSet<HexCoord> _spent = new();
    private readonly HashSet<int> _committed = new();
    private readonly HashSet<int> _moved = new();
    private readonly Dictionary<uint, int> _attacks = new();
    private readonly HashSet<int> _gone = new();
    /// <summary>
    /// Halved rather than int.MinValue so that adding a tick interval to it cannot overflow.
    /// </summary>
    private int _threatTick = int.MinValue / 2;
    private readonly List<HexCoord> _threats = [];
    private readonly Dictionary<int, int> _proposeAgainAt = new();
    private readonly HashSet<int> _turnedDown = new();
    public List<string> History { get; } = new();
    public string LastDecision { get; private set; } = "";
    private readonly HashSet<HexCoord> _bloomed = new();
    private readonly Dictionary<int, (int Count, int Since)> _rivalArmy = new();
    private string _towerWhy = "";
    private readonly Dictionary<int, int> _seenGarrisons = new();
    private readonly Dictionary<int, int> _seenDefenders = new();
    public string AttackWhy { get; private set; } = "";
    private readonly Dictionary<int, int> _pioneersSent = new();
    private readonly HashSet<HexCoord> _pioneered = new();
    private readonly Dictionary<HexCoord, int> _seamAims = new();
    private readonly HashSet<int> _expeditionIslands = [];
    private readonly HashSet<int> _onPatrol = [];
    private readonly HashSet<int> _lyingIdle = [];
    private readonly Dictionary<int, int> _warshipBusyUntil = new();
    private int _navalFerry = -1;
    private List<int> _navalForce = [];

    /// <summary>
    /// Subscribes to the client's command events. When commands are lost, their pending sites are
    /// dropped so they no longer count towards the site limit.
    /// </summary>
    public AiPlayer(GameClient client, AiLevel level)
    {
        _client = client;
        Level = level;
        _profile = Profile.For(level);
        _client.CommandResolved += OnResolved;
        _client.CommandsLost += lost =>
        {
            foreach (var command in lost) _pending.Remove(command.Sequence);
        };
    }

    public AiLevel Level { get; }

    /// <summary>How many sites this player has started.</summary>
    public int Placed { get; private set; }

    /// <summary>
    /// Called every frame; thinks once per think interval of the player's profile.
    /// </summary>
    public void Update()
    {
        var world = _client.World;
        // Nothing is done without a world, when only spectating, or once this player is no longer
        // playing.
        if (world is null || world.IsSpectator || world.StatusOf(world.PlayerId) != PlayerStatus.Playing) return;
        if (world.Tick < _nextThink) return;
        // The next think is scheduled before any work, so an early return below still waits a full
        // interval.
        _nextThink = world.Tick + _profile.ThinkTicks;

        // The weaponsmith order mode is switched on once per player, on the first think.
        if (!_modesSet)
        {
            _client.SetOrderMode(BuildingType.Weaponsmith, true);
            _modesSet = true;
        }

        // Tools are cast automatically only while one can actually be cast somewhere.
        bool castable = world.Buildings.Values.Any(IsOurToolsmith);
        // The toolsmith mode is only sent when it has to change, so the command is not repeated
        // every think.
        if (castable != _toolsAuto)
        {
            _client.SetOrderMode(BuildingType.Toolsmith, castable);
            _toolsAuto = castable;
        }

        // Iterates a snapshot so entries can be removed; a pending site is settled once any
        // building stands on its tile.
        foreach (var (sequence, target) in _pending.ToList())
            if (world.BuildingAt(target.Tile) is not null) _pending.Remove(sequence);

        // The ToList snapshot is what allows removing from the dictionary while looping over the
        // expired entries.
        foreach (var (spot, until) in _refusedUntil.Where(p => p.Value <= world.Tick).ToList())
            if (until <= world.Tick) _refusedUntil.Remove(spot);

        foreach (var (spot, until) in _unreachedUntil.Where(p => p.Value <= world.Tick).ToList())
            if (until <= world.Tick) _unreachedUntil.Remove(spot);

        // The soldiers the settlement started with.
        if (_startingSoldiers is null && world.Settlers.Values.Any(IsOurBrave))
            _startingSoldiers = world.Settlers.Values.Where(IsOurBrave).Select(s => s.Id).ToHashSet();
        // Logged only once. Minutes come from ticks: at tick 8400, 8400 / 14 / 60 gives "10m".
        if (_startingSoldiers is { } held && !_armyNoted)
        {
            _armyNoted = true;
            History.Add($"{world.Tick / TicksPerSecond / 60}m starting army of {held.Count} at tick {world.Tick}");
        }

        // The View is built from the world, the pending site targets and _gone.
        Think(new View(world, _pending.Values, _gone));
    }

    /// <summary>
    /// Picks the mining prospect, runs every standing duty, and then places at most one site. Every
    /// path that places something returns straight away, and every other path leaves a reason in
    /// LastDecision.
    /// </summary>
    private void Think(View view)
    {
        // Keep land clear for the next mining step: iron until an iron mine exists, then coal
        // until an iron smelter exists, then nothing. Without a prospect, the nearest unsurveyed
        // ground is kept clear instead.
        if (_profile.Mining)
            _keepClear = view.Count(BuildingType.IronMine) != 0
                ? view.Count(BuildingType.IronSmelter) != 0
                    ? null
                    : Prospect(view, Resource.Coal) ?? Unsurveyed(view)
                : Prospect(view, Resource.Iron) ?? Unsurveyed(view);
        else
            _keepClear = null;

        // These run on every think, before the site limit is checked, so they go on even when
        // building is paused.
        Survey(view);
        Pioneers(view);
        Scout(view);
        AbandonCutOffSites(view);
        RetireWorkedOutMines(view);
        RestSmelters(view);
        Military(view);
        Naval(view);
        CastSpells(view);

        // Diplomacy and trade are throttled to once every 140 ticks (10 seconds).
        if (view.World.Tick >= _nextDealings)
        {
            _nextDealings = view.World.Tick + DealingsEveryTicks;
            Diplomacy(view);
            Trade(view);
        }

        // Visible sites plus pending orders. For example, 3 sites and 1 pending against a MaxSites
        // of 4 means it waits.
        int busy = view.Sites + _pending.Count;
        if (busy >= _profile.MaxSites) { LastDecision = $"waiting: {busy} sites under way"; return; }

        // Short of carriers with no house under way: houses come first.
        if (view.IdleCarriers < MinIdleCarriers && Houses.All(house => view.SitesOf(house) == 0))
        {
            // Affordability is judged by the small residence's cost whichever house is then placed.
            if (!view.CanAfford(BuildingType.ResidenceSmall))
            {
                LastDecision = "short of carriers: saving up for a house";
                return;
            }

            // Tried in the order of Houses, each near the start. The first spot found is placed
            // and ends the think.
            foreach (var house in Houses)
            {
                // The small residence is always tried; the other houses only when Plenty allows them.
                if (house != BuildingType.ResidenceSmall && !Plenty(view, house)) continue;

                if (Near(view, house, view.Start) is { } planned) { Place(house, planned); return; }
            }

            // No spot for a house: a tower brings in more land for one.
            (HexCoord Spot, BuildingType Type)? more = TowerSpot(view, null, false, false);
            // Here the tower is placed with no target and no exploring, only to gain ground.
            if (more is { } add)
            {
                Place(add.Type, add.Spot);
                LastDecision += " (room for a house)";
                return;
            }

            // Foresters are rested only when the tower search failed because no spot was worth a
            // tower.
            RestForesters(view, _towerWhy == NoTowerSpot);
            LastDecision = $"short of carriers, and no room for a house ({_towerWhy}; " +
                           $"{view.OwnTiles.Count} own tiles, {view.IdleCarriers} idle carriers)";
            return;
        }

        // needsLand collects whether any unmet want needs more land. chosenFor keeps the first
        // tower reason for wants that only point somewhere. took lists every want that reached the
        // placement stage, for the messages below.
        bool needsLand = false;
        string? chosenFor = null;
        var took = new List<BuildingType>();
        foreach (var wanted in Wants(view))
        {
            // The player's own faction may offer the role under its own building type.
            var want = wanted with { Type = FactionRules.Own(wanted.Type, view.World.Faction) };
            if (view.Count(want.Type) >= want.Count) continue;
            if (!FactionRules.CanBuild(want.Type, view.World.Faction)) continue;
            // A want without tools is skipped, not blocking, so later wants can still be tried.
            if (!ToolFor(view, want.Type)) { LastDecision = $"keeping its tools for more important work than a {want.Type}"; continue; }

            var cost = view.World.CostOf(want.Type);
            // Planks must also cover the want's reserve: a cost of 4 planks with a reserve of 2
            // needs 6 in stock. Hides must also cover what HidesKept holds back.
            if (view.Stock(Good.Plank) < cost.Planks + want.Reserve
                || view.Stock(Good.Stone) < cost.Stone
                || view.Stock(Good.Hide) < cost.Hides + HidesKept(view, want.Type))
            {
                LastDecision = $"saving up for {want.Type}";
                // A blocking want is saved up for before anything else is considered.
                if (want.Blocking) return;
                continue;
            }

            // A free spot places the site and ends the think.
            if (want.Spot(view) is { } spot) { Place(want.Type, spot); return; }

            // Nowhere free to build it: try to claim land towards where it is wanted.
            if (!KeepsSoldier(view)
                || want.Type is BuildingType.IronSmelter or BuildingType.IronMine or BuildingType.SmallTower)
            {
                // Claiming land is tried only when no soldier is kept, or for an iron smelter, an
                // iron mine or a small tower.
                if (want.Toward?.Invoke(view) is { } target)
                {
                    (HexCoord Spot, BuildingType Type)? near = TowerSpot(view, target, false, false);
                    if (near is { } beside) { Place(beside.Type, beside.Spot); LastDecision += $" (towards {target} for {want.Type})"; History[^1] += $" towards {target} for {want.Type}"; return; }
                    // Pioneers are sent towards a mine's marked target only while there is no
                    // unmanned tower.
                    if (BuildingRules.IsMine(want.Type) && view.World.Markers.ContainsKey(target)
                        && view.UnmannedTowers == 0 && SendPioneers(view, target, false))
                        LastDecision = $"pioneers staking land towards {target} for {want.Type} ({_towerWhy})";
                    else if (BuildingRules.IsMine(want.Type) && _towerWhy == NoTowerSpot
                        && view.World.Markers.ContainsKey(target))
                    {
                        // No tower can reach it: leave the deposits around it alone for a while.
                        foreach (var key in view.World.Markers.Where(m => HexCoord.Distance(m.Key, target) <= SeamRadius).Select(m => m.Key))
                            _unreachedUntil[key] = view.World.Tick + UnreachedTicks;
                    }
                }
            }

            // Reached whenever no site was placed for this want, whether or not land was claimed
            // towards it.
            needsLand |= want.NeedsLand;
            if (!want.NeedsLand && want.Toward is not null) chosenFor ??= _towerWhy;
            took.Add(want.Type);
            // A blocking want stops the search, so lower wants are not considered this think.
            if (want.Blocking) break;
        }

        bool noSoldierKept = !KeepsSoldier(view);
        // With no enemy in sight, look towards the far corner of the map.
        var map = view.World.Map;
        // With no known enemy, the start is mirrored to the opposite corner. On a 100 by 80 map
        // with a start at column 10, row 20, that gives column 89, row 59.
        HexCoord? border = view.Enemies.Count == 0 ? map.At(map.Width - 1 - map.ColumnOf(view.Start), map.Height - 1 - view.Start.Y) : null;
        // Exploring needs at least one small tower and at least one more tower to man than are
        // already unmanned.
        bool moreSightings = border is { } && view.Count(BuildingType.SmallTower) > 0 && ToMan(view, false) - view.UnmannedTowers >= 1;
        (HexCoord Spot, BuildingType Type)? tower =
            (needsLand || moreSightings) && view.Total < _profile.MaxBuildings && (noSoldierKept || took.Contains(BuildingType.SmallTower))
                ? !needsLand
                    ? TowerSpot(view, border, true, false)
                    : TowerSpot(view, null, false, view.Count(BuildingType.SmallTower) == 0)
                : null;
        // Foresters are rested only when land is needed, no tower was found, and the reason was
        // that no spot was worth a tower.
        RestForesters(view, needsLand && tower is null && _towerWhy == NoTowerSpot);
        if (needsLand && tower is null)
        {
            // Pioneers clear room only when none are already headed for a target.
            if (_pioneerTarget is null && RoomSpot(view) is { } toClear && SendPioneers(view, toClear, true)) { LastDecision = $"pioneers making room at {toClear} ({_towerWhy})"; return; }
        }
        if (tower is { } chosen)
        {
            // The History note tells apart a tower for room for the wanted buildings from one for
            // exploring.
            Place(chosen.Type, chosen.Spot);
            if (!needsLand) LastDecision += " (looking for rivals)";
            History[^1] += needsLand ? $" room for {string.Join(", ", took.Distinct())}" : " exploring";
        }
        else
        {
            // Without a spot, the message names each wanted type once, adding the tower reason
            // when land was needed, or otherwise the reason found for building towards it.
            LastDecision = took.Count <= 0
                ? "nothing to do"
                : "no spot for " + string.Join(", ", took.Distinct())
                    + (needsLand && _towerWhy is { } d ? $" ({d})" : chosenFor is { Length: > 0 } f ? $" (towards it: {f})" : "");
        }
    }

    /// <summary>Whether a building is one of ours that can make tools: a finished toolsmith.</summary>
    private bool IsOurToolsmith(ClientBuilding building) =>
        building.Player == _client.World!.PlayerId && building.Type == BuildingType.Toolsmith && !building.IsSite;

    /// <summary>Whether a settler is one of our soldiers.</summary>
    private bool IsOurBrave(ClientSettler settler) =>
        settler.Player == _client.World!.PlayerId && MilitaryRules.IsSoldier(settler.Kind);
}
