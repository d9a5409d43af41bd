using System.Text.Json;
using System.Text.Json.Nodes;

using Settlings.Shared.Game;
using Settlings.Shared.Grid;

using JsonOption = System.Text.Json.JsonCommentHandling;
using JsonOptions = System.Text.Json.JsonDocumentOptions;

namespace Settlings.Client.Core.Editor;

/// <summary>
/// Edits one building's shape: its tiles and its door, around a fixed ANCHOR.
/// </summary>
/// <remarks>
/// <para>
/// The anchor is the building's ``pos``: the tile it is PLACED on, and that never
/// moves - what the engine spawns, saves and sends, so editing a building that
/// already stands somewhere doesn't slide.
/// </para>
/// <para>
/// The shape is held ANCHOR-relative - the door at (0, 0) - because that is how
/// the file stores it, and lets one building's shape come out right wherever it
/// is pasted in.
/// </para>
/// </remarks>
public sealed partial class FootprintEditor
{
	private readonly HashSet<HexCoord> _tiles = [];

	public FootprintEditor(BuildingType type, Faction faction)
	{
		Type = type;
		Faction = faction;

		// (0, 0) is the anchor: the base shape is anchor-relative already.
		foreach (var tile in BuildingRules.Footprint(type, faction, new HexCoord(0, 0)))
		{
			// The set drops any duplicate tile the base footprint may list.
			_tiles.Add(tile);
		}

		// The base always has a door, on the anchor - the one thing every shape has.
		Door = new HexCoord(0, 0);
	}

	public BuildingType Type { get; }
	public Faction Faction { get; }

	/// <remarks>The shape: anchor-relative, the door at (0, 0) - what the file holds.</remarks>
	public IReadOnlyCollection<HexCoord> Tiles => _tiles;

	/// <remarks>Null while no tile has been set as the door.</remarks>
	public HexCoord? Door { get; private set; }

	/// <remarks>True while unsaved.</remarks>
	public bool Dirty { get; private set; }

	/// <remarks>
	/// A click: toggle a tile - add it, or take it off again (and the door with it,
	/// if it was the door).
	/// </remarks>
	public void Toggle(HexCoord tile)
	{
		// A tile already present is removed, and loses the door if it was the door; an absent tile
		// is added.
		if (!_tiles.Remove(tile))
		{
			_tiles.Add(tile);
		}
		else if (Door == tile)
		{
			Door = null;
		}

		Dirty = true;
	}

	/// <remarks>Mark a tile as the door - adding it if it wasn't there.</remarks>
	public void SetDoor(HexCoord tile)
	{
		_tiles.Add(tile);
		Door = tile;
		Dirty = true;
	}

	/// <summary>
	/// Fill (or empty) every tile whose center lies inside a closed outline.
	/// </summary>
	/// <param name="outline">Ground coordinates.</param>
	/// <param name="remove">Empty: the tiled part, taken away.</param>
	/// <returns>Tiles filled (taken away).</returns>
	public int Fill(IReadOnlyList<(float X, float Y)> outline, bool remove = false)
	{
		// Fewer than three points enclose nothing.
		if (outline.Count < 3)
		{
			return 0;
		}

		var minX = outline.Min(p => p.X);
		var maxX = outline.Max(p => p.X);
		var minY = outline.Min(p => p.Y);
		var maxY = outline.Max(p => p.Y);
		var done = 0;

		foreach (var tile in TilesUnder(minX, minY, maxX, maxY))
		{
			var (x, y) = HexLayout.Center(tile);

			if (!Inside(outline, x, y))
			{
				continue;
			}

			// Only tiles that actually change are counted, so re-filling a filled area returns
			// zero and leaves Dirty alone.
			if (remove ? _tiles.Remove(tile) : _tiles.Add(tile))
			{
				done++;
			}

			if (remove && Door == tile)
			{
				Door = null;
			}
		}

		Dirty |= done > 0;
		return done;
	}

