namespace Godot;

public static partial class RenderingServer
{
	public static RenderingServerInstance Singleton { get; set; }
	public static void DirectionalShadowAtlasSetSize(int size, bool is16Bits) => throw new System.NotImplementedException();
	public static void MultimeshSetBuffer(Rid multimesh, ReadOnlySpan<float> buffer) => throw new System.NotImplementedException();
	public partial class SignalName
	{
		public static StringName FramePostDraw;
	}
}
