namespace Godot;

public partial class ViewportTexture : Texture2D
{
}
