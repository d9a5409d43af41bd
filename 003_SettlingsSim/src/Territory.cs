using System.Runtime.CompilerServices;
using Settlings.Shared.Grid;

namespace Settlings.Sim;

/// <summary>Per-tile owner grid. The nearest claim that reaches a tile owns it; ties go to the older claim.</summary>
public sealed class Territory
{
    readonly HexMap _map;
    /// <summary>
    /// Holds player + 1 per tile so that zero means unowned; OwnerOf and OwnerAt turn it back into
    /// a player, with -1 for none.
    /// </summary>
    readonly short[] _owner;
    readonly short[] _staked;
    readonly List<Claim> _claims = new();
    readonly List<(HexCoord Tile, int From, int To)> _changes = new();
    /// <summary>
    /// Grows with every added claim, so a lower Order always means an older claim, and that decides
    /// ties.
    /// </summary>
    int _nextOrder;

    public Territory(HexMap map)
    {
        _map = map;
        _owner = new short[map.TileCount];
        _staked = new short[map.TileCount];
    }

    public int OwnerOf(HexCoord tile) => _map.Contains(tile) ? _owner[_map.IndexOf(tile)] - 1 : -1;
    internal int OwnerAt(int index) => _owner[index] - 1;

    /// <summary>Change counter; bumped only when some tile changed hands.</summary>
    public int Version { get; private set; }

    /// <summary>Tiles that changed hands in the last edit, tile and old and new owner.</summary>
    public IReadOnlyList<(HexCoord Tile, int From, int To)> Changes => _changes;

    public void AddClaim(int building, int player, HexCoord center, int radius, Func<int, bool> hasBuilding)
    {
        _claims.Add(new Claim(building, player, center, radius, _nextOrder++));
        Recompute(center, radius, hasBuilding);
    }

    public void RemoveClaim(int building, Func<int, bool> hasBuilding, bool keep = false)
    {
        // A building with no claim still clears Changes, so callers never see the changes of an
        // earlier edit.
        int c = _claims.FindIndex(c => c.Building == building);
        if (c < 0) { _changes.Clear(); return; }
        Claim gone = _claims[c];
        // The claim leaves the list before Recompute, so it can no longer win any of its former
        // tiles.
        _claims.RemoveAt(c);
        if (keep)
        {
            // Its tiles stay yours until another claim reaches them.
            int k = gone.Radius * 7 / 6 + 1;
            for (int dy = -k; dy <= k; dy++)
                for (int dx = -k; dx <= k; dx++)
                {
                    HexCoord t = gone.Center + new HexCoord(dx, dy);
                    if (!_map.Contains(t) || Spread(gone.Center, t) > Reach(gone.Radius)) continue;
                    int p = _map.IndexOf(t);
                    if (_owner[p] == gone.Player + 1 && _staked[p] == 0) _staked[p] = (short)(gone.Player + 1);
                }
        }
        Recompute(gone.Center, gone.Radius, hasBuilding);
    }

    /// <summary>Owner per tile with the +1 kept, zero for none.</summary>
    internal ReadOnlySpan<short> Owners => _owner;

    /// <summary>The player each tile is staked to, with the +1 kept; zero for none.</summary>
    internal ReadOnlySpan<short> Stakes => _staked;

    public int StakedBy(HexCoord tile) => _map.Contains(tile) ? _staked[_map.IndexOf(tile)] - 1 : -1;

    /// <summary>Marks an unowned tile as the player's until a claim decides otherwise.</summary>
    public bool Stake(HexCoord tile, int player)
    {
        _changes.Clear();
        // The tile must lie on the map, because IndexOf is called without a Contains check.
        int i = _map.IndexOf(tile);
        if (_owner[i] != 0) return false;
        _staked[i] = (short)(player + 1);
        _owner[i] = (short)(player + 1);
        _changes.Add((tile, -1, player));
        Version++;
        return true;
    }

