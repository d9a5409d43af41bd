namespace Settlings.Hosting;

using System.Diagnostics;
using Settlings.Client.Core;
using Settlings.Client.Core.Bots;
using Settlings.Protocol;
using Settlings.Server;
using Settlings.Shared;
using Settlings.Sim;
using Settlings.Sim.Replays;
using Settlings.Transport;

/// <summary>
/// An embedded match: a <see cref="GameServer"/> on its own thread, driven at the
/// tick rate multiplied by a speed control. One server has a loopback transport for
/// in-process players and, optionally, a LiteNet transport for everyone else.
///
/// Starting with nothing decided yet (<see cref="Lobby"/>): the players connect into a
/// <see cref="LobbyServer"/>, and the match begins once the host starts it.
/// </summary>
public sealed class LocalServer : IDisposable
{
    /// <summary>A server for a decided match, built by <paramref name="createServer"/> on this server's transport.</summary>
    public LocalServer(Func<IServerTransport, GameServer> createServer, int? listenPort = null,
                       Sim.Replays.ReplayRecorder? recorder = null, LiteNetOptions? udpOptions = null)
        : this(listenPort, udpOptions, [])
    {
        _server = createServer(Transport);
        _recorder = recorder;
        _tick = _server.World.Tick;
    }

    LocalServer(int? listenPort, LiteNetOptions? udpOptions, IServerTransport[] extra,
                Func<Sim.Scenario, Sim.Replays.ReplayRecorder?>? record = null)
    {
        if (listenPort is { } port)
        {
            _udp = new LiteNetServer(port, udpOptions);
        }

        _extra = extra;
        _record = record;
    }

    readonly LoopbackServer _loopback = new();
    readonly LiteNetServer? _udp;
    readonly IServerTransport[] _extra;
    GameServer? _server;
    IServerTransport? _transport;
    LobbyServer? _lobby;
    readonly Func<Scenario, Sim.Replays.ReplayRecorder?>? _record;
    bool _shadows;
    Sim.Replays.ReplayRecorder? _recorder;
    readonly List<(GameClient Client, IBot Bot)> _bots = [];
    readonly CancellationTokenSource _stop = new();
    Thread? _thread;
    /// <summary>
    /// This holds the bits of the speed double. It is reached only through Interlocked, so Speed
    /// reads and writes are never torn.
    /// </summary>
    long _speedBits = BitConverter.DoubleToInt64Bits(1);
    volatile int _tick;
    volatile bool _replayFinished;
    long _lastTickTicks;
    volatile bool _inLobby;

    /// <summary>A server with no game decided: players connect, the host picks, then starts.</summary>
    public static LocalServer Lobby(Shared.Game.GameSettings settings, int? listenPort = null,
        LiteNetOptions? udpOptions = null, IServerTransport[]? transports = null,
        Func<Scenario, Sim.Replays.ReplayRecorder?>? record = null, Action<string>? log = null,
        bool shadows = false)
    {
        LocalServer local = new(listenPort, udpOptions, transports ?? [], record) { _shadows = shadows };
        local._lobby = new LobbyServer(local.Transport, settings) { Log = log };
        local._inLobby = true;
        return local;
    }

    /// <summary>
    /// This is built lazily, on first use. With no UDP and no extra transports it is the plain
    /// loopback. Otherwise all of them are merged, with the loopback first.
    /// </summary>
    IServerTransport Transport => _transport ??= ((_udp is null && _extra.Length == 0)
        ? _loopback
        : new MultiServerTransport([_loopback, .. _udp is null ? [] : new IServerTransport[] { _udp }, .. _extra]));

    /// <summary>True while this is still a lobby, before the match has started.</summary>
    public bool InLobby => _inLobby;
    public int? ListenPort => _udp?.LocalPort;

