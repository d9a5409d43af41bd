/*
 * Defines the shadow slice record with content-based equality and holds the rest of ProtocolCodec:
 * helpers for shadow slices, tick frames, run-length terrain and fish chunks, delta-coded altitude
 * chunks, commands, game settings, lobby state and the welcome handshake. Writers check their
 * input with ArgumentException before emitting bytes. Readers check every count, enum value and
 * range with ProtocolException, capping each length before allocating. TerrainTransfer cuts a
 * HexMap into chunk messages in tile index order, and its Apply overloads write received chunks
 * back after checking that they fit.
 */
using System;
using System.Collections.Generic;

namespace Settlings.Protocol;

/// <summary>
/// A slice of the server's shadow record stream: the record bytes starting at an offset, with the
/// tick they reach (-1 before the first tick).
/// </summary>
public sealed record ShadowMessage(long Offset, int Tick, byte[] Records) : ServerMessage
{
    /// <summary>
    /// A record's generated equality would compare the Records array by reference; this compares
    /// the bytes.
    /// </summary>
    public bool Equals(ShadowMessage? other) =>
        other is not null && Offset == other.Offset && Tick == other.Tick && Records.AsSpan().SequenceEqual(other.Records);

    /// <summary>
    /// Hashes only the array length, which stays consistent with the content comparison in Equals
    /// because equal contents have equal lengths.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Offset, Tick, Records.Length);
}

public static partial class ProtocolCodec
{
    // HelloMessage.ShadowFrom is -1 when nothing was received yet, which a ulong cannot carry.
    private static long ReadShadowFrom(ref ProtocolReader r)
    {
        // Values above long.MaxValue are rejected so the cast cannot wrap; a raw 0 decodes to -1
        // and 101 to 100.
        var v = r.ReadUInt64();
        if (v > long.MaxValue) throw new ProtocolException("Shadow offset out of range.");
        return (long)v - 1;
    }

    static ShadowMessage ReadShadow(ref ProtocolReader r)
    {
        var offset = r.ReadUInt64();
        if (offset > long.MaxValue) throw new ProtocolException("Shadow offset out of range.");
        // The tick travels shifted by one, so 0 decodes to -1 (before the first tick); the result
        // lies between -1 and int.MaxValue - 1.
        var tick = r.ReadNonNegative() - 1;
        // The length is capped at MaxShadowBytes before ToArray copies the bytes out of the input
        // span.
        var length = r.ReadCount(ProtocolLimits.MaxShadowBytes);
        return new ShadowMessage((long)offset, tick, r.ReadBytes(length).ToArray());
    }

    public static void WriteShadow(ProtocolWriter w, long offset, int tick, ReadOnlySpan<byte> records)
    {
        // All checks run before the first byte is written, so invalid input leaves nothing
        // half-written in w.
        if (records.Length > ProtocolLimits.MaxShadowBytes)
            throw new ArgumentException("Shadow records exceed 1048576 bytes.", nameof(records));
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfLessThan(tick, -1);
        w.WriteByte((byte)MessageType.Shadow);
        w.WriteUInt64((ulong)offset);
        // The tick is at least -1 after the check above, so tick + 1 is never negative.
        w.WriteVarUInt(tick + 1);
        w.WriteVarUInt(records.Length);
        w.WriteBytes(records);
    }

    static TickFrameMessage ReadTickFrame(ref ProtocolReader r)
    {
        var tick = r.ReadNonNegative();
        var events = new List<WireEvent>();
        while (true)
        {
            // The kind byte is not checked here; anything other than EndOfFrame is handed to
            // TickFrameWriter.Read.
            var kind = (WireEventKind)r.ReadByte();
            if (kind == WireEventKind.EndOfFrame)
                return new TickFrameMessage(tick, events);
            events.Add(TickFrameWriter.Read(ref r, kind));
        }
    }

