namespace Godot;

public partial class AudioStreamWav : AudioStream
{
	public AudioStreamWav.LoopModeEnum LoopMode { get; set; }
	public int MixRate { get; set; }
	public byte[] Data { get; set; }
	public AudioStreamWav.FormatEnum Format { get; set; }
	public int LoopBegin { get; set; }
	public int LoopEnd { get; set; }
	public bool Stereo { get; set; }
	public AudioStreamWav() { }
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
