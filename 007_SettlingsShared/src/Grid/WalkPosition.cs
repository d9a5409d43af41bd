namespace Settlings.Shared.Grid;

// Where a walker is: which tile it's leaving, where it's headed, and how far along.
// The step covers [StepStartTick, StepEndTick).
public readonly record struct WalkPosition(HexCoord Tile, HexCoord Next, int StepStartTick, int StepEndTick)
{
    public bool Arrived => Tile == Next;

    /// <summary>
    /// Divides as floats, so a zero-length step would give NaN; Math.Clamp returns NaN unchanged.
    /// </summary>
    public float Progress(float tick) => Arrived ? 1f : Math.Clamp((tick - StepStartTick) / (StepEndTick - StepStartTick), 0f, 1f);
}
