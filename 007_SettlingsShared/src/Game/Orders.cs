namespace Settlings.Shared.Game;

/// <summary>
/// Names why a workplace stalls and how it works; None and Workshop are the zero defaults.
/// </summary>
public enum WorkProblem : byte { None, MissingInputs, OutputFull, NothingInReach, NoFood, NoOrders, NoPartnerPost }

public enum WorkStyle : byte { Workshop, Gather, Plant, Farm, Draw, Mine, Hunt }
