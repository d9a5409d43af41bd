namespace Settlings.Shared.Game;

// What a herd gives back — a living one, pulled only by a settlement's dairy job, never stranded.
// Feed is what the keeper is paid for the milk; a way to earn, not a cost, so it lives here.
// Gives/Feed/WorkTicks drive that job; Grazes is the cost (tiles the herd grazes after each pull), past which they won't give and should be moved.
public sealed record BeastMilk( Good Good, IReadOnlyList<( Good Good, int Qty )> Feed, int WorkTicks, int Grazes );