    public static void WriteTerrainChunk(ProtocolWriter w, int startIndex, ReadOnlySpan<Shared.Grid.Terrain> tiles)
    {
        if (tiles.Length > ProtocolLimits.MaxTerrainTilesPerChunk)
            throw new ArgumentException("Chunk exceeds 65536 tiles.", nameof(tiles));

        w.WriteByte((byte)MessageType.TerrainChunk);
        w.WriteVarUInt(startIndex);

        // Generated terrain is blobs, so runs compress well; noise borders degrade it to 2 bytes/tile.
        var runs = 0;
        // The runs are counted first because the reader needs the count before the pairs. For
        // tiles A, A, B, A this gives 3 runs: (A, 2), (B, 1), (A, 1). An empty span writes 0 and
        // no pairs.
        for (var i = 0; i < tiles.Length; i++) if (i == 0 || tiles[i] != tiles[i - 1]) runs++;
        w.WriteVarUInt(runs);

        for (var i = 0; i < tiles.Length; )
        {
            var start = i;
            while (i < tiles.Length && tiles[i] == tiles[start]) i++;
            w.WriteByte((byte)tiles[start]);
            w.WriteVarUInt(i - start);
        }
    }

    static TerrainChunkMessage ReadTerrainChunk(ref ProtocolReader r)
    {
        var startIndex = r.ReadNonNegative();
        // Both the run count and each run length are capped, and runs must be non-empty and sum to
        // at most the limit, so the decoded chunk cannot exceed MaxTerrainTilesPerChunk tiles.
        var runs = r.ReadCount(ProtocolLimits.MaxTerrainTilesPerChunk);
        var tiles = new List<Shared.Grid.Terrain>();
        for (var i = 0; i < runs; i++)
        {
            var terrain = r.ReadEnum<Shared.Grid.Terrain>();
            var length = r.ReadCount(ProtocolLimits.MaxTerrainTilesPerChunk);
            if (length == 0 || tiles.Count + length > ProtocolLimits.MaxTerrainTilesPerChunk)
                throw new ProtocolException("Invalid terrain run length.");
            for (var j = 0; j < length; j++) tiles.Add(terrain);
        }
        return new TerrainChunkMessage(startIndex, tiles.ToArray());
    }

    public static void WriteAltitudeChunk(ProtocolWriter w, int startIndex, ReadOnlySpan<byte> altitudes)
    {
        if (altitudes.Length > ProtocolLimits.MaxTerrainTilesPerChunk)
            throw new ArgumentException("Chunk exceeds 65536 tiles.", nameof(altitudes));

        w.WriteByte((byte)MessageType.AltitudeChunk);
        w.WriteVarUInt(startIndex);
        // Unlike the run-length chunks, the tile count is sent directly, followed by one delta per
        // tile.
        w.WriteVarUInt(altitudes.Length);

        // Neighbouring tiles sit close in altitude, so the deltas (zigzag varint, usually one byte)
        // keep a chunk small.
        var previous = 0;
        // Each delta is taken from the previous altitude, starting at 0. For 10, 12, 11 the deltas
        // are +10, +2, -1.
        foreach (var altitude in altitudes)
        {
            w.WriteVarInt(altitude - previous);
            previous = altitude;
        }
    }

    static AltitudeChunkMessage ReadAltitudeChunk(ref ProtocolReader r)
    {
        var startIndex = r.ReadNonNegative();
        var altitudes = new byte[r.ReadCount(ProtocolLimits.MaxTerrainTilesPerChunk)];
        var altitude = 0;
        for (var i = 0; i < altitudes.Length; i++)
        {
            // The running sum is range-checked after every step, so a bad delta fails at the tile
            // where it lands.
            altitude += r.ReadVarInt();
            if (altitude < 0 || altitude > Shared.Grid.HexMap.MaxAltitude)
                throw new ProtocolException($"Altitude {altitude} out of range.");
            altitudes[i] = (byte)altitude;
        }
        return new AltitudeChunkMessage(startIndex, altitudes);
    }

