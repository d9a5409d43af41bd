// Engine stand-in: Godot's RenderingServer (no renderer: settings are taken and dropped; FramePostDraw is emitted after each frame's drawing).
namespace Godot;

public static partial class RenderingServer
{
	public static RenderingServerInstance Singleton { get; } = new();

	public static void DirectionalShadowAtlasSetSize(int size, bool is16Bits) { }

	public static void MultimeshSetBuffer(Rid multimesh, ReadOnlySpan<float> buffer) {
		if (Resource.FromRid(multimesh) is MultiMesh target) target.Buffer = buffer.ToArray();
	}

	public partial class SignalName
	{
		public static readonly StringName FramePostDraw = "frame_post_draw";
	}
}
