/*
 * Holds one building's state for the sim: where it stands, its stage, its staff, guards and
 * garrison, and per-good counters for input, incoming, output, promises, use and expectations.
 * Each counter moves only through its paired methods, so InputTotal, InputIncoming, OutputStock
 * and OutputReserved stay equal to the sums of their arrays. Promise, Unpromise, HandOver and
 * TakeBack act on the storage stock or on the output stock, depending on IsStorage. Expedition
 * records where a voyage from a building is headed, its phase, the people called and its crew.
 */
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Sim;

public sealed class Building
{
    internal int NextAlarm;

    internal Building(int id, int player, BuildingType type, HexCoord tile, BuildingStage stage, Faction faction, int turn = 0)
    {
        Id = id;
        Player = player;
        Type = type;
        Tile = tile;
        Stage = stage;
        Faction = faction;
        Turn = turn;
        // The cost is fixed once, from type and faction, and SiteWants measures against it.
        Cost = FactionRules.Cost(type, faction);
    }

    public Faction Faction { get; }

    public IEnumerable<HexCoord> Footprint => BuildingRules.Footprint(Type, Faction, Tile, Turn);

    public int Turn { get; }

    public int Id { get; }
    public int Player { get; internal set; }
    public BuildingType Type { get; }
    public HexCoord Tile { get; }

    /// <summary>
    /// A site takes deliveries on its own tile; a finished building takes them at its drop offset,
    /// rotated by Turn.
    /// </summary>
    public HexCoord Drop => IsSite ? Tile : Tile + BuildingData.Drop(Type, Faction).Turned(Turn);

    /// <summary>
    /// -1 means no worker, and Idle relies on that.
    /// </summary>
    public int Worker { get; internal set; } = -1;
    internal List<int> ExtraWorkerIds { get; } = new();
    public IReadOnlyList<int> ExtraWorkers => ExtraWorkerIds;

    public PostExpansions Expansions { get; internal set; }
    public bool HasStorehouse => (Expansions & PostExpansions.Storehouse) != 0;

    public int Expands { get; internal set; } = -1;
    internal List<Building> ExpansionSites { get; } = new();

    public int GuardsWanted { get; internal set; }
    internal List<int> GuardIds { get; } = new();
    public IReadOnlyList<int> Guards => GuardIds;

    public BuildingStage Stage { get; internal set; }
    public bool IsSite => Stage == BuildingStage.Site;
    public bool Priority { get; internal set; }
    public bool Demolishing { get; internal set; }
    public bool Removed { get; internal set; }

    public int LevelTarget { get; internal set; } = -1;
    public bool IsLevelling => LevelTarget >= 0;

    internal List<int> Graded { get; } = new();
    internal int Diggers { get; set; }

    public int RecruitRank { get; internal set; } = 1;

    /// <summary>
    /// True only when nothing is on its way in, no output is reserved, nobody builds, works or
    /// guards, and no storage promise is open; output promises are already covered by
    /// OutputReserved.
    /// </summary>
    internal bool Idle => InputIncoming == 0 && OutputReserved == 0 && Builders == 0 && Worker == -1 && ExtraWorkerIds.Count == 0 && GuardIds.Count == 0 && _promised.All(n => n == 0);

    public BuildingCost Cost { get; }
    public int BuildProgress { get; internal set; }
    internal int Builders { get; set; }

    internal int Used(Good good) => _used[(int)good];

    /// <summary>How many of one kind it asks for again: what it costs less what it has used, holds and has
    /// on its way, but no more than fills its stock of eight.</summary>
    internal int SiteWants(Good good)
    {
        // Example: cost 10, used 3, held 2, incoming 1 gives left 4 and room 8 - 3 = 5, so it asks
        // for 4. The result is zero or negative once used, held and incoming cover the cost or
        // fill the eight.
        var cost = Cost.Of(good);
        var left = cost - _used[(int)good] - _input[(int)good] - _incoming[(int)good];
        var room = 8 - _input[(int)good] - _incoming[(int)good];
        return Math.Min(left, room);
    }

