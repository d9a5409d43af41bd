namespace Godot;

public partial class AudioStreamPlayer : Node
{
	public bool Playing { get; set; }
	public float PitchScale { get; set; }
	public AudioStream Stream { get; set; }
	public float VolumeDb { get; set; }
	public AudioStreamPlayer() { }
	public void Play(float fromPosition = 0f) => throw new System.NotImplementedException();
	public void Stop() => throw new System.NotImplementedException();
}
