using Settlings.Shared.Game;

namespace Settlings.Protocol;

/// <summary>A change of relation between A and B, at a tick.</summary>
public readonly record struct DiplomacyNotice(int A, int B, Relation To, int Tick);

/// <summary>A proposed relation from one player to another.</summary>
public readonly record struct DiplomacyProposal(int From, int To,
    Relation Relation);
