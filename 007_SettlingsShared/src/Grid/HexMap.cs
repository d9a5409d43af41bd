using System;

namespace Settlings.Shared.Grid;

/// <summary>
/// The map's tiles: terrain, altitude, fish, cosmetic look and wear, each kept in a flat table
/// indexed row by row. Changes that can affect paths are counted in Version.
/// </summary>
public sealed class HexMap {
	/// <summary>The highest value any altitude may take.</summary>
	public const int MaxAltitude = 63;
	/// <summary>How many fish may sit in one water tile at most.</summary>
	public const int MaxFish = 4;

	private readonly Terrain[] _terrain;
	private readonly byte[] _altitude;
	private readonly byte[] _fish;
	// a tile's own way of being drawn when that differs from its terrain, or NotDrawn for none
	private readonly byte[] _drawn;
	// how worn a tile's ground is from travel along it
	private readonly Wear[] _wear;
	private const byte NotDrawn = 255;

	public HexMap(int width, int height, Terrain fill = Terrain.Grass, MapShape shape = MapShape.Slanted) {
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
		Width = width;
		Height = height;
		Shape = shape;
		// Room for the widest row: on a map of rows four high the last row starts two columns in,
		// so Columns is Width + 2.
		Columns = width + RowStart(height - 1);
		_terrain = new Terrain[width * height];
		Array.Fill(_terrain, fill);
		_altitude = new byte[width * height];
		_fish = new byte[width * height];
		// Every tile starts with its full fish, land tiles included.
		Array.Fill(_fish, (byte)MaxFish);
		_drawn = new byte[width * height];
		Array.Fill(_drawn, NotDrawn);
		_wear = new Wear[width * height];
	}

	/// <summary>Where a row starts, in columns: on a map of rows every other row shifts one further,
	/// on a slanted map no row shifts at all.</summary>
	public int RowStart(int y) => Shape == MapShape.Rows ? (y + 1) >> 1 : 0;

	/// <summary>The hex at a column and row together, so the algorithms never see the row-start offset
	/// on its own.</summary>
	public HexCoord At(int column, int row) => new(column + RowStart(row), row);

	/// <summary>The column of a hex, without its row-start offset.</summary>
	public int ColumnOf(HexCoord coord) => coord.X - RowStart(coord.Y);

	public int Width { get; }
	public int Height { get; }
	public MapShape Shape { get; }
	/// <summary>One past the last column any row reaches, including rows' own offsets</summary>
	public int Columns { get; }

	/// <summary>The tile at the middle of the map.</summary>
	public HexCoord Middle => At(Width / 2, Height / 2);

	/// <summary>How many tiles the map holds</summary>
	public int TileCount => _terrain.Length;

	/// <summary>How many times anything that shapes paths has changed since the map was made</summary>
	public int Version { get; private set; }

	public Terrain this[HexCoord coord] {
		get => _terrain[CheckedIndexOf(coord)];
		set {
			_terrain[CheckedIndexOf(coord)] = value;
			// Counts a change on every write, even of the same terrain, unlike SetTerrainAt.
			Version++;
		}
	}

	/// <summary>Sets one tile's terrain by its index, unchecked, counting a change only where the
	/// tile's passability changes.</summary>
	public void SetTerrainAt(int index, Terrain terrain) {
		// Swapping one passable terrain for another leaves Version alone.
		bool before = TerrainRules.IsPassable(_terrain[index]);
		_terrain[index] = terrain;
		if (before != TerrainRules.IsPassable(terrain)) {
			Version++;
		}
	}

	/// <summary>One tile's terrain by its index, unchecked, for work that walks the whole table by
	/// position in it rather than by coordinate</summary>
	public Terrain TerrainAt(int index) => _terrain[index];

	public int Altitude(HexCoord coord) => _altitude[CheckedIndexOf(coord)];

	/// <summary>One tile's altitude by its index, unchecked as TerrainAt is</summary>
	public int AltitudeAt(int index) => _altitude[index];

	public void SetAltitude(HexCoord coord, int altitude) => SetAltitudeAt(CheckedIndexOf(coord), altitude);

	/// <summary>Sets one tile's altitude by its index, unchecked as SetTerrainAt is, counting a change
	/// only where the step to some neighbour crosses the bound of three either way</summary>
	public void SetAltitudeAt(int index, int altitude) {
		// An out-of-range altitude throws before anything is written.
		ArgumentOutOfRangeException.ThrowIfNegative(altitude);
		ArgumentOutOfRangeException.ThrowIfGreaterThan(altitude, MaxAltitude);
		int before = _altitude[index];
		// An unchanged altitude returns before the neighbour scan and leaves Version as it was.
		if (before == altitude) {
			return;
		}
		_altitude[index] = (byte)altitude;
		// only a step to a neighbour that goes from within three to beyond it, or back, can change
		// what the map means for paths
		HexCoord coord = CoordOf(index);
		var directions = HexDirections.All;
		for (int d = 0; d < directions.Length; d++) {
			var direction = directions[d];
			var neighbour = coord.Neighbor(direction);
			if (!Contains(neighbour)) {
				continue;
			}
			int next = _altitude[IndexOf(neighbour)];
			// A step of exactly three still counts as within. Raising a tile from 5 to 6 beside a
			// neighbour at 2 turns a step of 3 into 4, so it counts.
			if (Math.Abs(before - next) > WalkTiming.MaxWalkStep != Math.Abs(altitude - next) > WalkTiming.MaxWalkStep) {
				Version++;
				// One crossing is enough, so a single call raises Version by one at most.
				break;
			}
		}
	}

