#region

using System.Buffers.Binary;
using System.Text;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

#endregion

namespace Settlings.Sim.Replays;

/// <summary>A replay that will not load (wrong version, truncated header, nonsense values), named in the
///     one sentence that says why.</summary>
public sealed class ReplayFormatException(string message) : FormatException(message);

/// <summary>A finished replay, as far as it has been read. Reading stops at the first record that will not
///     parse, and everything read before that is what the replay says.</summary>
public sealed class Replay
{
    /// <summary>The format this build writes and reads.</summary>
    public const ushort FormatVersion = 29;

    /// <summary>What set the build apart: the module id the compiler stamps into every assembly, which no
    ///     two builds share and a build always shares with itself.</summary>
    public static string CurrentBuild { get; } = typeof(World).Assembly.ManifestModule.ModuleVersionId.ToString();

    /// <summary>The four bytes every replay file starts with.</summary>
    internal static readonly byte[] Magic = "STLR"u8.ToArray();

    /// <summary>A bound to stop a corrupt count, not a limit anyone approaches.</summary>
    internal const int MaxCommandsPerTick = 100_000;

    /// <summary>The command replay's tamper bound: it catches a corrupt settler count without refusing a
    ///     choice anyone could make.</summary>
    internal const int MaxSettlersPerCommand = 100_000;

    /// <summary>Enough for any name a player could have; anything longer is corruption.</summary>
    internal const int MaxNameLength = 256;

    internal readonly Dictionary<int, PlayerCommand[]> _commands = new();
    internal readonly Dictionary<int, ulong> _checkpoints = new();
    internal readonly List<(int Tick, int Player, string Id)> _joins = [];

    internal Replay(ScenarioSpec spec, string build)
    {
        Spec = spec;
        Build = build;
    }

    /// <summary>The scenario the recorded game was generated from.</summary>
    public ScenarioSpec Spec { get; }

    /// <summary>The build that recorded this replay; see `RecordedByThisBuild`.</summary>
    public string Build { get; }

    /// <summary>Whether this build recorded the replay, and therefore whether its checkpoints are about the
    ///     same game and fail when they are not.</summary>
    public bool RecordedByThisBuild => Build == CurrentBuild;

    /// <summary>The commands each tick contained, in the order they were issued. A tick that is not here had none.</summary>
    public IReadOnlyDictionary<int, PlayerCommand[]> Commands => _commands;

    /// <summary>The state hash the game had when that tick had been applied. Checked as the replay is played again.</summary>
    public IReadOnlyDictionary<int, ulong> Checkpoints => _checkpoints;

    /// <summary>Who joined and when, in the order they did.</summary>
    public IReadOnlyList<(int Tick, int Player, string Id)> Joins => _joins;

    /// <summary>The tick the game was on when it ended, or null if the replay was cut off before that.</summary>
    public int? EndTick { get; internal set; }

    /// <summary>The state hash at the end, or null if the replay was cut off before that.</summary>
    public ulong? EndHash { get; internal set; }

    /// <summary>Whether the replay ends in a record it did not finish reading.</summary>
    public bool Truncated { get; internal set; }

    /// <summary>The last tick with anything recorded against it. `EndTick` is what the game said; this is
    ///     how far the commands and checkpoints genuinely get when the end was cut off.</summary>
    public int LastTick { get; internal set; }

    /// <summary>Reads a replay file. Throws `ReplayFormatException` on a file of another format or one whose
    ///     header will not read.</summary>
    public static Replay Load(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Read(stream);
    }

    /// <summary>Reads a replay from a stream, leaving the stream open.</summary>
    public static Replay Read(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        Replay replay;

        // Only the header can make the whole file fail; a later failure keeps what was read before
        // it.
        try { replay = ReadHeader(reader); }
        catch (Exception error) when (error is EndOfStreamException or FormatException or IOException)
        {
            throw new ReplayFormatException($"Unreadable replay header: {error.Message}");
        }

        while (true)
        {
            // The kind byte is read from the stream, not the reader; this works because the reader
            // is only given fixed reads and never buffers ahead of the stream.
            int kind = stream.ReadByte();
            if (kind < 0) return replay;

            // A bad record ends reading but keeps every earlier record, so a file cut off
            // mid-write still replays up to its last complete record.
            try { ReadRecord(reader, replay, kind); }
            catch (Exception error) when (error is EndOfStreamException or FormatException)
            {
                replay.Truncated = true;
                return replay;
            }

            // The end record is final: bytes after it are never read.
            if (replay.EndTick != null) return replay;
        }
    }

