// Engine stand-in: Godot's Environment (keeps the scene's background and light settings; renders nothing).
namespace Godot;

public partial class Environment : Resource
{
	public Color AmbientLightColor { get; set; }
	public float AmbientLightEnergy { get; set; }
	public Environment.AmbientSource AmbientLightSource { get; set; }
	public Color BackgroundColor { get; set; }
	public Environment.BGMode BackgroundMode { get; set; }
	public Environment.ToneMapper TonemapMode { get; set; }
	public Environment() { }
	public enum AmbientSource
	{
		Color = 2,
	}
	public enum BGMode
	{
		Color = 1,
	}
	public enum ToneMapper
	{
		Linear = 0,
	}
}