    /// <summary>Simulation speed. 1 is real time.</summary>
    public double Speed
    {
        get => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _speedBits));
        // Negative speeds clamp to 0, which pauses the loop. The double is stored as its bits so
        // that readers on other threads get it atomically.
        set => Interlocked.Exchange(ref _speedBits, BitConverter.DoubleToInt64Bits(Math.Max(0, value)));
    }

    public int Tick => _tick;
    public bool IsReplay => _server?.IsReplay == true;
    public bool ReplayFinished => _replayFinished;
    /// <summary>
    /// The stored value is a timestamp difference, measured from zero, which converts it into
    /// elapsed time.
    /// </summary>
    public double LastTickMs => Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _lastTickTicks)).TotalMilliseconds;
    public Exception? Fault { get; private set; }
    public bool IsRunning => _thread?.IsAlive == true;
    public GameServer Server => _server ?? throw new InvalidOperationException("The match hasn't started: still in the lobby.");
    public LobbyServer? LobbyServer => _lobby;

    /// <summary>
    /// A server that continues a replay where the shadow reached: the same world, every
    /// command received so far already applied, the remaining orders still to come.
    /// </summary>
    public static LocalServer FromShadow(Sim.Replays.ShadowWorld shadow, IServerTransport[] transports,
        IEnumerable<(string Name, Shared.Game.AiLevel Level)> ais, Action<string>? log = null)
    {
        Scenario? scenario = shadow.Scenario;
        if (scenario is null || shadow.Broken || shadow.OtherBuild)
        {
            throw new InvalidOperationException($"The shadow can't take over: {shadow.Problem ?? "it has no world."}");
        }

        // A shadow that hasn't been verified lately doesn't take over.
        if (shadow.VerifiedTick < 0 || shadow.Tick - shadow.VerifiedTick > ShadowRunner.MaxUnverifiedTicks)
        {
            throw new InvalidOperationException(
                $"The shadow can't take over: last proved at tick {shadow.VerifiedTick}, now at {shadow.Tick}.");
        }

        LocalServer local = new(listenPort: null, udpOptions: null, transports, record: null);
        GameServer server = new(scenario, local.Transport, null, null, ShadowFeed.Continue(shadow))
        {
            Log = log,
        };

        // Each slot is reserved for the last player who joined it.
        foreach ((int slot, string name) in shadow.Replay.Joins.GroupBy(j => j.Player).Select(g => (g.Key, g.Last().Id)))
        {
            server.Reserve(slot, name);
        }

        local._server = server;
        local._tick = scenario.World.Tick;
        foreach ((string aiName, Shared.Game.AiLevel level) in ais)
        {
            local.AddAi(aiName, level);
        }

        return local;
    }

    /// <summary>An in-process transport to this server. Connect before <see cref="Start"/>.</summary>
    public IClientTransport ConnectTransport() => _loopback.Connect();

    /// <summary>A new in-process client. Connect every player before <see cref="Start"/>.</summary>
    public GameClient Connect(string name, ClientRole role = ClientRole.Player) =>
        new(_loopback.Connect(), name, role);

    /// <summary>Adds a bot before the match starts.</summary>
    public void AddBot(string name, int chains = 4)
    {
        // Bots are accepted only before the thread starts, because the tick loop iterates _bots
        // without locking.
        if (_thread is not null) throw new InvalidOperationException("Add bots before starting.");
        GameClient client = new(_loopback.Connect(), name);
        _bots.Add((client, new ChainBot(client, chains)));
    }

    /// <summary>Adds a computer player before the match starts.</summary>
    public void AddAi(string name, Shared.Game.AiLevel level = Shared.Game.AiLevel.Normal)
    {
        if (_thread is not null) throw new InvalidOperationException("Add AI players before starting.");
        GameClient client = new(_loopback.Connect(), name);
        _bots.Add((client, Bots.Create(client, level)));
    }

    /// <summary>
    /// Runs this many ticks now, as fast as the CPU allows, ahead of the thread. For a
    /// replay, stops when it ends. Before <see cref="Start"/>. <paramref name="pollLocal"/>
    /// runs before each tick and once at the end.
    /// </summary>
    public void FastForward(int ticks, Action? pollLocal = null)
    {
        if (_thread is not null) throw new InvalidOperationException("Fast-forward before starting.");
        for (int i = 0; i < ticks; i++)
        {
            // A replay that has reached its end stops the fast-forward early, but pollLocal still
            // runs once after the loop.
            if (_server is { IsReplay: true, ReplayFinished: true })
            {
                break;
            }

            pollLocal?.Invoke();
            TickOnce();
        }

        pollLocal?.Invoke();
    }

    /// <summary>Starts the simulation thread.</summary>
    public void Start()
    {
        if (_thread is not null) throw new InvalidOperationException("Already started.");
        _thread = new Thread(Run) { IsBackground = true, Name = "Settlings server" };
        _thread.Start();
    }

    /// <summary>Stops the simulation thread. Clients aren't disposed.</summary>
    public void Stop()
    {
        _stop.Cancel();
        _thread?.Join();
        if (_recorder is not null)
        {
            // A recorder exists only once a match has started, so _server is set here.
            _recorder.Finish(_server!.World);
            _recorder.Dispose();
            // Dispose stops again; the recorder is closed once.
            _recorder = null;
        }
    }

    public void Dispose()
    {
        Stop();
        foreach ((GameClient client, _) in _bots)
        {
            client.Dispose();
        }

        _loopback.Dispose();
        _udp?.Dispose();
        foreach (IServerTransport extra in _extra)
        {
            extra.Dispose();
        }
    }

    void BeginMatch(LobbyServer lobby)
    {
        // The recorder is created inside the lobby's start, once the scenario is known. Stop later
        // finishes the recorder and disposes it.
        _server = lobby.Start(scenario => _recorder = _record?.Invoke(scenario), _shadows);
        _lobby = null;
        _inLobby = false;
        Shared.Game.GameSettings settings = lobby.Settings;
        for (int slot = 0; slot < settings.Slots.Length; slot++)
        {
            Shared.Game.Slot wanted = settings.Slots[slot];
            if (wanted.Kind == Shared.Game.SlotKind.Ai)
            {
                Shared.Game.AiLevel level = wanted.Level;
                // AI clients for AI slots are connected only now, after the lobby. Their names
                // come from the slot and the level.
                GameClient client = new(_loopback.Connect(), LobbyServer.AiName(slot, level));
                _bots.Add((client, Bots.Create(client, level)));
            }
        }
    }

    void Run()
    {
        try
        {
            Stopwatch clock = Stopwatch.StartNew();
            double next = 0;
            while (!_stop.IsCancellationRequested)
            {
                double speed = Speed;
                double now = clock.Elapsed.TotalSeconds;
                if (speed <= 0)
                {
                    // While paused, the schedule moves along with the clock, so that unpausing
                    // doesn't run a burst of ticks to catch up.
                    next = now;
                    Thread.Sleep(10);
                    continue;
                }

                // One tick lasts 1/(14 × speed) seconds: at speed 1 that is about 71 ms, at speed
                // 2 about 36 ms.
                double interval = 1.0 / (Rules.TicksPerSecond * speed);
                if (now < next)
                {
                    double wait = next - now;
                    // This sleeps a millisecond short of the deadline so that the thread wakes
                    // early rather than late. A wait of 2 ms or less only yields, and the loop
                    // then checks the time again.
                    Thread.Sleep(wait > 0.002 ? TimeSpan.FromSeconds(wait - 0.001) : TimeSpan.Zero);
                    continue;
                }

                // Fell far behind: drop it rather than run flat out.
                if (now - next > interval * ServerLoop.MaxCatchUpTicks)
                {
                    next = now;
                }

                TickOnce();
                next += interval;
            }
        }
        catch (Exception exception)
        {
            // Any exception ends the thread. It is kept in Fault, which callers read instead of
            // the thread crashing the process.
            Fault = exception;
        }
    }

    void TickOnce()
    {
        long started = Stopwatch.GetTimestamp();

        // In the lobby, a tick only advances the lobby until the host asks to start. The match
        // then begins, and it runs its first tick in this same call.
        if (_lobby is { } lobby)
        {
            lobby.Tick();
            if (!lobby.StartRequested)
            {
                return;
            }

            BeginMatch(lobby);
        }

        // Bots poll their clients and queue their orders before the server tick, so those orders
        // can be read in the same tick.
        foreach ((GameClient client, IBot bot) in _bots)
        {
            client.Poll();
            bot.Update();
        }

        _server!.Tick();
        // The tick and the replay state are copied into volatile fields so that other threads can
        // read them without touching the server.
        _tick = _server.World.Tick;
        _replayFinished = _server.ReplayFinished;
        Interlocked.Exchange(ref _lastTickTicks, Stopwatch.GetTimestamp() - started);
    }
}