	public int Fish(HexCoord coord) => _fish[CheckedIndexOf(coord)];

	/// <summary>One tile's fish by its index, unchecked as TerrainAt is</summary>
	public int FishAt(int index) => _fish[index];

	public void SetFish(HexCoord coord, int fish) => SetFishAt(CheckedIndexOf(coord), fish);

	/// <summary>Sets one tile's fish by its index, unchecked as SetTerrainAt is</summary>
	public void SetFishAt(int index, int fish) {
		ArgumentOutOfRangeException.ThrowIfNegative(fish);
		ArgumentOutOfRangeException.ThrowIfGreaterThan(fish, MaxFish);
		_fish[index] = (byte)fish;
	}

	/// <summary>The terrain a tile is drawn as, which is its own terrain unless it has a cosmetic one</summary>
	public Terrain Drawn(HexCoord coord) => DrawnAt(CheckedIndexOf(coord));
	/// <summary>The terrain a tile is drawn as by its index, unchecked as TerrainAt is</summary>
	public Terrain DrawnAt(int index) => _drawn[index] == NotDrawn ? _terrain[index] : (Terrain)_drawn[index];
	/// <summary>Whether a tile has a cosmetic way of being drawn of its own</summary>
	public bool HasCosmetic(int index) => _drawn[index] != NotDrawn;
	/// <summary>Sets a tile's own way of being drawn, or clears it when given none; only ever a
	/// cosmetic terrain</summary>
	public void SetDrawn(HexCoord coord, Terrain? cosmetic) => SetDrawnAt(CheckedIndexOf(coord), cosmetic);
	/// <summary>As SetDrawn, by the tile's index, unchecked as TerrainAt is</summary>
	public void SetDrawnAt(int index, Terrain? cosmetic) {
		// Checked before writing, so a refused terrain leaves the tile's look as it was.
		if (cosmetic is {} drawn && !TerrainRules.Info(drawn).Cosmetic) {
			throw new ArgumentException($"{drawn} isn't a cosmetic terrain.", nameof(cosmetic));
		}
		_drawn[index] = cosmetic is {} terrain ? (byte)terrain : NotDrawn;
	}
	/// <summary>How worn a tile's ground is</summary>
	public Wear WearAt(int index) => _wear[index];
	public Wear Wear(HexCoord coord) => _wear[CheckedIndexOf(coord)];
	/// <summary>Sets how worn a tile's ground is, unchecked as SetTerrainAt is</summary>
	public void SetWearAt(int index, Wear wear) {
		_wear[index] = wear;
	}

	/// <summary>
	/// The unsigned casts send negative rows and columns above any size, so one comparison covers
	/// both bounds.
	/// </summary>
	public bool Contains(HexCoord coord) => (uint)coord.Y < (uint)Height && (uint)ColumnOf(coord) < (uint)Width;
	/// <summary>
	/// Unchecked. On a slanted map 10 wide, (3, 2) is index 23, and an off-map coordinate can land
	/// on some other tile's index.
	/// </summary>
	public int IndexOf(HexCoord coord) => coord.Y * Width + ColumnOf(coord);
	public HexCoord CoordOf(int index) {
		// Undoes IndexOf: on a map of rows 10 wide, index 23 is row 2, column 3, and so the hex
		// (4, 2).
		int y = index / Width;
		return new(index - y * Width + RowStart(y), y);
	}

	/// <summary>
	/// Off-map positions count as impassable rather than throwing.
	/// </summary>
	public bool IsPassable(HexCoord coord) => Contains(coord) && TerrainRules.IsPassable(this[coord]);

	/// <summary>Writes the six neighbours of a hex, leaving off any that aren't on the map, and returns
	/// how many it wrote, so the caller can reuse one buffer instead of a heap array per call.</summary>
	public int Neighbors(HexCoord coord, Span<HexCoord> buffer) {
		int count = 0;
		var directions = HexDirections.All;
		for (int d = 0; d < directions.Length; d++) {
			var direction = directions[d];
			var neighbour = coord.Neighbor(direction);
			if (Contains(neighbour)) {
				// The buffer needs room for six.
				buffer[count++] = neighbour;
			}
		}
		return count;
	}

	private int CheckedIndexOf(HexCoord coord) {
		if (!Contains(coord)) {
			throw new ArgumentOutOfRangeException(nameof(coord), coord, $"Outside {Width}x{Height} {Shape} map.");
		}
		return IndexOf(coord);
	}

}