    /// <summary>Copies a 16×16 sector's owners, with the +1 kept, and returns how many were written.</summary>
    public int CopySector((int Sx, int Sy) sector, Span<short> owners)
    {
        // Sectors on the right or bottom edge are clipped, so fewer than 256 values come back. The
        // span must still hold 256.
        int xEnd = Math.Min(_map.Columns, (sector.Sx + 1) * Sectors.Size), yEnd = Math.Min(_map.Height, (sector.Sy + 1) * Sectors.Size);
        int n = 0;
        for (int y = sector.Sy * Sectors.Size; y < yEnd; y++)
            for (int x = sector.Sx * Sectors.Size; x < xEnd; x++)
            {
                HexCoord t = new(x, y);
                owners[n++] = _map.Contains(t) ? _owner[_map.IndexOf(t)] : (short)0;
            }
        return n;
    }

    /// <summary>Whether anybody owns anything in a sector.</summary>
    public bool AnyOwned((int Sx, int Sy) sector)
    {
        Span<short> owners = stackalloc short[Sectors.Size * Sectors.Size];
        ReadOnlySpan<short> o = owners[..CopySector(sector, owners)];
        for (int i = 0; i < o.Length; i++) if (o[i] != 0) return true;
        return false;
    }

    void Recompute(HexCoord center, int radius, Func<int, bool> hasBuilding)
    {
        _changes.Clear();
        // Only claims whose circles can overlap this one can affect the rescanned tiles. Comparing
        // squared summed radii avoids a square root.
        var candidates = _claims.Where(c => Spread(c.Center, center) <= (c.Radius + radius) * (c.Radius + radius)).ToList();
        // The half-width of a square that contains the whole reach; for example, radius 6 gives
        // 6*7/6+1 = 8.
        int r = radius * 7 / 6 + 1;
        for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++)
            {
                HexCoord t = center + new HexCoord(dx, dy);
                if (!_map.Contains(t) || Spread(center, t) > Reach(radius)) continue;
                int index = _map.IndexOf(t), old = _owner[index] - 1;
                int now = Decide(t, old, hasBuilding(index), candidates, _staked[index] - 1);
                // A stake lasts only while the decision keeps the tile with the staked player.
                if (_staked[index] != 0 && now != _staked[index] - 1) _staked[index] = 0;
                if (now == old) continue;
                _owner[index] = (short)(now + 1);
                _changes.Add((t, old, now));
            }
        // Version changes only when at least one tile changed owner.
        if (_changes.Count > 0) Version++;
    }

    /// <summary>Integer squared distance between two tiles.</summary>
    public static int Spread(HexCoord a, HexCoord b)
    {
        int dx = b.X - a.X, dy = b.Y - a.Y;
        // Squared hex distance in axial coordinates; for example, offset (2,1) gives 4-2+1 = 3.
        return dx * dx - dx * dy + dy * dy;
    }

    /// <summary>Largest spread a claim of the given radius still covers.</summary>
    public static int Reach(int radius) => (3 * radius * radius + 3 * radius + 1) * 2757 / 10000;

    /// <summary>A built-on tile stays with its owner while one of that owner's claims reaches it; otherwise the nearest claim wins, ties to the older one, and with no claim the stake holds.</summary>
    static int Decide(HexCoord tile, int current, bool hasBuilding, List<Claim> claims, int staked)
    {
        Claim? best = null;
        int bestSpread = int.MaxValue;
        bool yours = false;
        foreach (Claim c in claims)
        {
            int s = Spread(c.Center, tile);
            if (s > Reach(c.Radius)) continue;
            if (c.Player == current) yours = true;
            // The tie branch only runs after best is set, because bestSpread starts at
            // int.MaxValue, which no reaching spread can equal.
            if (s < bestSpread || s == bestSpread && c.Order < best!.Value.Order) { best = c; bestSpread = s; }
        }
        // A built-on tile keeps its current owner only when one of that owner's own claims still
        // reaches it.
        return hasBuilding && current >= 0 && yours ? current
             : best is { } b ? b.Player
             : staked;
    }

    readonly record struct Claim(int Building, int Player, HexCoord Center, int Radius, int Order);
}