    internal void UseMaterial(Good good)
    {
        // Going through TakeInput keeps InputTotal in step, and counting the good as used stops
        // SiteWants from asking for it again.
        TakeInput(good);
        _used[(int)good] += 1;
    }

    internal bool NeedsWorker { get; set; }

    public int MineAttempts { get; internal set; }
    public bool WaitingForTool { get; internal set; }
    internal int NextStaffTick { get; set; }
    public bool Stopped { get; internal set; }

    public IReadOnlyList<int> Garrison => GarrisonIds;
    internal List<int> GarrisonIds { get; } = new();

    public bool Watching { get; internal set; }

    /// <summary>
    /// Removed buildings and piles never see. A watchtower sees only while Watching, another
    /// military building only once finished and garrisoned, and any other building always.
    /// </summary>
    public bool Sees => !Removed && Type != BuildingType.Pile && (Type == BuildingType.Watchtower ? Watching : !MilitaryRules.IsMilitary(Type) || !IsSite && GarrisonIds.Count > 0);
    internal int IncomingSwordsmen { get; set; }
    internal int IncomingBowmen { get; set; }
    public (int, int)? GarrisonTarget { get; internal set; }
    public bool Claiming { get; internal set; }

    /// <summary>
    /// Takes one of the garrison's free places for a soldier sent to stand at <paramref name="spot"/>,
    /// false once none is left, so no more are sent than the building can take in. The spots start at
    /// the building's own tile, which begins a fresh count.
    /// </summary>
    internal bool ClaimFree(HexCoord spot)
    {
        // Example: a target of 2 swordsmen and 1 bowman gives 3 places; with 1 in the garrison, 1
        // incoming and none claimed, 2 < 3, so the claim succeeds and _claimed becomes 1; the next
        // call finds 3 >= 3 and returns false.
        if (spot == Tile) _claimed = 0;
        // A set GarrisonTarget overrides the type's default garrison.
        var (swordsmen, bowmen) = GarrisonTarget ?? MilitaryRules.Garrison(Type);
        if (GarrisonIds.Count + IncomingSwordsmen + IncomingBowmen + _claimed >= swordsmen + bowmen) return false;
        _claimed++;
        return true;
    }

    private int _claimed;

    public int BoatProgress { get; internal set; }
    public bool Crewing { get; internal set; }
    public HexCoord Berth { get; internal set; }
    public List<SettlerKind> BoatOrders { get; } = new();
    public int BoatReadyTick { get; internal set; } = -1;
    internal List<int> Passengers { get; } = new();
    internal int[] PeopleIncoming { get; } = new int[3];

    /// <summary>The expedition sailed from here, if there is one.</summary>
    internal Expedition Expedition { get; set; }
    public ExpeditionPhase ExpeditionPhase => Expedition?.Phase ?? ExpeditionPhase.None;

    public HexCoord? WorkCenter { get; internal set; }

    /// <summary>WorkCenter, defaulted when nothing is named.</summary>
    public HexCoord WorkAreaCenter => WorkAreas.Center(Type, Faction, Tile, WorkCenter, Turn);
    internal bool Recruiting { get; set; }
    internal int NextRequestTick { get; set; }
    internal int NextPriestTick { get; set; }

    public WorkProblem Problem { get; internal set; }

    public Good Making { get; internal set; }
    private readonly int[] _input = new int[Rules.GoodCount];
    public int Input(Good good) => _input[(int)good];

    /// <summary>
    /// Only a finished storage building counts here, so a storage site still uses the output
    /// counters.
    /// </summary>
    public bool IsStorage => Stage == BuildingStage.Finished && Rules.IsStorage(Type);
    private readonly int[] _promised = new int[Rules.GoodCount];
    public int Promised(Good good) => _promised[(int)good];
    /// <summary>
    /// For storage, the free stock is the input less storage promises; for anything else, it is the
    /// output less output promises.
    /// </summary>
    public int Available(Good good) => IsStorage ? _input[(int)good] - _promised[(int)good] : _output[(int)good] - _outputPromised[(int)good];
    public int InputTotal { get; private set; }
    public int InputIncoming { get; private set; }
    private readonly int[] _incoming = new int[Rules.GoodCount];
    public int Incoming(Good good) => _incoming[(int)good];