    public static void WriteFishChunk(ProtocolWriter w, int startIndex, ReadOnlySpan<byte> fish)
    {
        if (fish.Length > ProtocolLimits.MaxTerrainTilesPerChunk)
            throw new ArgumentException("Chunk exceeds 65536 tiles.", nameof(fish));

        w.WriteByte((byte)MessageType.FishChunk);
        w.WriteVarUInt(startIndex);

        // Same run-length scheme as WriteTerrainChunk, with the raw fish byte in place of the
        // terrain enum.
        var runs = 0;
        for (var i = 0; i < fish.Length; i++) if (i == 0 || fish[i] != fish[i - 1]) runs++;
        w.WriteVarUInt(runs);

        for (var i = 0; i < fish.Length; )
        {
            var start = i;
            while (i < fish.Length && fish[i] == fish[start]) i++;
            w.WriteByte(fish[start]);
            w.WriteVarUInt(i - start);
        }
    }

    static FishChunkMessage ReadFishChunk(ref ProtocolReader r)
    {
        var startIndex = r.ReadNonNegative();
        var runs = r.ReadCount(ProtocolLimits.MaxTerrainTilesPerChunk);
        var fish = new List<byte>();
        for (var i = 0; i < runs; i++)
        {
            var value = r.ReadByte();
            // The value is bounded by HexMap.MaxFish before the run length is read.
            if (value > Shared.Grid.HexMap.MaxFish) throw new ProtocolException($"Fish {value} out of range.");
            var length = r.ReadCount(ProtocolLimits.MaxTerrainTilesPerChunk);
            if (length == 0 || fish.Count + length > ProtocolLimits.MaxTerrainTilesPerChunk)
                throw new ProtocolException("Invalid fish run length.");
            for (var j = 0; j < length; j++) fish.Add(value);
        }
        return new FishChunkMessage(startIndex, fish.ToArray());
    }

    static CommandMessage ReadCommand(ref ProtocolReader r)
    {
        var sequence = r.ReadVarUInt();
        var kind = r.ReadEnum<Shared.Game.CommandKind>();
        var tile = r.ReadTile();
        var buildingType = r.ReadEnum<Shared.Game.BuildingType>();
        var count = r.ReadNonNegative();
        var settlerIds = new int[r.ReadCount(ProtocolLimits.MaxSettlersPerCommand)];
        for (var i = 0; i < settlerIds.Length; i++)
            settlerIds[i] = r.ReadNonNegative();
        // An empty settler list becomes null, not an empty array.
        return new CommandMessage(sequence, kind, tile, buildingType, count, settlerIds.Length == 0 ? null : settlerIds);
    }

    static void WriteSettings(ProtocolWriter w, Shared.Game.GameSettings settings)
    {
        // The field order here must match ReadSettings: size, seed, match rules, sandbox flag, map
        // kind, then a slot count and four bytes per slot.
        w.WriteVarUInt(settings.Width);
        w.WriteVarUInt(settings.Height);
        w.WriteUInt64(settings.Seed);
        w.WriteByte((byte)settings.Match.Mode);
        w.WriteByte((byte)settings.Match.TargetGood);
        w.WriteVarUInt(settings.Match.TargetCount);
        w.WriteByte(settings.Sandbox ? (byte)1 : (byte)0);
        w.WriteByte((byte)settings.Map);
        w.WriteVarUInt(settings.Slots.Length);
        foreach (var slot in settings.Slots)
        {
            w.WriteByte((byte)slot.Kind);
            w.WriteByte((byte)slot.Level);
            w.WriteByte((byte)slot.Faction);
            w.WriteByte((byte)slot.Team);
        }
    }

