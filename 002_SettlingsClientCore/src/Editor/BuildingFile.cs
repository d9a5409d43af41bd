using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using Settlings.Shared.Game;

using JsonOption = System.Text.Json.JsonCommentHandling;
using JsonOptions = System.Text.Json.JsonDocumentOptions;

namespace Settlings.Client.Core.Editor;

/// <summary>
/// Writes a building's definition back into its file, leaving everything else alone.
/// </summary>
public static class BuildingFile
{
	/// <summary>
	/// Put a building's one definition into a file, somewhere in it.
	/// </summary>
	/// <param name="file">The file's contents today.</param>
	/// <param name="forPeople">Under the faction's entry in "peoples", rather than at the top level.</param>
	/// <returns>The file's new contents.</returns>
	public static string Put(string file, Faction faction, bool forPeople, string key, JsonNode value)
	{
		// Comments in the file are skipped, and so are lost on the way back out; a file whose top
		// is not an object throws.
		var root = JsonNode.Parse(file, null, new JsonOptions { CommentHandling = JsonOption.Skip }).AsObject();

		if (forPeople)
		{
			// A missing or non-object entry is replaced by an empty object, discarding whatever
			// non-object value stood there.
			if (root["peoples"] is not JsonObject people)
			{
				people = [];
				root["peoples"] = people;
			}

			if (people[faction.ToString()] is not JsonObject peopleOfFaction)
			{
				peopleOfFaction = [];
				people[faction.ToString()] = peopleOfFaction;
			}

			peopleOfFaction[key] = value;
		}
		else
		{
			root[key] = value;
		}

		return Format(root);
	}

	/// <summary>
	/// The whole-document form: indented by two spaces, with each pair of numbers
	/// kept on one line.
	/// </summary>
	private static string Format(JsonNode root)
	{
		var json = root.ToJsonString(new JsonSerializerOptions
		{
			WriteIndented = true,
			IndentSize = 2,
			Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
		});

		// Any array of exactly two plain numbers is pulled onto one line: "[\n  3,\n  -1\n]"
		// becomes "[3, -1]". The text ends with one newline.
		return Regex.Replace(json, @"\[\s*(-?[\d.]+),\s*(-?[\d.]+)\s*\]", "[$1, $2]") + '\n';
	}
}
