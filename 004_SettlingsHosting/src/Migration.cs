using System.Collections.Immutable;
using System.Net;
using Settlings.Client.Core;
using Settlings.Protocol;
using Settlings.Server;
using Settlings.Shared.Game;
using Settlings.Sim.Replays;
using Settlings.Transport;

namespace Settlings.Hosting;

/// <summary>Who you are on the mesh, and what to do when the host changes.</summary>
public sealed class Migration : IMeshHandler, IDisposable
{
    private readonly MeshNode _mesh;
    private readonly string _name;
    private readonly MigrationOptions _options;
    private readonly Func<long> _clock;
    private readonly Action<string>? _log;
    private readonly ShadowSink _sink;
    private ShadowRunner _runner;
    private readonly bool _threadedShadow;

    private readonly Dictionary<int, Peer> _peers = new();
    private readonly Dictionary<string, Member> _members = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MeshVote> _votes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _introducedAt = new(StringComparer.OrdinalIgnoreCase);

    private LocalServer? _server;                       // mine, when hosting
    private IPEndPoint? _hostAddress;                   // the host's ADDRESS, when following — we connect here
    private ImmutableArray<string> _electorate = [];    // frozen from the roster: who gets a vote
    private MeshRoster? _roster;
    private ImmutableArray<RosterAi> _ais = [];
    private ulong _gameId;
    private int _nextJoin;

    private long _hostSeenAt;       // last time the host's link was alive
    private long _nextRoster;
    private long _nextVote;
    private long _nextRepunch;
    private long _lostAt = -1;      // when the players or the host were lost, for ContinueAsHost
    private long _fetchUntil = -1;  // elected us, but a peer holds more of the recording: wait for it until then
    private bool _aloneAccepted;
    private string? _reportedProblem;   // the last shadow problem we told the user about

    public Migration(MeshNode mesh, string name, MigrationOptions? options = null,
        Func<long>? clockMs = null, Action<string>? log = null, bool threadedShadow = true)
    {
        _mesh = mesh;
        _name = name;
        _options = options ?? new MigrationOptions();
        _clock = clockMs ?? (() => Environment.TickCount64);
        _log = log;
        _threadedShadow = threadedShadow;
        _runner = new ShadowRunner(threadedShadow);
        _sink = new ShadowSink(this);

        // The client connects through us: to our own server when hosting, else to whichever address is the CURRENT
        // host. So the client survives host changes — it just reconnects.
        Client = new GameClient(ConnectGame, name, ClientRole.Player, new ReconnectPolicy(500, 2000, int.MaxValue), _clock, _sink);
    }

    public GameClient Client { get; }
    public LocalServer? Server => _server;                  // non-null iff we're the host

    // ── state ────────────────────────────────────────────────────────────────

    public MigrationState State { get; private set; }
    public int Epoch { get; private set; }
    public string? HostName { get; private set; }
    public ShadowRunner Shadow => _runner;

    /// <summary>The offer to carry on as host without the missing players, once it has waited long enough.</summary>
    public bool CanContinueAsHost =>
        _lostAt >= 0 && _clock() - _lostAt >= _options.OfferAfterMs &&
        (State == MigrationState.Isolated || (State == MigrationState.Stranded && Fit));

    public event Action? HostChanged;

    /// <summary>Everyone we can talk to directly right now.</summary>
    public IEnumerable<string> Linked => _peers.Values.Where(p => p.Name is not null && Alive(p))
                                                .Select(p => p.Name!).Distinct(StringComparer.OrdinalIgnoreCase);

    private bool Fit => _runner.UpToDate;

    // ── starting ─────────────────────────────────────────────────────────────

    /// <summary>Start hosting: serve <paramref name="server"/> to the players over the mesh.</summary>
    public void Host(LocalServer server, IEnumerable<RosterAi> ais, ulong gameId = 0)
    {
        _server = server;
        _ais = [.. ais];
        _gameId = gameId != 0 ? gameId : NewGameId();
        HostName = _name;
        State = MigrationState.Hosting;
        _mesh.Hosting = true;
        Client.Reconnect();     // there was nowhere to connect; there is now
    }

    /// <summary>I was handed a listed game: point at its host and ask to be let in.</summary>
    public void Join(IPEndPoint host)
    {
        _hostAddress = host;
        State = MigrationState.Following;
        _hostSeenAt = _clock();
        Client.Reconnect();
    }