    static Shared.Game.GameSettings ReadSettings(ref ProtocolReader r)
    {
        var width = r.ReadCount(Shared.Game.GameSettings.MaxSide);
        var height = r.ReadCount(Shared.Game.GameSettings.MaxSide);
        var seed = r.ReadUInt64();
        var match = ReadMatch(ref r);
        var sandbox = ReadFlag(ref r);
        var map = r.ReadEnum<Shared.Game.MapKind>();

        var count = r.ReadCount(Shared.Game.GameSettings.MaxSlots);
        // MoveToImmutable requires the builder's count to equal its capacity, which the loop below
        // meets by adding exactly count slots.
        var slots = System.Collections.Immutable.ImmutableArray.CreateBuilder<Shared.Game.Slot>(count);
        for (var i = 0; i < count; i++)
            slots.Add(new Shared.Game.Slot(
                r.ReadEnum<Shared.Game.SlotKind>(),
                r.ReadEnum<Shared.Game.AiLevel>(),
                r.ReadEnum<Shared.Game.Faction>(),
                r.ReadByte()));

        var settings = new Shared.Game.GameSettings(width, height, seed, match, slots.MoveToImmutable(), sandbox, map);
        // The per-field checks cannot catch every combination, so the assembled settings are also
        // validated as a whole.
        if (!settings.IsValid) throw new ProtocolException("Invalid game settings.");
        return settings;
    }

    static LobbyStateMessage ReadLobbyState(ref ProtocolReader r)
    {
        var settings = ReadSettings(ref r);
        // With 3 slots, a raw 0 becomes -1 and a raw 3 becomes 2; anything above the slot count is
        // rejected.
        var yourSlot = r.ReadCount(settings.Slots.Length) - 1;
        var hostSlot = r.ReadCount(settings.Slots.Length) - 1;

        var seats = System.Collections.Immutable.ImmutableArray.CreateBuilder<LobbySeat>(settings.Slots.Length);
        for (var i = 0; i < settings.Slots.Length; i++)
            seats.Add(new LobbySeat(r.ReadString(), ReadFlag(ref r)));
        return new LobbyStateMessage(settings, yourSlot, hostSlot, seats.MoveToImmutable());
    }

    static bool ReadFlag(ref ProtocolReader r)
    {
        var value = r.ReadByte();
        // Only 0 and 1 are accepted, so each boolean has exactly one encoding.
        return value switch { 0 => false, 1 => true, _ => throw new ProtocolException($"Flag byte {value}.") };
    }

    static WelcomeMessage ReadWelcome(ref ProtocolReader r)
    {
        // Arguments are read in wire order. Factions and MapShape start as defaults because the
        // faction count depends on PlayerCount, which is only known after construction.
        var message = new WelcomeMessage(
            ReadUShort(ref r), r.ReadVarInt(), r.ReadCount(ProtocolLimits.MaxPlayers), r.ReadCount(ProtocolLimits.MaxMapSide),
            r.ReadCount(ProtocolLimits.MaxMapSide), r.ReadNonNegative(), r.ReadTile(), r.ReadEnum<ClientRole>(), r.ReadUInt64(), ReadRules(ref r),
            ReadMatch(ref r), default, default(Shared.Grid.MapShape));

        // PlayerCount is capped at MaxPlayers, which bounds this allocation.
        var factions = System.Collections.Immutable.ImmutableArray.CreateBuilder<Shared.Game.Faction>(message.PlayerCount);
        for (var i = 0; i < message.PlayerCount; i++) factions.Add(r.ReadEnum<Shared.Game.Faction>());

        // Initializers run in order, so the factions are consumed before the final MapShape byte,
        // matching the writer.
        return message with
        {
            Factions = factions.MoveToImmutable(),
            MapShape = r.ReadEnum<Shared.Grid.MapShape>(),
        };
    }

    static Shared.Game.MatchRules ReadMatch(ref ProtocolReader r)
    {
        var mode = r.ReadEnum<Shared.Game.GameMode>();
        var good = r.ReadEnum<Shared.Game.Good>();
        // The target count is capped at MaxTarget, and IsValid then checks the rules as a whole.
        var rules = new Shared.Game.MatchRules(mode, good, r.ReadCount(Shared.Game.MatchRules.MaxTarget));
        if (!rules.IsValid) throw new ProtocolException($"Invalid match rules {rules}.");
        return rules;
    }

    // The sandbox flag; any other value is unknown.
    static bool ReadRules(ref ProtocolReader r)
    {
        var flags = r.ReadByte();
        // Values above 1 are rejected here rather than having their extra bits ignored.
        if (flags > 1) throw new ProtocolException($"Unknown rules flags {flags}.");
        return flags == 1;
    }

