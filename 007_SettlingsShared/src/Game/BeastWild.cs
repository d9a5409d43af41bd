namespace Settlings.Shared.Game;

// How a class is created and how it stands — the headcount, the friendliness, how stubborn it is.
// MinHerd..MaxHerd is the headcount of a herd; Range is the pause radius W (sim ticks) — it stops within W of a person and is still by W+2, so ~2W apart; WanderSteps is its cap to the N-step wander.
// GrazeMin/MaxSeconds is how long a beast grazes; RegrowSeconds is how long a grazed tile takes back over.
// QuietRadius is starting idle; Hp is its health — zero is killed.
// Spawn is where they occur.
public sealed record BeastWild(
    SettlerKind Kind,
    int MinHerd,
    int MaxHerd,
    int Range,
    int WanderSteps,
    int GrazeMinSeconds,
    int GrazeMaxSeconds,
    int RegrowSeconds,
    int QuietRadius,
    int Hp,
    BeastSpawn Spawn )
{
    /// <summary>
    /// Spacing is twice Range plus a 4-tile margin; with Range 3 that is 10. A negative Range gives
    /// a value below 4, since nothing here bounds Range.
    /// </summary>
    public int Spacing => 2 * Range + 4;
}
