// Engine stand-in: Godot's StyleBox (keeps its content margins; draws nothing).
namespace Godot;

public partial class StyleBox : Resource
{
	/// <summary>Left, top, right, bottom; -1, Godot's default, leaves the margin to the stylebox.</summary>
	internal readonly float[] ContentMargins = [-1f, -1f, -1f, -1f];
	public void SetContentMarginAll(float offset) => System.Array.Fill(ContentMargins, offset);
}
