// Engine stand-in: Godot's Texture2D (a 2D texture: hands out a copy of the image it keeps).
namespace Godot;

public partial class Texture2D : Texture
{
	/// <summary>The picture this texture shows; null for one that has none.</summary>
	internal Image Kept;

	public virtual Image GetImage() => Kept?.Copy();
	public virtual Vector2 GetSize() => Kept is null ? default : new Vector2 { X = Kept.GetWidth(), Y = Kept.GetHeight() };
}
