using System.Globalization;
using System.Text.Json.Nodes;

using Settlings.Shared.Game;

using JsonOption = System.Text.Json.JsonCommentHandling;
using JsonOptions = System.Text.Json.JsonDocumentOptions;

namespace Settlings.Client.Core.Editor;

/// <summary>
/// Rebuilds a building's art block around its art data.
/// </summary>
public sealed class ArtEditor
{
	/// <summary>
	/// The kinds a post cycles through, starting with none.
	/// </summary>
	public static readonly SettlerKind?[] PostKinds = [null, SettlerKind.Carrier];

	private readonly Dictionary<string, string> _stages = [];
	private readonly List<ArtPost> _posts = [];
	private readonly SortedDictionary<int, string> _occupied = [];

	/// <remarks>Start somewhere sensible: below the anchor is where nearly everything is.</remarks>
	public (float X, float Y) Anchor { get; private set; } = (-32, -64);
	public float Scale { get; private set; } = 0.5f;

	public ArtEditor(BuildingType type, Faction faction)
	{
		Type = type;
		Faction = faction;

		// Without art data the editor keeps the starting anchor and scale and has no stages, posts
		// or pictures.
		var art = GameData.Base.Art(type, faction);
		if (art is null)
		{
			return;
		}

		foreach (var (stage, name) in art.Stages)
		{
			_stages[stage] = name;
		}

		Anchor = art.Anchor;
		Scale = art.Scale;
		_posts.AddRange(art.Posts);

		foreach (var (from, sprite) in art.Occupied)
		{
			_occupied[from] = sprite;
		}
	}

	public BuildingType Type { get; }
	public Faction Faction { get; }

	/// <remarks>The packages the art uses today.</remarks>
	public IReadOnlyDictionary<string, string> Stages => _stages;

	/// <remarks>True while unsaved.</remarks>
	public bool Dirty { get; private set; }

	/// <remarks>The posts around the anchor.</remarks>
	public IReadOnlyList<ArtPost> Posts => _posts;

	/// <remarks>The pictures by occupant count, each from that count onward.</remarks>
	public IReadOnlyDictionary<int, string> Occupied => _occupied;

	/// <summary>
	/// Add a post at a spot around the anchor.
	/// </summary>
	/// <param name="x">The anchor relative x.</param>
	/// <param name="y">The anchor relative y.</param>
	/// <param name="middleX">The middle's column, relative: a post right of it faces left.</param>
	public void AddPost(float x, float y, float middleX = 0)
	{
		// The spot is rounded to two places, as it will be written; a post strictly right of the
		// middle faces left, so one exactly on the middle faces right.
		_posts.Add(new ArtPost(
			(MathF.Round(x, 2), MathF.Round(y, 2)),
			null,
			x > middleX));
		Dirty = true;
	}

	/// <summary>
	/// Remove the post nearest a spot, within a reach.
	/// </summary>
	public bool RemovePostNear(float x, float y, float reach)
	{
		var best = -1;
		// Squared distances throughout, so no square root is taken; a post exactly at the reach
		// still counts.
		var bestDistance = reach * reach;

		for (var i = 0; i < _posts.Count; i++)
		{
			var dx = _posts[i].At.X - x;
			var dy = _posts[i].At.Y - y;

			// Less-or-equal lets a later post at the same distance win, so of two posts on one
			// spot the newer goes first.
			if (dx * dx + dy * dy <= bestDistance)
			{
				bestDistance = dx * dx + dy * dy;
				best = i;
			}
		}

		if (best < 0)
		{
			return false;
		}

		_posts.RemoveAt(best);
		Dirty = true;
		return true;
	}

	/// <summary>
	/// Change which kind of settler the newest post is for.
	/// </summary>
	public void CycleLastPostKind()
	{
		if (_posts.Count == 0)
		{
			return;
		}

		var kinds = PostKinds;
		var last = _posts[^1];
		// A kind not in the list gives an index of -1, which wraps to the first entry, none;
		// otherwise the last entry wraps back to none.
		var next = kinds[(Array.IndexOf(kinds, last.Kind) + 1) % kinds.Length];
		_posts[^1] = last with { Kind = next };
		Dirty = true;
	}

	/// <summary>
	/// Point the newest post the other way.
	/// </summary>
	public void FlipLastPost()
	{
		if (_posts.Count == 0)
		{
			return;
		}

		_posts[^1] = _posts[^1] with { FacesLeft = !_posts[^1].FacesLeft };
		Dirty = true;
	}

