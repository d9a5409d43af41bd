using Godot;
using Settlings.Shared.Grid;

namespace Settlings.Client;

public partial class WorldView3D : Node3D, IGameView
{
    private readonly partial record struct Felling(HexCoord Tile, int Start, int End);
}
