// Engine stand-in: Godot's ViewportTexture (no renderer: a blank image the size of the window).
namespace Godot;

public partial class ViewportTexture : Texture2D
{
	private readonly Viewport _viewport;

	internal ViewportTexture(Viewport viewport) => _viewport = viewport;

	public override Image GetImage() => Image.CreateEmpty((int)_viewport.Extent.X, (int)_viewport.Extent.Y, false, Image.Format.Rgba8);

	public override Vector2 GetSize() => _viewport.Extent;
}
