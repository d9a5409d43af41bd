// Engine stand-in: Godot's AudioStreamWav (keeps raw PCM samples and their settings; gives its length).
namespace Godot;

public partial class AudioStreamWav : AudioStream
{
	public AudioStreamWav.LoopModeEnum LoopMode { get; set; }
	public int MixRate { get; set; } = 44100;
	public byte[] Data { get; set; }
	public AudioStreamWav.FormatEnum Format { get; set; }
	public int LoopBegin { get; set; }
	public int LoopEnd { get; set; }
	public bool Stereo { get; set; }
	public AudioStreamWav() { }

	// Bytes over bytes per sample and channels give frames; frames over the rate give seconds.
	// Format 0 is Godot's 8-bit PCM.
	public override double _GetLength()
		=> (double)(Data?.Length ?? 0) / ((Format == FormatEnum.Format16Bits ? 2 : 1) * (Stereo ? 2 : 1)) / MixRate;

	public enum FormatEnum
	{
		Format16Bits = 1,
	}
	public enum LoopModeEnum
	{
		Disabled = 0,
		Forward = 1,
	}
}