    /// <summary>Only on a button press. Either <c>STRANDED</c> → <c>HOSTING</c>, if I'm fit — or, when I'm the host
    /// and <i>isolated</i>, I carry on as host without the missing players.</summary>
    public void ContinueAsHost()
    {
        if (!CanContinueAsHost)
            return;

        if (State == MigrationState.Isolated)
        {
            _aloneAccepted = true;          // don't bounce straight back to Isolated on the next Update
            _server!.Speed = 1;             // and unfreeze
            State = MigrationState.Hosting;
            _lostAt = -1;
            _log?.Invoke("Carrying on as host without the others.");
            return;
        }
        TakeOver();
    }

    // ── the turn ─────────────────────────────────────────────────────────────

    public void Update()
    {
        _mesh.PollMesh(this);       // → OnLinkUp / OnLinkDown / OnMeshMessage
        Client.Poll();              // a GameClient is ticked by its host, and this is that host

        var now = _clock();
        switch (State)
        {
            case MigrationState.Hosting or MigrationState.Isolated:
                UpdateHost(now);
                break;
            default:
                UpdateGuest(now);
                break;
        }
    }

    public void Dispose()
    {
        Client.Dispose();
        _runner.Dispose();
        _server?.Dispose();     // only non-null if we WERE hosting and somehow never handed over
        _server = null;
    }

    // ── host side ────────────────────────────────────────────────────────────

    private void UpdateHost(long now)
    {
        // Someone over a link right now is, by definition, not gone.
        foreach (var p in _peers.Values.Where(p => p.Name is not null && Alive(p)))
            if (_members.TryGetValue(p.Name!, out var m)) m.SeenAt = now;

        if (State == MigrationState.Hosting && !_aloneAccepted)
        {
            // Forget members not seen for too long. Suppressed once I have accepted being alone: a player I've
            // deliberately let go is as gone as a dead one, and mustn't bounce me straight back to Isolated.
            foreach (var m in _members.Values.Where(m => now - m.SeenAt > _options.ForgetAfterMs).Select(m => m.Name).ToList())
                _members.Remove(m);
        }

        if (now >= _nextRoster)
        {
            _nextRoster = now + _options.RosterIntervalMs;
            SendRoster();
        }

        if (_server is { InLobby: false } hosted && !_aloneAccepted)
        {
            // Without a quorum of recently seen members the game freezes, and runs again once they're back.
            var fresh = _members.Values.Where(m => now - m.SeenAt <= _options.LostAfterMs).Select(m => m.Name)
                           .Append(_name).ToHashSet();
            var hasQuorum = HasQuorum(fresh, _electorate);
            if (State == MigrationState.Hosting && !hasQuorum)
            {
                State = MigrationState.Isolated;
                _lostAt = now;
                _server.Speed = 0;              // freeze
                _log?.Invoke("Lost most of the players: paused.");
            }
            else if (State == MigrationState.Isolated && hasQuorum)
            {
                State = MigrationState.Hosting;
                _lostAt = -1;
                _server.Speed = 1;              // back up for ALL of us
                _log?.Invoke("The players are back.");
            }
        }

        // Re-punch links that have gone quiet, so the ring gets rebuilt.
        if (now >= _nextRepunch)
        {
            _nextRepunch = now + _options.RepunchIntervalMs;
            foreach (var m in _members.Values.Where(m => now - m.SeenAt > _options.LostAfterMs && m.Address is not null))
                _mesh.Connect(m.Address!);
        }
    }