	/// <summary>
	/// A problem that would stop the game from loading this shape, or null.
	/// </summary>
	/// <remarks>
	/// The checks are the game's own: what would be refused is never handed
	/// over - so the editor can only say what the routine check would say too.
	/// </remarks>
	public string? Problem()
	{
		if (_tiles.Count == 0)
		{
			return "No tiles.";
		}

		if (Door is null)
		{
			return "No door: click the tile its door is on.";
		}

		try
		{
			// The load uses a copy of the base shapes with only this building replaced, so a
			// failure comes from this shape or its fit with the rest.
			BuildingData.Load(ShapesWith(Shape()));
			return null;
		}
		catch (InvalidOperationException exception)
		{
			return exception.Message;
		}
	}

	/// <remarks>The shape, in the layout the file stores - anchor-relative: the door at (0, 0).</remarks>
	public JsonObject Shape()
	{
		// Door is null only if Problem was not heeded; the shape is then written relative to (0,
		// 0) unchanged.
		var door = Door ?? default;

		var tiles = new JsonArray();

		// Every tile is shifted by the door so the door lands on (0, 0); rows then columns, so the
		// same shape always writes the same way.
		foreach (var tile in _tiles.Select(t => t - door).OrderBy(t => t.Y).ThenBy(t => t.X))
		{
			tiles.Add(new JsonArray(tile.X, tile.Y));
		}

		return new JsonObject
		{
			["tiles"] = tiles,
			["door"] = new JsonArray(0, 0),
		};
	}

	/// <summary>
	/// Write into the definition file - the shape block only, nothing else.
	/// </summary>
	public string WriteInto(string file, bool forPeople)
	{
		Dirty = false;
		return BuildingFile.Put(file, Faction, forPeople, "shape", Shape());
	}

	/// <remarks>Substitute a shape into a copy of the base needs - and let the game have the last word.</remarks>
	private string ShapesWith(JsonObject shape)
	{
		var document = JsonNode.Parse(GameData.Base.Shapes).AsObject();
		var people = document["peoples"].AsObject();

		if (people[Faction.ToString()] is not JsonObject one)
		{
			one = [];
			people[Faction.ToString()] = one;
		}

		one[Type.ToString()] = shape;
		return document.ToJsonString();
	}

	/// <summary>
	/// The cells whose center could lie within a rectangle - a one-cell margin, so
	/// the round off can never cut one out.
	/// </summary>
	private static IEnumerable<HexCoord> TilesUnder(float minX, float minY, float maxX, float maxY)
	{
		// Rows are taken 16 units apart and columns 20, with each row shifted half a column; one
		// extra row and column on each side absorb rounding.
		var rowFrom = (int)MathF.Floor(minY / HexLayout.RowHeight) - 1;
		var rowTo = (int)MathF.Ceiling(maxY / HexLayout.RowHeight) + 1;

		for (var row = rowFrom; row <= rowTo; row++)
		{
			var colFrom = (int)MathF.Floor(minX / HexLayout.TileWidth + row / 2f) - 1;
			var colTo = (int)MathF.Ceiling(maxX / HexLayout.TileWidth + row / 2f) + 1;

			for (var col = colFrom; col <= colTo; col++)
			{
				yield return new HexCoord(col, row);
			}
		}
	}

	/// <summary>
	/// The point-in-polygon ray test - an edge never counts as inside twice.
	/// </summary>
	private static bool Inside(IReadOnlyList<(float X, float Y)> polygon, float x, float y)
	{
		var inside = false;

		for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
		{
			var (xi, yi) = polygon[i];
			var (xj, yj) = polygon[j];

			// The half-open test on y counts a vertex shared by two edges once; the same test
			// keeps yj - yi from being zero in the division.
			if (yi > y != yj > y && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
			{
				inside = !inside;
			}
		}

		return inside;
	}
}