    /// <summary>
    /// Reads the fixed part of a replay: magic, format, build, scenario and per-player arrays.
    /// Shared by the file reader and the live copy, which must both consume exactly the bytes the
    /// recorder's constructor writes, in the same order.
    /// </summary>
    internal static Replay ReadHeader(BinaryReader reader)
    {
        if (!reader.ReadBytes(4).AsSpan().SequenceEqual(Magic)) throw new ReplayFormatException("Not a replay file.");

        var format = reader.ReadUInt16();
        if (format != FormatVersion) throw new ReplayFormatException($"Replay format {format}; this build reads format {FormatVersion}.");

        string build = reader.ReadString();
        var spec = new ScenarioSpec(ReadPositive(reader, "width"), ReadPositive(reader, "height"), ReadPositive(reader, "player count"),
            reader.ReadUInt64(), reader.ReadDouble(), reader.ReadBoolean(),
            new MatchRules((GameMode)reader.ReadByte(), (Good)reader.ReadByte(), reader.Read7BitEncodedInt()), [], [], [], 0);
        // Over 64 players the arrays are left empty so a corrupt count allocates nothing; the
        // range check at the end then refuses the scenario.
        var factions = new Faction[spec.Players <= 64 ? spec.Players : 0];
        for (var index = 0; index < factions.Length; index++) factions[index] = (Faction)reader.ReadByte();
        if (factions.Any(faction => !Enum.IsDefined(faction))) throw new ReplayFormatException("Unknown faction.");

        var edges = new bool[factions.Length];
        for (var index = 0; index < edges.Length; index++) edges[index] = reader.ReadBoolean();

        var teams = new int[factions.Length];
        // Teams are written plus one so that -1, no team, fits an unsigned encoding; a written 0
        // reads back as -1.
        for (var index = 0; index < teams.Length; index++) teams[index] = reader.Read7BitEncodedInt() - 1;
        if (teams.Any(team => team is < -1 or >= 64)) throw new ReplayFormatException("Team out of range.");

        var map = (MapKind)reader.ReadByte();
        if (!Enum.IsDefined(map)) throw new ReplayFormatException("Unknown map kind.");
        spec = spec with { Factions = [..factions], Edges = [..edges], Teams = [..teams], Map = map };

        // Every field is read before the ranges are checked, so a bad value is reported as out of
        // range only when the rest of the header was long enough to read.
        return spec is { Width: <= 4096, Height: <= 4096, Players: <= 64, ForestDensity: >= 0 and <= 1 }
                   && spec.Match.IsValid
            ? new Replay(spec, build)
            : throw new ReplayFormatException("Scenario out of range.");
    }

