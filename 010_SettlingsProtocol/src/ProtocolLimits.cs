namespace Settlings.Protocol;

/// <summary>
/// Bounds for everything a received message may bring with it. Counts and lengths read off
/// the wire are checked against these before anything is allocated.
/// </summary>
public static class ProtocolLimits {
    /// <summary>Longest encoded player or map name, in UTF-8 bytes.</summary>
    public const int MaxStringBytes = 64;
    /// <summary>Longest map path, in UTF-8 bytes.</summary>
    public const int MaxPathLength = 4096;
    /// <summary>Most goods a single building may carry in one snapshot.</summary>
    public const int MaxGoods = 64;
    /// <summary>Most players a match may have.</summary>
    public const int MaxPlayers = 64;
    /// <summary>Deep mine stock is 0..15.</summary>
    public const int MaxDeposit = 15;
    /// <summary>Way above any legal maximum hit points.</summary>
    public const int MaxHitPoints = 1000;
    /// <summary>Most settlers one command may carry.</summary>
    public const int MaxSettlersPerCommand = 500;
    /// <summary>Most workshop orders one building may carry.</summary>
    public const int MaxOrders = 32;
    /// <summary>Most stone a rock-tile event may claim a tile holds.</summary>
    public const int MaxRockStone = 255;
    /// <summary>Greatest map side the handshake may announce.</summary>
    public const int MaxMapSide = 4096;
    /// <summary>Most tiles one terrain chunk may carry.</summary>
    public const int MaxTerrainTilesPerChunk = 256 * 256;
    /// <summary>Largest shadow byte count a Shadow message may announce.</summary>
    public const int MaxShadowBytes = 1024 * 1024;
}
