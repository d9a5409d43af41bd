// Engine stand-in: Godot's AudioStreamPlayer (plays silently: playing from Play until Stop, or until a non-looping stream has run its length).
namespace Godot;

public partial class AudioStreamPlayer : Node
{
	private AudioStream _stream;
	private bool _started;
	private ulong _startedAt;
	private double _seconds;

	// A looping stream plays until stopped; any other until its length, at this pitch, has passed.
	public bool Playing
	{
		get => _started && (_stream is AudioStreamWav { LoopMode: not AudioStreamWav.LoopModeEnum.Disabled }
			|| Time.GetTicksMsec() - _startedAt < _seconds * 1000);
		set { if (value) Play(); else Stop(); }
	}
	public float PitchScale { get; set; } = 1f;
	// As in Godot, a new stream stops the one playing.
	public AudioStream Stream { get => _stream; set { Stop(); _stream = value; } }
	public float VolumeDb { get; set; }
	public AudioStreamPlayer() { }

	public void Play(float fromPosition = 0f)
	{
		if (_stream is null) return;
		_started = true;
		_startedAt = Time.GetTicksMsec();
		_seconds = Math.Max(0, _stream.GetLength() - fromPosition) / (PitchScale > 0 ? PitchScale : 1);
	}

	public void Stop() => _started = false;
}