    /// <summary>
    /// Goods already on their way take up room just as goods in hand do.
    /// </summary>
    public int InputFree =>
        Rules.InputCapacity(Type) - InputTotal - InputIncoming;
    internal void AddInput(Good good)
    {
        _input[(int)good] += 1;
        InputTotal += 1;
    }
    internal void TakeInput(Good good)
    {
        _input[(int)good] -= 1;
        InputTotal -= 1;
    }
    internal void AddIncoming(Good good)
    {
        _incoming[(int)good] += 1;
        InputIncoming += 1;
    }
    internal void RemoveIncoming(Good good)
    {
        _incoming[(int)good] -= 1;
        InputIncoming -= 1;
    }
    /// <summary>
    /// IsStorage must read the same here as at the matching Unpromise or HandOver, or the promise
    /// is released from the other set of counters.
    /// </summary>
    internal void Promise(Good good)
    {
        if (IsStorage)
            _promised[(int)good] += 1;
        else
        {
            _outputPromised[(int)good] += 1;
            OutputReserved += 1;
        }
    }
    internal void Unpromise(Good good)
    {
        if (IsStorage)
            _promised[(int)good] -= 1;
        else
        {
            _outputPromised[(int)good] -= 1;
            OutputReserved -= 1;
        }
    }
    internal void HandOver(Good good)
    {
        // The promise is dropped first and the good then leaves its stock, so HandOver without an
        // earlier Promise drives the promise count below zero.
        Unpromise(good);
        if (IsStorage)
            TakeInput(good);
        else
        {
            _output[(int)good] -= 1;
            OutputStock -= 1;
        }
    }
    /// <summary>
    /// The good goes back into the stock it was handed from, but its promise is not restored.
    /// </summary>
    internal void TakeBack(Good good)
    {
        if (IsStorage)
            AddInput(good);
        else
            AddOutput(good);
    }
    private readonly int[] _output = new int[Rules.GoodCount];
    public int OutputStock { get; private set; }
    public int OutputReserved { get; private set; }
    public int Output(Good good) => _output[(int)good];
    internal void AddOutput(Good good)
    {
        _output[(int)good] += 1;
        OutputStock += 1;
    }
    internal void TakeOutput(Good good)
    {
        _output[(int)good] -= 1;
        OutputStock -= 1;
    }

    internal SortedDictionary<(int, Good), int> Outbound { get; } = new();
    internal int[] Imports { get; } = new int[Rules.GoodCount];

    internal int ChangedTick { get; set; } = -1;

    internal int[] Keep => _keep;
    private readonly int[] _keep = new int[Rules.GoodCount];
    private readonly int[] _outputPromised = new int[Rules.GoodCount];
    private readonly int[] _used = new int[Rules.GoodCount];
    private readonly int[] _expected = new int[Rules.GoodCount];
    public int Expected(Good good) => _expected[(int)good];
    internal void AddExpected(Good good, int count) => _expected[(int)good] += count;

    internal Agreement Loading { get; set; }
}

internal sealed class Expedition
{
    public Expedition(HexCoord target, HexCoord landing)
    {
        Target = target;
        Landing = landing;
    }

    public HexCoord Target { get; }
    public HexCoord Landing { get; }
    /// <summary>
    /// A new expedition starts in the Gathering phase; a building without one reports None through
    /// ExpeditionPhase.
    /// </summary>
    public ExpeditionPhase Phase { get; set; } = ExpeditionPhase.Gathering;
    public int[] Called { get; } = new int[3];
    public List<int> Crew { get; } = new();
}
