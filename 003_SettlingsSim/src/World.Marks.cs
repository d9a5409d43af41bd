namespace Settlings.Sim;

using Settlings.Shared.Game;
using Settlings.Shared.Grid;

/// <summary>
/// Things on the land: trees, fields, fish, deposits, the players' markers and rocks.
/// These are the readings the rest of the simulation takes off them.
/// </summary>
public sealed partial class World
{
    // --- Trees ---

    /// <summary>Every planted tree: where it stands and the tick it's grown by.</summary>
    public IEnumerable<(HexCoord Tile, int MatureTick)> Trees()
    {
        // A zero tick marks an empty tile, so a tree can never be planted to mature at tick 0
        // without vanishing from this list.
        for (var i = 0; i < _treeMatureTick.Length; i++)
            if (_treeMatureTick[i] != 0)
                yield return (_map.CoordOf(i), _treeMatureTick[i]);
    }

    /// <summary>The tick the tree at <paramref name="tile"/> is grown by; <c>0</c> if there's no tree.</summary>
    public int TreeMatureTick(HexCoord tile) => _treeMatureTick[_map.IndexOf(tile)];

    /// <summary>Whether a tree, grown or not, stands at <paramref name="tile"/>.</summary>
    public bool HasTree(HexCoord tile) => _treeMatureTick[_map.IndexOf(tile)] != 0;

    // --- Fields ---

    /// <summary>Every sown field: where it lies and the tick it ripens.</summary>
    public IEnumerable<(HexCoord Tile, int RipeTick)> Crops()
    {
        // Zero means no field here, so a crop ripening at tick 0 would read as no crop at all.
        for (var i = 0; i < _cropRipeTick.Length; i++)
            if (_cropRipeTick[i] != 0)
                yield return (_map.CoordOf(i), _cropRipeTick[i]);
    }

    /// <summary>The tick the field at <paramref name="tile"/> ripens; <c>0</c> if there's no field.</summary>
    public int CropRipeTick(HexCoord tile) => _cropRipeTick[_map.IndexOf(tile)];

    // --- Fish ---

    /// <summary>Fish left at <paramref name="tile"/>; <c>0</c> if it isn't water.</summary>
    public int FishAt(HexCoord tile)
    {
        var index = _map.IndexOf(tile);
        return _map.TerrainAt(index) == Terrain.Water ? FishAt(index) : 0;
    }

    /// <summary>The map's fish at <paramref name="index"/>, less what was taken and hasn't grown back yet.</summary>
    private int FishAt(int index)
    {
        // One fish grows back every 1680 ticks since the last catch; for example, 3400 ticks after
        // taking 3 fish, 2 have regrown and 1 is still missing.
        var regrown = (Tick - _fishTakenTick[index]) / 1680;
        // The clamp at zero keeps regrowth from lifting the count above the map's own fish.
        return _map.FishAt(index) - Math.Max(0, _fishTaken[index] - regrown);
    }

    // --- Deposits ---

    /// <summary>The deposit under <paramref name="tile"/> and how much of it is left.</summary>
    public (Resource Resource, int Amount) DepositAt(HexCoord tile)
    {
        var index = _map.IndexOf(tile);
        return ((Resource)_deposit[index], _depositAmount[index]);
    }

    /// <summary>Puts a deposit of <paramref name="deposit"/> under a mountain tile, its amount held to 1..15. False if the tile is off the map, not mountain, or the resource isn't one that's mined.</summary>
    public bool TryPlaceDeposit(HexCoord tile, Resource deposit, int amount)
    {
        // The range test relies on the mined resources lying together from Coal to Sulfur in the
        // enum; a resource added outside that span is refused.
        if (!_map.Contains(tile) || _map[tile] != Terrain.Mountain || deposit is < Resource.Coal or > Resource.Stone)
            return false;

        var index = _map.IndexOf(tile);
        _deposit[index] = (byte)deposit;
        // Amounts are clamped rather than rejected, so 0 stores as 1 and 40 as 15, which also
        // keeps the value inside a byte.
        _depositAmount[index] = (byte)Math.Clamp(amount, 1, Rules.MaxDeposit);
        return true;
    }

    /// <summary>The player's markers, in tile order: where, what was found there and how much.</summary>
    public IEnumerable<(HexCoord Tile, Resource Resource, int Amount)> Markers(int player) =>
        _markers[player].OrderBy(m => m.Key).Select(m => (_map.CoordOf(m.Key), m.Value.Resource, m.Value.Amount));

    // --- Quarried rock ---

    /// <summary>Stone still left in the rock anchored at <paramref name="tile"/>; <c>0</c> if no rock is anchored there.</summary>
    public int StoneAt(HexCoord tile) => _stone[_map.IndexOf(tile)];

    /// <summary>Every rock that still has stone left in it: where, how much stone, its size and how much it started with.</summary>
    public IEnumerable<(HexCoord Tile, int Stone, RockSize Size, int Initial)> Rocks()
    {
        for (var i = 0; i < _stone.Length; i++)
            if (_stone[i] != 0)
                yield return (_map.CoordOf(i), _stone[i], _rockSize[i], _rockInitial[i]);
    }

    /// <summary>Whether the tree is grown at <paramref name="tile"/>: one is planted there and it's been that long.</summary>
    public bool IsTreeMature(HexCoord tile)
    {
        // Zero means no tree at all, and it has to be checked first because Tick is always at
        // least 0.
        var mature = _treeMatureTick[_map.IndexOf(tile)];
        return mature != 0 && Tick >= mature;
    }
}
