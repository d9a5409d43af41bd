using Settlings.Shared.Game;

namespace Settlings.Sim;

/// <summary>The server's answer to one PlayerCommand, echoing back which player and which
/// sequence number it answers.</summary>
public readonly record struct CommandResult(int Player, uint Sequence, CommandOutcome Outcome);