	/// <summary>
	/// Set the picture from an occupant onward.
	/// </summary>
	/// <param name="from">One or more.</param>
	public void SetOccupied(int from, string path)
	{
		// Count zero is refused, so a picture always needs at least one occupant.
		if (from < 1)
		{
			throw new ArgumentOutOfRangeException(nameof(from), from, "From one occupant on.");
		}

		if (string.IsNullOrWhiteSpace(path))
		{
			_occupied.Remove(from);
		}
		else
		{
			// Paths are trimmed and their backslashes turned to forward slashes, so a Windows path
			// pastes in as the file keeps it.
			_occupied[from] = path.Trim().Replace('\\', '/');
		}

		Dirty = true;
	}

	/// <summary>
	/// Set a stage's package.
	/// </summary>
	/// <param name="path">An empty path takes the stage off.</param>
	public void SetStage(string stage, string path)
	{
		// Only known stage names are taken, since the written block only walks that list and would
		// silently drop any other.
		if (!BuildingArt.StageNames.Contains(stage))
		{
			throw new ArgumentException($"No stage {stage}.", nameof(stage));
		}

		if (string.IsNullOrWhiteSpace(path))
		{
			_stages.Remove(stage);
		}
		else
		{
			_stages[stage] = path.Trim().Replace('\\', '/');
		}

		Dirty = true;
	}

	/// <summary>
	/// Move the anchor point.
	/// </summary>
	public void Move(float dx, float dy)
	{
		Anchor = (Anchor.X + dx, Anchor.Y + dy);
		Dirty = true;
	}

	/// <summary>
	/// Scale about a given spot, so the drawing stays where it is.
	/// </summary>
	public void ScaleAbout(float factor, float x, float y)
	{
		// The clamp keeps the scale within 0.01 to 50; the factor is then recomputed so the anchor
		// moves only as far as the scale really changed.
		var scale = Math.Clamp(Scale * factor, 0.01f, 50);

		factor = scale / Scale;
		// The anchor is pulled toward or pushed from the spot by the factor, keeping that spot
		// fixed on screen: anchor (-32, -64), spot (0, 0), factor 2 gives (-64, -128).
		Anchor = (x + (Anchor.X - x) * factor, y + (Anchor.Y - y) * factor);
		Scale = scale;
		Dirty = true;
	}

	/// <summary>
	/// The art block, as the data file holds it.
	/// </summary>
	public JsonObject Art()
	{
		var stages = new JsonObject();

		// Stages are written in the order of the known stage names, not in insertion order, so
		// saves stay stable.
		foreach (var stage in BuildingArt.StageNames)
		{
			if (_stages.TryGetValue(stage, out var name))
			{
				stages[stage] = name;
			}
		}

		var block = new JsonObject
		{
			["stages"] = stages,
			["anchor"] = new JsonArray(Round(Anchor.X), Round(Anchor.Y)),
			["scale"] = Round(Scale, 4),
		};

		// Empty posts and pictures leave their keys out of the block entirely.
		if (_posts.Count > 0)
		{
			block["posts"] = new JsonArray([.. _posts.Select(Post)]);
		}

		if (_occupied.Count > 0)
		{
			// The sorted dictionary writes pictures by rising occupant count.
			block["occupied"] = new JsonArray([.. _occupied.Select(o => (JsonNode)new JsonObject { ["from"] = o.Key, ["sprite"] = o.Value })]);
		}

		return block;
	}

	private static double Round(float value, int digits = 2) =>
		Math.Round(value, digits);

	/// <summary>
	/// Write into the art block of a building's definition file.
	/// </summary>
	/// <returns>The file's new contents: art, and leave the rest alone.</returns>
	public string WriteInto(string file, bool forPeople)
	{
		// Dirty is cleared before the write, so it stays cleared even if the file fails to parse.
		Dirty = false;
		return BuildingFile.Put(file, Faction, forPeople, "art", Art());
	}

	private static JsonObject Post(ArtPost post)
	{
		var node = new JsonObject { ["at"] = new JsonArray(Round(post.At.X), Round(post.At.Y)) };

		if (post.Kind is { } kind)
		{
			// Kinds are written lower case with the invariant culture, so the result does not
			// depend on the machine's language.
			node["kind"] = kind.ToString().ToLower(CultureInfo.InvariantCulture);
		}

		if (post.FacesLeft)
		{
			node["facing"] = "left";
		}

		return node;
	}
}
