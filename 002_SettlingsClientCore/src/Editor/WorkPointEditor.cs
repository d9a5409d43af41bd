using System.Text.Json.Nodes;

using Settlings.Shared.Game;
using Settlings.Shared.Grid;

using JsonOption = System.Text.Json.JsonCommentHandling;
using JsonOptions = System.Text.Json.JsonDocumentOptions;

namespace Settlings.Client.Core.Editor;

/// <summary>
/// Edits one building's work point: the cell a settler stands on to work here,
/// the way it faces, and the action it performs there.
/// </summary>
/// <remarks>
/// <para>
/// The work point is ANCHOR-relative, like the shape.
/// </para>
/// </remarks>
public sealed class WorkPointEditor
{
	public WorkPointEditor(BuildingType type, Faction faction)
	{
		Type = type;
		Faction = faction;

		var existing = BuildingData.Work(type, faction);

		if (existing is not null)
		{
			At = existing.Offset;
			FacesLeft = existing.FacesLeft;
			Action = existing.Action;
		}
	}

	public BuildingType Type { get; }
	public Faction Faction { get; }

	/// <remarks>
	/// False for a building without a production recipe of this work style: only
	/// those have a settler working on the spot.
	/// </remarks>
	public bool Applies => ProductionRules.For(Type) is { Style: WorkStyle.Workshop };

	/// <remarks>Null = no work point yet.</remarks>
	public HexCoord? At { get; private set; }

	/// <remarks>Which way the worker faces.</remarks>
	public bool FacesLeft { get; private set; }

	/// <remarks>The worker's action, while working.</remarks>
	public string Action { get; set; } = "work";

	/// <remarks>True while unsaved.</remarks>
	public bool Dirty { get; private set; }

	/// <param name="offset">Anchor-relative.</param>
	public void Set(HexCoord offset)
	{
		At = offset;
		// The worker faces left when the spot lies right of the anchor column, counting each row
		// as half a column; exactly on the column faces right.
		FacesLeft = offset.X - offset.Y / 2d > 0;
		Dirty = true;
	}

	public void ToggleFacing()
	{
		FacesLeft = !FacesLeft;
		Dirty = true;
	}

	/// <remarks>Drop the work point.</remarks>
	public void Clear()
	{
		// Facing and action are kept, so a spot set again later starts from them only until Set
		// recomputes the facing.
		At = null;
		Dirty = true;
	}

	/// <summary>
	/// A problem that would stop the game from loading this work point, or null -
	/// the one check (beyond the shape's own) that work points carry.
	/// </summary>
	public string? Problem(IReadOnlyCollection<HexCoord> footprint)
	{
		if (At is not { } offset)
		{
			return null;
		}

		if (!Applies)
		{
			return $"A {Type} has no work point: only workshops do.";
		}

		if (!footprint.Contains(offset))
		{
			return "The work point must be on the building's ground.";
		}

		// Default is (0, 0), the door in anchor-relative terms.
		if (offset == default)
		{
			return "The work point can't be the door.";
		}

		// A spot with all six neighbors on the building's ground is inside the body and refused.
		if (HexDirections.All.ToArray().All(d => footprint.Contains(offset.Neighbor(d))))
		{
			return "The work point must be on the outer ring, outside the solid body.";
		}

		return null;
	}

	/// <remarks>The work point, in the layout the file stores.</remarks>
	public JsonObject Work()
	{
		return new JsonObject
		{
			["at"] = new JsonArray(At!.Value.X, At.Value.Y),
			["facing"] = FacesLeft ? "left" : "right",
			["action"] = Action,
		};
	}

	/// <summary>
	/// Write into the definition file - the work block only, nothing else.
	/// </summary>
	public string WriteInto(string file, bool forPeople)
	{
		Dirty = false;
		return BuildingFile.Put(file, Faction, forPeople, "work", Work());
	}
}