    /// <summary>
    /// Parses one record whose kind byte has already been consumed. Throws EndOfStreamException
    /// when the bytes run out mid-record, which the live copy takes as still arriving.
    /// </summary>
    internal static void ReadRecord(BinaryReader reader, Replay replay, int kind)
    {
        switch (kind)
        {
            case 1: // commands
                var tick = ReadTick(reader, replay);
                var count = reader.Read7BitEncodedInt();
                // A commands record is only written for a tick that had commands, so zero is
                // corruption as much as an oversized count is.
                if (count is <= 0 or > MaxCommandsPerTick) throw new ReplayFormatException($"Bad command count {count} at tick {tick}.");
                var commands = new PlayerCommand[count];
                for (var index = 0; index < count; index++)
                {
                    var command = new PlayerCommand(reader.Read7BitEncodedInt(), reader.ReadUInt32(), (CommandKind)reader.ReadByte(),
                        new HexCoord(reader.Read7BitEncodedInt(), reader.Read7BitEncodedInt()), (BuildingType)reader.ReadByte(), reader.Read7BitEncodedInt());
                    var settlers = reader.Read7BitEncodedInt();
                    if (settlers is < 0 or > MaxSettlersPerCommand) throw new ReplayFormatException($"Bad settler count {settlers} at tick {tick}.");
                    if (settlers > 0)
                    {
                        var ids = new int[settlers];
                        for (var settler = 0; settler < settlers; settler++) ids[settler] = reader.Read7BitEncodedInt();
                        command = command with { Ids = ids };
                    }
                    commands[index] = command;
                }
                // Each tick gets at most one commands record; a second would silently replace the
                // first.
                if (!replay._commands.TryAdd(tick, commands)) throw new ReplayFormatException($"Two command records for tick {tick}.");
                replay.LastTick = tick;
                break;
            case 2: // checkpoint
                var checkpointTick = ReadTick(reader, replay);
                // Unlike commands, a repeated checkpoint for a tick overwrites the earlier hash.
                replay._checkpoints[checkpointTick] = reader.ReadUInt64();
                replay.LastTick = checkpointTick;
                break;
            case 3: // join
                var joinTick = ReadTick(reader, replay);
                var player = reader.Read7BitEncodedInt();
                var id = reader.ReadString();
                if (id.Length > MaxNameLength) throw new ReplayFormatException("Player name too long.");
                replay._joins.Add((joinTick, player, id));
                replay.LastTick = joinTick;
                break;
            case 4: // end
                replay.EndTick = ReadTick(reader, replay);
                replay.EndHash = reader.ReadUInt64();
                replay.LastTick = replay.EndTick.Value;
                break;
            default:
                throw new ReplayFormatException($"Unknown record kind {kind}.");
        }
    }

    private static int ReadTick(BinaryReader reader, Replay replay)
    {
        var tick = reader.Read7BitEncodedInt();
        // Ticks may repeat but never go back: a join and a checkpoint can share a tick with
        // commands.
        if (tick < replay.LastTick) throw new ReplayFormatException($"Tick {tick} after tick {replay.LastTick}.");

        return tick;
    }

    private static int ReadPositive(BinaryReader reader, string what)
    {
        var value = reader.Read7BitEncodedInt();
        return value > 0 ? value : throw new ReplayFormatException($"Bad {what} {value}.");
    }
}

/// <summary>Runs a recording's own command list through a game the scenario built, as the bytes of the
///     recording arrive, and checks it against the recorded hashes.</summary>
public sealed class ShadowWorld
{
    private readonly BinaryReader _reader;
    private readonly MemoryStream _bytes = new();
    private Replay _replay;
    private Scenario _scenario;
    private long _parsed;

    public ShadowWorld() => _reader = new BinaryReader(_bytes, Encoding.UTF8, true);

    /// <summary>The tick the copy is on. -1 before the scenario has been built.</summary>
    public int Tick => _scenario?.World.Tick ?? -1;

    /// <summary>The last tick the host said it had finished.</summary>
    public int KnownTick { get; private set; } = -1;

    /// <summary>The last tick whose checkpoint agreed with the host. May be earlier than where the
    ///     recording ran to: a stretch played before it had a checkpoint is not re-checked.</summary>
    public int VerifiedTick { get; private set; } = -1;

    /// <summary>Why nothing further was verified, in a sentence for the console.</summary>
    public string Problem { get; private set; }

    /// <summary>The bytes so far, including any that will not parse yet.</summary>
    public long Length => _bytes.Length;

    /// <summary>The replay so far, once enough of it has arrived to be one.</summary>
    public Replay Replay => _replay;

    /// <summary>Whether a problem has stopped the copy.</summary>
    public bool Broken => Problem != null;

    /// <summary>The replay was made by another build; playing along would answer that with meaningless
    ///     problems, so it is shown but not played.</summary>
    public bool OtherBuild => _replay is { RecordedByThisBuild: false };

    /// <summary>The game as the copy has it so far; check `Tick` for how far that is.</summary>
    public World World => _scenario?.World;

    /// <summary>The scenario the copy plays, once the header has arrived from this build.</summary>
    public Scenario Scenario => _scenario;