    static ushort ReadUShort(ref ProtocolReader r)
    {
        var value = r.ReadVarUInt();
        if (value > ushort.MaxValue) throw new ProtocolException("Value out of range.");
        return (ushort)value;
    }
}

/// <summary>
/// Moving a map over the wire. Chunks are self-contained so the client can fold each into its
/// map as it arrives, and a client that joins mid-game can still be sent the whole board.
/// </summary>
public static class TerrainTransfer
{
    /// <summary>Tiles go in the map's index order.</summary>
    public static IEnumerable<TerrainChunkMessage> Chunks(Shared.Grid.HexMap map, int tilesPerChunk = ProtocolLimits.MaxTerrainTilesPerChunk)
    {
        // Chunks are produced lazily and cover the map in index order, with the last one shorter.
        // For 150000 tiles with 65536 per chunk this gives 65536, 65536 and 18928 tiles.
        for (var start = 0; start < map.TileCount; start += tilesPerChunk)
        {
            var count = Math.Min(tilesPerChunk, map.TileCount - start);
            var tiles = new Shared.Grid.Terrain[count];
            for (var i = 0; i < count; i++)
                tiles[i] = map.TerrainAt(start + i);
            yield return new TerrainChunkMessage(start, tiles);
        }
    }

    /// <summary>Altitude the generator produced.</summary>
    public static IEnumerable<AltitudeChunkMessage> AltitudeChunks(Shared.Grid.HexMap map, int tilesPerChunk = ProtocolLimits.MaxTerrainTilesPerChunk)
    {
        for (var start = 0; start < map.TileCount; start += tilesPerChunk)
        {
            var count = Math.Min(tilesPerChunk, map.TileCount - start);
            var altitudes = new byte[count];
            for (var i = 0; i < count; i++)
                altitudes[i] = (byte)map.AltitudeAt(start + i);
            yield return new AltitudeChunkMessage(start, altitudes);
        }
    }

    public static void Apply(Shared.Grid.HexMap map, AltitudeChunkMessage chunk)
    {
        // The bounds check runs before any tile is written, so a chunk that does not fit leaves
        // the map unchanged.
        if (chunk.StartIndex + chunk.Altitudes.Length > map.TileCount)
            throw new ProtocolException("Altitude chunk runs past the end of the map.");
        for (var i = 0; i < chunk.Altitudes.Length; i++)
            map.SetAltitudeAt(chunk.StartIndex + i, chunk.Altitudes[i]);
    }

    public static IEnumerable<FishChunkMessage> FishChunks(Shared.Grid.HexMap map, int tilesPerChunk = ProtocolLimits.MaxTerrainTilesPerChunk)
    {
        for (var start = 0; start < map.TileCount; start += tilesPerChunk)
        {
            var count = Math.Min(tilesPerChunk, map.TileCount - start);
            var fish = new byte[count];
            for (var i = 0; i < count; i++)
                fish[i] = (byte)map.FishAt(start + i);
            yield return new FishChunkMessage(start, fish);
        }
    }

    public static void Apply(Shared.Grid.HexMap map, TerrainChunkMessage chunk)
    {
        if (chunk.StartIndex + chunk.Tiles.Length > map.TileCount)
            throw new ProtocolException("Terrain chunk runs past the end of the map.");

        for (var i = 0; i < chunk.Tiles.Length; i++)
            map[map.CoordOf(chunk.StartIndex + i)] = chunk.Tiles[i];
    }

    public static void Apply(Shared.Grid.HexMap map, FishChunkMessage chunk)
    {
        // As with the other chunks, an oversized fish chunk is rejected before any tile changes.
        if (chunk.StartIndex + chunk.Fish.Length > map.TileCount)
            throw new ProtocolException("Fish chunk runs past the end of the map.");
        for (var i = 0; i < chunk.Fish.Length; i++)
            map.SetFishAt(chunk.StartIndex + i, chunk.Fish[i]);
    }
}
