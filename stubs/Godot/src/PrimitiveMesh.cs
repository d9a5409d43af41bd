namespace Godot;

public partial class PrimitiveMesh : Mesh
{
}