    /// <summary>Every byte the copy holds, positioned after the last.</summary>
    public MemoryStream Recording
    {
        get
        {
            _bytes.Position = _bytes.Length;
            return _bytes;
        }
    }

    /// <summary>Notes that every byte before `offset + records.Length` has now been written, with
    ///     `records.Length` of them being `records`, and that the host has finished `tick` (ignored when
    ///     negative). `false` when the copy is broken or the bytes say this cannot be played.</summary>
    public bool Append(long offset, ReadOnlySpan<byte> records, int tick)
    {
        if (Broken) return false;
        // Bytes must arrive contiguously; a gap or overlap would shift every later record, so it
        // stops the copy.
        if (offset != _bytes.Length) return Fail($"Bytes from {offset}, but the copy ends at {_bytes.Length}.");

        _bytes.Position = _bytes.Length;
        _bytes.Write(records);
        if (!Parse()) return false;
        if (tick >= 0)
        {
            if (tick < KnownTick) return Fail($"Tick {tick} after tick {KnownTick}.");
            // A tick reported complete must not be behind records already parsed, otherwise
            // commands would be folded in after the copy had stepped past them.
            if (_replay == null || tick < _replay.LastTick) return Fail($"Tick {tick} said complete with records still to come.");

            KnownTick = tick;
        }

        return true;
    }

    /// <summary>Folds in one tick, if the host has named it finished: its commands, or nothing. Returns
    ///     false once there is nothing that can happen, so a catch-up is a loop of this.</summary>
    public bool Step()
    {
        // Never steps past what the host has finished, since commands for later ticks may still be
        // on their way.
        if (Broken || OtherBuild || _scenario is not { } scenario || scenario.World.Tick >= KnownTick) return false;

        World world = scenario.World;
        var next = world.Tick + 1;
        // Removed once applied, so the dictionary holds only ticks still ahead of the copy.
        if (_replay._commands.Remove(next, out PlayerCommand[] commands)) world.Step(commands);
        else world.Step();
        Check(world);
        return !Broken;
    }

    /// <summary>Steps until the known end, or for at most `maxTicks` ticks. Returns how many ticks it
    ///     folded in.</summary>
    public int StepAvailable(int maxTicks = int.MaxValue)
    {
        var stepped = 0;
        while (stepped < maxTicks && Step()) stepped++;

        return stepped;
    }

    private bool Parse()
    {
        try
        {
            if (_replay == null)
            {
                // Rereads the header from the start each time until it is complete, since a
                // partial header throws and leaves nothing parsed.
                _bytes.Position = 0;
                Replay replay;
                try { replay = Replay.ReadHeader(_reader); }
                catch (EndOfStreamException) { return true; } // a recording still starting
                _replay = replay;
                _parsed = _bytes.Position;
                // A replay from another build keeps being parsed but no scenario is generated, so
                // Step never plays it.
                if (!replay.RecordedByThisBuild) return true;
                _scenario = Scenarios.Generate(replay.Spec);
            }

            while (_parsed < _bytes.Length)
            {
                // Rewinds to the last whole record; a record cut off by the end of the bytes is
                // reparsed from its start when more arrive.
                _bytes.Position = _parsed;
                var kind = _bytes.ReadByte();
                try { Replay.ReadRecord(_reader, _replay, kind); }
                catch (EndOfStreamException) { return true; } // the rest is still arriving

                _parsed = _bytes.Position;
                // The starting state is checked as soon as its checkpoint arrives.
                if (_replay.Checkpoints.TryGetValue(0, out ulong hash) && _scenario?.World.Tick == 0 && VerifiedTick < 0) Check(_scenario.World);
            }

            return true;
        }
        catch (ReplayFormatException error) { return Fail(error.Message); }
        catch (FormatException error) { return Fail(error.Message); }
    }

    /// <summary>
    /// Ticks without a checkpoint are not checked, so VerifiedTick only advances on checkpoint
    /// ticks.
    /// </summary>
    private void Check(World world)
    {
        if (!_replay.Checkpoints.TryGetValue(world.Tick, out ulong expected)) return;

        if (world.ComputeStateHash() == expected) VerifiedTick = world.Tick;
        else Fail($"The copy differs from the host at tick {world.Tick}.");

        // Gone once used, so no checkpoint is hashed a second time.
        _replay._checkpoints.Remove(world.Tick);
    }

