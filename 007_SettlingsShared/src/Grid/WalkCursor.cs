namespace Settlings.Shared.Grid;

// A walker's place during a tick: the step it's on, the tile it's leaving, and
// the tick it set out from it. The next position resumes from here; a tick
// before Tick means a rewind, and the walk restarts.
public record struct WalkCursor(int Step, HexCoord Tile, int Tick)
{
    /// <summary>
    /// Step 0 and the start tile mean no step of the path has been taken yet.
    /// </summary>
    public static WalkCursor At(HexCoord start, int startTick) => new(0, start, startTick);
}