    /// <summary>Send the roster to every live, named peer.</summary>
    private void SendRoster()
    {
        var others = _members.Values.Select(m => m.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // BEST FIRST, deliberately: the election reads candidates in roster order — fit, then linked to every other
        // member, then arrival order. Me first of all.
        var players = _members.Values.OrderByDescending(m => m.Report?.Fit ?? false)
            .ThenByDescending(m => m.Report is { } r && others.All(o => o.Equals(m.Name, StringComparison.OrdinalIgnoreCase) || r.Linked.Contains(o, StringComparer.OrdinalIgnoreCase)))
            .ThenBy(m => m.Joined).Select(m => new RosterPlayer(m.Name, m.Address?.ToString() ?? "", m.Report?.Fit ?? false)).ToList();
        _roster = new MeshRoster(_gameId, Epoch, [new RosterPlayer(_name, "", true), .. players], _ais);

        // While hosting, the electorate is whoever is on the roster.
        if (State == MigrationState.Hosting)
            _electorate = [.. _roster.Players.Select(p => p.Name)];

        var bytes = _roster.Encode();
        foreach (var (link, peer) in _peers)
            if (peer.Name is not null && Alive(peer))
                _mesh.SendMesh(link, bytes);
    }

    // ── guest side ───────────────────────────────────────────────────────────

    private void UpdateGuest(long now)
    {
        var host = HostLink();
        if (host is not null && Alive(host))
            _hostSeenAt = now;

        if (now >= _nextRoster && host is not null && _roster is not null)
        {
            _nextRoster = now + _options.RosterIntervalMs;
            var problem = _runner.Problem ?? "";
            if (problem.Length > 0 && _reportedProblem != problem)
            {
                _reportedProblem = problem;                                     // the user hears about it once
                _log?.Invoke("SHADOW BROKEN: " + problem);
            }
            if (System.Text.Encoding.UTF8.GetByteCount(problem) > ProtocolLimits.MaxStringBytes)
                problem = problem[..16];
            _mesh.SendMesh(host.Link, new MeshReport(Epoch, Fit, Linked.ToImmutableArray(), problem).Encode());
            Introduce(now);     // links followers to their followers — how the whole room ends up connected
        }

        // Only a game in progress can lose its host.
        var lost = Client.World is not null && _roster is not null && now - _hostSeenAt > _options.LostAfterMs;

        if (State == MigrationState.Following)
        {
            if (!lost)
                return;
            _lostAt = now;       // window for ContinueAsHost — and the electorate is frozen from the last roster
            _electorate = [.. _roster!.Players.Select(p => p.Name)];
            _votes.Clear();
            _log?.Invoke($"Lost the host ({HostName}).");
            State = MigrationState.Electing;
        }
        else if (!lost && host is not null)
        {
            // The host came back before anyone took over: stand down.
            State = MigrationState.Following;
            _lostAt = -1;
            _fetchUntil = -1;
            _votes.Clear();
            _log?.Invoke($"The host ({HostName}) is back.");
            return;
        }

        // Re-punch the players I have no link to, and the host's address if its link is gone.
        if (now >= _nextRepunch)
        {
            _nextRepunch = now + _options.RepunchIntervalMs;
            foreach (var p in _roster!.Players)
                if (!p.Name.Equals(_name, StringComparison.OrdinalIgnoreCase) && LinkTo(p.Name) is null
                    && IPEndPoint.TryParse(p.Address, out var addr))
                    _mesh.Connect(addr);
            if (_hostAddress is not null && host is null)
                _mesh.Connect(_hostAddress);
        }

        if (_fetchUntil >= 0)
        {
            if (now >= _fetchUntil)
                FinishTakeOver();           // stop asking: whatever arrived is as good as it's going to get
            return;
        }

        var reachable = Linked.Where(n => _electorate.Contains(n, StringComparer.OrdinalIgnoreCase))
                              .Append(_name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string? candidate = HasQuorum(reachable, _electorate) ? Candidate(reachable) : null;
        if (candidate is null)
        {
            State = MigrationState.Stranded;
            return;
        }

        State = MigrationState.Electing;
        var mine = new MeshVote(Epoch, candidate, _runner.ReceivedTick, _runner.Received);
        _votes[_name] = mine;

        if (now >= _nextVote)
        {
            _nextVote = now + _options.VoteIntervalMs;
            var bytes = mine.Encode();
            foreach (var peer in _peers.Values.Where(p => p.Name is not null && Alive(p)))
                _mesh.SendMesh(peer.Link, bytes);
        }

        // Take over when I'm my own candidate and a majority of the electorate, among those I can reach, names ME.
        var votesForMe = _votes.Where(v => reachable.Contains(v.Key)).Count(v => v.Value.Epoch == Epoch
                             && v.Value.Candidate.Equals(_name, StringComparison.OrdinalIgnoreCase));
        if (candidate.Equals(_name, StringComparison.OrdinalIgnoreCase) && votesForMe * 2 > _electorate.Length)
            TakeOver();
    }

    private string? Candidate(HashSet<string> reachable)
    {
        foreach (var p in _roster!.Players)
        {
            if (p.Name.Equals(HostName, StringComparison.OrdinalIgnoreCase) || !reachable.Contains(p.Name))
                continue;                                       // the host that died; anyone I can't reach anymore
            // Everyone reads the same roster, so all agree; I also pass over myself while I'm not fit.
            if (p.Fit && (Fit || !p.Name.Equals(_name, StringComparison.OrdinalIgnoreCase)))
                return p.Name;                                  // roster order: best first
        }
        return null;        // no FIT candidate reachable
    }

    /// <summary>A strict majority of the electorate is reachable — or exactly half, when that half holds the
    /// electorate's first member. That is how a two-player game lets its one remaining player carry it.</summary>
    private static bool HasQuorum(HashSet<string> reachable, ImmutableArray<string> electorate)
    {
        if (electorate.IsDefaultOrEmpty)
            return true;        // nobody has ever voted for this line, so nobody has anything to lose
        var here = electorate.Count(reachable.Contains);
        return here * 2 > electorate.Length || (here * 2 == electorate.Length && reachable.Contains(electorate[0]));
    }

    private void Introduce(long now)
    {
        if (_hostAddress is null)
            return;

        // Ask the host to introduce me to each player I have no link to, naming the pair lower name first, and ask
        // again once a repunch interval has passed.
        foreach (var p in _roster!.Players)
        {
            if (p.Name.Equals(_name, StringComparison.OrdinalIgnoreCase)
                || p.Name.Equals(HostName, StringComparison.OrdinalIgnoreCase)
                || LinkTo(p.Name) is not null)
                continue;
            if (_introducedAt.TryGetValue(p.Name, out var last) && now - last < _options.RepunchIntervalMs)
                continue;
            _introducedAt[p.Name] = now;

            var (low, high) = string.CompareOrdinal(_name, p.Name) < 0 ? (_name, p.Name) : (p.Name, _name);
            _mesh.RequestIntroduction(_hostAddress, $"{_gameId:x}\n{Epoch}\n{low}\n{high}");
        }
    }

    // ── taking over ──────────────────────────────────────────────────────────

    private void TakeOver()
    {
        // If a peer I'm linked to received more of the recording than I did, fetch the rest from the best-informed
        // one before promoting. Without a link to such a peer nothing would ever arrive, so promote at once.
        var best = _votes.Where(v => v.Value.Length > _runner.Received && LinkTo(v.Key) is not null)
                         .OrderByDescending(v => v.Value.Length).FirstOrDefault();
        if (best.Key is not null && _fetchUntil < 0)
        {
            _fetchUntil = _clock() + _options.FetchTimeoutMs;
            _mesh.SendMesh(LinkTo(best.Key)!.Link, new MeshFetch(_runner.Received).Encode());
            _log?.Invoke($"Fetching the rest of the recording from {best.Key}.");
            return;
        }

        FinishTakeOver();
    }

    private void FinishTakeOver()
    {
        _fetchUntil = -1;

        var world = _runner.TakeOver();     // THE cut: from here everything I see is MY decision
        LocalServer server;
        try
        {
            server = LocalServer.FromShadow(world, [_mesh.Host], _roster!.Ais.Select(a => (a.Name, a.Level)), _log);
        }
        catch (InvalidOperationException e)
        {
            // Claimed fit, can't replay anyway: don't promote a broken thing.
            _log?.Invoke("Couldn't take over: " + e.Message);
            _runner = new ShadowRunner(_threadedShadow);
            State = MigrationState.Stranded;
            return;
        }

        // A fresh runner for the new reign: the old host's records mustn't accumulate against this machine's own.
        _runner = new ShadowRunner(_threadedShadow);

        _server = server;
        _ais = _roster.Ais;

        var now = _clock();
        foreach (var p in _roster.Players.Where(p => !p.Name.Equals(_name, StringComparison.OrdinalIgnoreCase)))
        {
            var m = _members[p.Name] = new Member(p.Name, _nextJoin++)
            {
                SeenAt = LinkTo(p.Name) is { } l && Alive(l) ? now : now - _options.LostAfterMs - 1,
                Address = LinkTo(p.Name) is { } link ? _mesh.AddressOf(link.Link)
                        : p.Name.Equals(HostName, StringComparison.OrdinalIgnoreCase) ? _hostAddress
                        : IPEndPoint.TryParse(p.Address, out var a) ? a : null,
            };
        }

        Epoch++;
        HostName = _name;
        State = MigrationState.Hosting;
        _lostAt = -1;
        _votes.Clear();
        _mesh.Hosting = true;
        server.Start();
        _log?.Invoke($"Hosting from tick {world.Tick} (epoch {Epoch}).");

        // Say so at once, over every named link: a peer that hears MeshNewHost re-points its client and follows.
        var nh = new MeshNewHost(Epoch, _name).Encode();
        foreach (var peer in _peers.Values.Where(p => p.Name is not null))
            _mesh.SendMesh(peer.Link, nh);

        _nextRoster = 0;            // broadcast at once, and from here the roster is ours
        Client.Reconnect();         // the game's own connection closed with the host's
        HostChanged?.Invoke();
    }

    private void Follow(int epoch, string hostName, Peer? via)
    {
        var wasHosting = _server is not null;
        if (wasHosting)
        {
            // Someone else is the authority: my host game has ended, and so has the shadow I was serving.
            _log?.Invoke($"{hostName} hosts at epoch {epoch}: stepping down.");
            _server!.Dispose();
            _server = null;
            _mesh.Hosting = false;
            _members.Clear();
            _runner.Dispose();
            _runner = new ShadowRunner(_threadedShadow);
        }
        Epoch = epoch;
        HostName = hostName;
        State = MigrationState.Following;
        _lostAt = -1;
        _fetchUntil = -1;
        _aloneAccepted = false;
        _votes.Clear();
        _roster = null;
        _hostSeenAt = _clock();

        // Point the game connection at the new host: over its own link if I have one, else the one that told me.
        var hostLink = LinkTo(hostName) ?? via;
        _hostAddress = hostLink is not null ? _mesh.AddressOf(hostLink.Link) : null;
        if (_hostAddress is not null)
            Client.Reconnect();
        if (wasHosting)
            HostChanged?.Invoke();
    }

    // ── wiring ───────────────────────────────────────────────────────────────

    private IClientTransport ConnectGame()
    {
        if (_server is not null)
            return _server.ConnectTransport();
        if (_hostAddress is not null)
            return _mesh.ConnectGame(_hostAddress);
        return new NoTransport();              // mid-takeover: the client waits and reconnects
    }

    void IMeshHandler.OnLinkUp(int link, IPEndPoint remote)
    {
        _peers[link] = new Peer(link);
        _mesh.SendMesh(link, new MeshHello(_gameId, Epoch, _name, HostName ?? "").Encode());
    }

    void IMeshHandler.OnLinkDown(int link) => _peers.Remove(link);

    void IMeshHandler.OnMeshMessage(int link, ReadOnlySpan<byte> data)
    {
        if (!_peers.TryGetValue(link, out var peer))
            return;

        MeshMessage msg;
        try
        {
            msg = MeshMessage.Decode(data);
        }
        catch (ProtocolException e)
        {
            _log?.Invoke("Bad mesh message: " + e.Message);
            _mesh.DropLink(link);       // a peer sending nonsense is the wrong peer
            return;
        }

        switch (msg)
        {
            case MeshHello hello:
                OnHello(peer, hello);
                break;
            case MeshMessage when peer.Name is null:
                break;                  // nothing but a hello counts until the peer has named itself
            case MeshRoster roster
                when roster.GameId == _gameId && roster.Epoch == Epoch && peer.Name!.Equals(HostName, StringComparison.OrdinalIgnoreCase) && _server is null:
                _roster = roster;
                break;
            case MeshReport report
                when _server is not null && report.Epoch == Epoch && _members.TryGetValue(peer.Name!, out var m):
                if (report.Problem.Length > 0 && m.Report?.Problem != report.Problem)
                    _log?.Invoke($"SHADOW BROKEN on {peer.Name}'s machine: {report.Problem}");
                m.Report = report;
                break;
            case MeshVote v when v.Epoch == Epoch:
                _votes[peer.Name!] = v;
                break;
            case MeshNewHost { Epoch: var e, Name: var name } when e > Epoch:
                Follow(e, name, peer);
                break;
            case MeshFetch { From: var from }:
                // A peer taking over asks for what I received past its own recording: send up to 1 MiB of it if that
                // reaches all I've received, else an empty answer with no tick.
                var held = _runner.ReadReceived(from, 1024 * 1024);
                var whole = from + held.Length == _runner.Received && _runner.ReceivedTick >= 0;
                _mesh.SendMesh(link, (whole
                    ? new MeshRecords(from, _runner.ReceivedTick, held)
                    : new MeshRecords(from, -1, [])).Encode());
                break;
            case MeshRecords { Offset: var from, Tick: var tick, Bytes: var bytes } when _fetchUntil >= 0:
                if (tick >= 0 && from == _runner.Received)
                    _runner.Receive(new ShadowMessage(from, tick, bytes));
                FinishTakeOver();
                break;
        }
    }

    private void OnHello(Peer peer, MeshHello hello)
    {
        // The host I dialled tells me its game: a fresh joiner, handed only an address, adopts it.
        if (_gameId == 0 && hello.GameId != 0 && _hostAddress is { } dialed && _mesh.AddressOf(peer.Link) is { } from && from.Equals(dialed))
        {
            _gameId = hello.GameId;
            Epoch = hello.Epoch;
            HostName = hello.Name;      // and the game's host
        }

        var serving = hello.GameId == 0 && _server is not null;
        if ((hello.GameId != _gameId && !serving) || hello.Name.Equals(_name, StringComparison.OrdinalIgnoreCase))
        {
            _mesh.DropLink(peer.Link);      // another game, or me, reflected
            return;
        }
        peer.Name = hello.Name;
        peer.GameId = _gameId;

        if (_server is not null && !_members.ContainsKey(hello.Name))
            _members[hello.Name] = new Member(hello.Name, _nextJoin++) { SeenAt = _clock(), Address = _mesh.AddressOf(peer.Link) };
        else if (_members.TryGetValue(hello.Name, out var m))
            m.Address = _mesh.AddressOf(peer.Link);

        bool hostIsNamer = hello.HostName.Equals(hello.Name, StringComparison.OrdinalIgnoreCase);

        if (hello.Epoch > Epoch && hello.HostName.Length > 0)
            Follow(hello.Epoch, hello.HostName, hostIsNamer ? peer : null);     // joining mid-game
        else if (hello.Epoch == Epoch && hostIsNamer && _server is not null && string.CompareOrdinal(hello.Name, _name) < 0)
            Follow(hello.Epoch, hello.Name, peer);      // same epoch, two hosts: the higher name steps down, and both
                                                        // sides agree which
        else if (_server is null && _hostAddress is null && hello.Name.Equals(HostName, StringComparison.OrdinalIgnoreCase))
        {
            // My host reached me without my knowing its address: adopt the link as my game connection.
            _hostAddress = _mesh.AddressOf(peer.Link);
            _hostSeenAt = _clock();
            Client.Reconnect();
        }
    }

    private bool Alive(Peer peer) => _mesh.QuietMs(peer.Link) is { } q && q <= _options.LostAfterMs;

    /// <summary>The link to the CURRENT host, if we have one.</summary>
    private Peer? HostLink() => HostName is null ? null : LinkTo(HostName);

    /// <summary>The link to a NAMED peer — the host, a voter, a roster entry: a live one if there is one, else a dead
    /// one by that name.</summary>
    private Peer? LinkTo(string name)
    {
        Peer? dead = null;
        foreach (var p in _peers.Values)
        {
            if (!name.Equals(p.Name, StringComparison.OrdinalIgnoreCase))
                continue;
            // The live one is THE one.
            if (Alive(p))
                return p;
            dead ??= p;
        }
        return dead;
    }

    private static ulong NewGameId()
    {
        Span<byte> b = stackalloc byte[8];
        System.Security.Cryptography.RandomNumberGenerator.Fill(b);
        return BitConverter.ToUInt64(b) | 1;   // never 0, which is how `hello` says "not mid-game"
    }

    // ── state ────────────────────────────────────────────────────────────────

    private sealed class Peer(int link)
    {
        public int Link { get; } = link;
        public string? Name { get; set; }
        public ulong GameId { get; set; }
    }

    private sealed class Member(string name, int joined)
    {
        public string Name { get; } = name;
        public int Joined { get; } = joined;            // arrival order, the roster's last tiebreak
        public long SeenAt { get; set; }                // direct only
        public IPEndPoint? Address { get; set; }
        public MeshReport? Report { get; set; }          // absent until their first one — treated as unfit
    }

    private sealed class ShadowSink(Migration migration) : IShadowSink
    {
        public long ResumeFrom() => migration._server is null ? migration._runner.ResumeFrom() : -1;
        public void Receive(ShadowMessage message) => migration._runner.Receive(message);
    }

    /// <summary>The inert one, while a guest has no link worth dialling — a takeover in progress.</summary>
    private sealed class NoTransport : IClientTransport
    {
        private bool _told;
        public bool IsConnected => false;
        public void Poll(IClientTransportHandler handler)
        {
            // One disconnect, not one per poll: GameClient treats each as another failed attempt.
            if (_told)
                return;
            _told = true;
            handler.OnDisconnected();
        }
        public void Send(ReadOnlySpan<byte> message) { }
        public void Disconnect() { }
        public void Dispose() { }
    }
}