    private bool Fail(string problem)
    {
        // Keeps the first problem: later ones are usually consequences of it.
        Problem ??= problem;

        return false;
    }
}

/// <summary>Plays a replay back and checks the game against its recorded hashes.</summary>
public sealed class ReplayPlayer
{
    public ReplayPlayer(Replay replay)
    {
        Replay = replay;
        Scenario = Scenarios.Generate(replay.Spec);
        // Tick 0 is checked before any step, against the checkpoint written by the recorder's
        // constructor.
        Check();
    }

    public Scenario Scenario { get; }
    public World World => Scenario.World;
    public Replay Replay { get; }

    /// <summary>
    /// Without an end record, plays to the last tick anything was recorded against.
    /// </summary>
    public bool Finished => World.Tick >= (Replay.EndTick ?? Replay.LastTick);
    public int CheckpointsPassed { get; private set; }
    public int? DivergedAt { get; private set; }

    public void Step()
    {
        if (Finished) throw new InvalidOperationException("The replay has ended.");

        // Reads commands without removing them, so the same Replay can be played by more than one
        // player.
        World.Step(Replay.Commands.TryGetValue(World.Tick + 1, out PlayerCommand[] commands) ? commands : []);
        Check();
    }

    /// <summary>Plays the replay until it ends or diverges, and returns the player, so that DivergedAt says
    ///     whether the record held out.</summary>
    public static ReplayPlayer Verify(Replay replay)
    {
        var player = new ReplayPlayer(replay);
        while (!player.Finished && player.DivergedAt == null) player.Step();

        return player;
    }

    private void Check()
    {
        var tick = World.Tick;
        ulong? expected = Replay.Checkpoints.TryGetValue(tick, out ulong hash)
            ? hash
            : tick == Replay.EndTick ? Replay.EndHash : null;
        if (expected == null) return;

        if (World.ComputeStateHash() == expected.Value) CheckpointsPassed++;
        else DivergedAt ??= tick;
    }
}

/// <summary>Records a match to a file as it is played. Create one before the world's first tick, and
///     dispose it before the file is used.</summary>
/// <remarks>
///     Every `checkpointInterval` ticks the recording also records the world's state hash, and again when
///     the record is closed.
/// </remarks>
public sealed class ReplayRecorder : IDisposable
{
    private readonly Stream _stream;
    private readonly BinaryWriter _writer;
    private readonly int _checkpointInterval;
    private readonly bool _ownsStream;
    private bool _finished;

    /// <param name="checkpointInterval">Ticks between recorded state hashes. A mismatch is reported the next
    ///     time the replay is played past a checkpoint, so a smaller number names the first broken tick more
    ///     closely, at the cost of a state hash each time.</param>
    public ReplayRecorder(Stream stream, ScenarioSpec spec, World world, int checkpointInterval = 140, bool ownsStream = true)
    {
        // The constructor writes the tick-0 checkpoint, so a world already past tick 0 would
        // record a wrong starting hash.
        if (world.Tick != 0)
            throw new InvalidOperationException("Recording must start before the world's first tick.");
        ArgumentOutOfRangeException.ThrowIfLessThan(checkpointInterval, 1);

        _stream = stream;
        _ownsStream = ownsStream;
        _checkpointInterval = checkpointInterval;
        _writer = new BinaryWriter(stream, Encoding.UTF8, true);

        _writer.Write(Replay.Magic);
        _writer.Write(Replay.FormatVersion);
        _writer.Write(Replay.CurrentBuild);
        _writer.Write7BitEncodedInt(spec.Width);
        _writer.Write7BitEncodedInt(spec.Height);
        _writer.Write7BitEncodedInt(spec.Players);
        _writer.Write(spec.Seed);
        _writer.Write(spec.ForestDensity);
        _writer.Write(spec.Sandbox);
        _writer.Write((byte)spec.Match.Mode);
        _writer.Write((byte)spec.Match.TargetGood);
        _writer.Write7BitEncodedInt(spec.Match.TargetCount);

        for (var index = 0; index < spec.Players; index++) _writer.Write((byte)spec.FactionOf(index));

        for (var index = 0; index < spec.Players; index++) _writer.Write(spec.EdgeOf(index));

        // Written plus one so the reader can map -1, no team, back from 0.
        for (var index = 0; index < spec.Players; index++) _writer.Write7BitEncodedInt(spec.TeamOf(index) + 1);

        _writer.Write((byte)spec.Map);
        Checkpoint(world);
    }

