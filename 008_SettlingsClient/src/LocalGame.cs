using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using Settlings.Shared.Game;

namespace Settlings.Client;

/// <summary>
/// The lobby's result — everything needed to start a local match.
/// </summary>
public sealed record LocalGame(int Width = 320, int Height = 240, int Bots = 1,
    ulong Seed = 1, string Name = "You", bool Spectate = false, int RemoteSeats = 0,
    int? ListenPort = null, string RecordPath = null, int FastForwardTicks = 0,
    Session.AutoBuild AutoBuild = default, bool Sandbox = false,
    MatchRules? Match = null, AiLevel BotLevel = AiLevel.Normal,
    bool Lobby = false,
    // The human's chosen faction.
    Faction Faction = Faction.Forest,
    // The lobby's bot-faction toggle, empty = the classic rotated cast.
    Faction? BotFaction = null,
    string Skirmish = null,
    ImmutableArray<int> Teams = default,
    bool TradeDemo = false, bool PioneerDemo = false, bool WorkDemo = false, bool HuntDemo = false,
    bool SiegeDemo = false, bool TowerDemo = false, MapKind Map = MapKind.Islands,
    bool BoatDemo = false,
    bool ShareCode = false,
    bool OpenPort = true)
{
    /// The map kind the match runs — sandbox wins.
    public MapKind MapKind => Sandbox ? MapKind.Open : Map;

    /// The faction of bot number <paramref name="i"/> — staying off the human by default.
    public Faction BotFactionOf(int i) =>
        BotFaction ?? FactionRules.All[((byte)Faction + 1 + i) % FactionRules.All.Count];

    /// <summary>
    /// Seat order is fixed: index 0 is always the player's open seat carrying the chosen faction,
    /// then RemoteSeats open seats, then one AI per bot. With RemoteSeats 2 and Bots 3 that gives
    /// six seats, AIs at indices 3 to 5.
    /// </summary>
    public GameSettings Settings =>
        new(Width, Height, Seed, Rules,
            ImmutableCollectionsMarshal.AsImmutableArray([Slot.Open with { Faction = Faction },
                .. Enumerable.Repeat(Slot.Open, RemoteSeats),
                .. Enumerable.Range(0, Bots).Select(i => Slot.Ai(BotLevel, BotFactionOf(i)))]),
            Sandbox, MapKind);

    /// <summary>
    /// Sandbox always plays free rules, ignoring Match; otherwise an unset Match falls back to
    /// conquest.
    /// </summary>
    public MatchRules Rules => Sandbox ? MatchRules.Free : Match ?? MatchRules.Conquest;

    /// Seats the relay expects (AIs included): our seat if we play, every AI, the matched network
    /// players.
    public int Players => (Spectate ? System.Math.Max(1, Bots) : Bots + 1) + RemoteSeats;
}
