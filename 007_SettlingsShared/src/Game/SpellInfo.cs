namespace Settlings.Shared.Game;

/// <summary>
/// Per-spell data needed by the UI's spells widget: only the static
/// parameters a widget needs to display.
/// </summary>
public sealed record SpellInfo(string Name, int Cost, int Radius, int DurationTicks);
