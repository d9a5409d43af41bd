namespace Settlings.Shared.Game;

/// <summary>
/// Per-people static data the UI needs to draw the build buttons and the
/// orders panel: which buildings are unique to this people versus shared
/// with other peoples, the spell list, the mana good, and the special
/// unit/good config.
/// </summary>
public sealed record PeopleInfo(
	string Name,
	BuildingType[] Buildings,
	BuildingType[] Also,
	Spell[] Spells,
	Good ManaGood,
	SettlerKind SpecialUnit,
	Good SpecialGood,
	bool SpecialTakesBow,
	int TimberToStone,
	int StoneToHides,
	System.Collections.Generic.IReadOnlyDictionary<BuildingType, (int people, int ticksPerUnit)> WorkTime,
	System.Collections.Generic.IReadOnlySet<Good> CannotMake,
	System.Collections.Generic.IReadOnlyList<(Good good, int count)> StartingStock);