    /// <summary>A recorder that writes records only, with no header, to a stream it does not own.</summary>
    public static ReplayRecorder Continue(Stream stream, int checkpointInterval = 140) => new(stream, checkpointInterval);

    // Records only: no header, and the stream is left to its owner.
    private ReplayRecorder(Stream stream, int checkpointInterval)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(checkpointInterval, 1);

        _stream = stream;
        _ownsStream = false;
        _checkpointInterval = checkpointInterval;
        _writer = new BinaryWriter(stream, Encoding.UTF8, true);
    }

    /// <summary>The convenient one: creates (or truncates) the file and writes its setup.</summary>
    public static ReplayRecorder Create(string path, Scenario scenario) => new(
        new BufferedStream(File.Create(path), 64 * 1024), scenario.Spec, scenario.World);

    /// <summary>Called with the world before a tick runs and the commands for that tick.
    ///     Nothing is written for an empty tick: a quiet tick's index is implicit.</summary>
    public void BeforeStep(World world, ReadOnlySpan<PlayerCommand> commands)
    {
        if (commands.IsEmpty) return;

        _writer.Write((byte)1);
        // Commands are recorded against the tick they will produce, which is what the readers look
        // up after stepping.
        _writer.Write7BitEncodedInt(world.Tick + 1);
        _writer.Write7BitEncodedInt(commands.Length);
        foreach (PlayerCommand command in commands)
        {
            _writer.Write7BitEncodedInt(command.Player);
            _writer.Write(command.Sequence);
            _writer.Write((byte)command.Kind);
            _writer.Write7BitEncodedInt(command.Tile.X);
            _writer.Write7BitEncodedInt(command.Tile.Y);
            _writer.Write((byte)command.BuildingType);
            _writer.Write7BitEncodedInt(command.Count);
            _writer.Write7BitEncodedInt(command.SettlerIds.Length);
            foreach (var id in command.SettlerIds) _writer.Write7BitEncodedInt(id);
        }
    }

    /// <summary>Called after the tick has run.</summary>
    public void AfterStep(World world)
    {
        // With the default 140 a checkpoint falls on ticks 140, 280 and so on, besides tick 0 from
        // the constructor.
        if (world.Tick % _checkpointInterval == 0) Checkpoint(world);
    }

    /// <summary>Notes who joined.</summary>
    public void PlayerJoined(World world, int player, string name)
    {
        _writer.Write((byte)3);
        _writer.Write7BitEncodedInt(world.Tick);
        _writer.Write7BitEncodedInt(player);
        _writer.Write(name);
    }

    /// <summary>Closes the record with the tick and hash the game ended on. Only the first call writes.</summary>
    public void Finish(World world)
    {
        // The end record must be last and single; readers stop at the first one.
        if (_finished) return;

        _finished = true;
        _writer.Write((byte)4);
        _writer.Write7BitEncodedInt(world.Tick);
        _writer.Write(world.ComputeStateHash());
        _writer.Flush();
        _stream.Flush();
    }

    public void Dispose()
    {
        _writer.Dispose();
        // Flushing after the writer is disposed is what pushes buffered bytes out when the stream
        // is not owned and stays open.
        _stream.Flush();
        if (_ownsStream) _stream.Dispose();
    }

    /// <summary>Writes the state hash and flushes: the content up to the last checkpoint is then readable
    ///     from another process, and a file cut off before `Finish` reads as truncated, not as corrupt.</summary>
    private void Checkpoint(World world)
    {
        _writer.Write((byte)2);
        _writer.Write7BitEncodedInt(world.Tick);
        _writer.Write(world.ComputeStateHash());
        _writer.Flush();
        _stream.Flush();
    }
}
