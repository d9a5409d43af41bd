using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Settlings.Client.Core;
using Settlings.Shared.Grid;
using Settlings.Sim;

namespace Settlings.Client;

/// <summary>Every cue the game has, resolved at the nail.</summary>
public partial class Sounds : Node
{
	public static Sounds? Shared { get; private set; }

	/// <summary>Master gain.</summary>
	public float Volume { get; set; }
	public int Played { get; private set; }

	// The voices: a short pool of players; a cue takes a free one or steals
	// the oldest, so a cue can overlap itself by a little.
	const int Voices = 16;
	readonly Dictionary<string, (AudioStream Stream, float Gain)> _sounds = [];
	readonly AudioStreamPlayer[] _voices = new AudioStreamPlayer[Voices];
	readonly ulong[] _started = new ulong[Voices];
	readonly bool _log;

	// The ground of the world: wind and birds, loudness set by the weather.
	AudioStreamPlayer? _wind, _birds;
	(float Wind, float Birds) _air, _airWanted;

	// The interval already heard, so each tick's events play once.
	ClientWorld? _world;
	int _tick;
	readonly List<SoundCue> _cues = [];
	readonly Random _random = new();
	double _unheard = 1;

	public Sounds(float volume, bool log) { Volume = volume; _log = log; Name = "Sounds"; }

	public override void _Ready()
	{
		Shared = this;
		Load();
		for (var i = 0; i < Voices; i++) AddChild(_voices[i] = new AudioStreamPlayer());
		_wind = Loop("wind");
		_birds = Loop("birds");
		// Every button in the game, without asking a single one of them.
		GetTree().NodeAdded += node => { if (node is BaseButton button) button.Pressed += () => Play("click", 1, 0.07f); };
		if (_log) GD.Print($"Sounds: {_sounds.Count} loaded, missing: {string.Join(", ", SoundScape.Names.Where(n => !_sounds.ContainsKey(n)))}");
	}

	public override void _ExitTree() { if (Shared == this) Shared = null; }

	AudioStreamPlayer? Loop(string name)
	{
		if (!_sounds.TryGetValue(name, out var sound)) return null;
		var player = new AudioStreamPlayer { Stream = sound.Stream, VolumeDb = -80 };
		AddChild(player);
		return player;
	}

	void Load()
	{
		if (!FileAccess.FileExists("res://art/sounds/sounds.json")) return;
		using var manifest = System.Text.Json.JsonDocument.Parse(FileAccess.GetFileAsString("res://art/sounds/sounds.json"));
		foreach (var entry in manifest.RootElement.GetProperty("sounds").EnumerateObject())
		{
			var path = "res://art/sounds/" + entry.Value.GetProperty("file").GetString();
			var loop = entry.Value.GetProperty("loop").GetBoolean();
			var stream = FileAccess.FileExists(path) ? Wav(FileAccess.GetFileAsBytes(path), loop)
				: ResourceLoader.Exists(path) ? ResourceLoader.Load<AudioStream>(path) : null;
			if (stream is AudioStreamWav wav && wav.LoopMode == AudioStreamWav.LoopModeEnum.Disabled && loop)
			{
				wav.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
				wav.LoopBegin = 0;
				// Loops a stream that arrived without one, from start to end, measured in frames.
				wav.LoopEnd = (int)(wav.GetLength() * wav.MixRate);
			}
			if (stream is not null) _sounds[entry.Name] = (stream, entry.Value.GetProperty("gain").GetSingle());
		}
	}

	/// <summary>A 16-bit PCM WAV, read straight from its chunks.</summary>
	static AudioStreamWav? Wav(byte[] file, bool loop)
	{
		if (file.Length < 44 || file[0] != 'R' || file[8] != 'W') return null;
		var channels = 1;
		var rate = 32_000;
		var bits = 16;
		int offset = 12;
		while (offset + 8 <= file.Length)
		{
			var tag = System.Text.Encoding.ASCII.GetString(file, offset, 4);
			var size = BitConverter.ToInt32(file, offset + 4);
			// Defaults stand until a "fmt " chunk is read, so its values apply only to a "data"
			// chunk that follows it.
			if (tag == "fmt ") { channels = BitConverter.ToInt16(file, offset + 10); rate = BitConverter.ToInt32(file, offset + 12); bits = BitConverter.ToInt16(file, offset + 22); }
			else if (tag == "data" && bits == 16)
			{
				// A data chunk that claims more than the file holds is cut to the bytes actually
				// present.
				size = Math.Min(size, file.Length - offset - 8);
				var wav = new AudioStreamWav { Data = file.AsSpan(offset + 8, size).ToArray(), Format = AudioStreamWav.FormatEnum.Format16Bits, MixRate = rate, Stereo = channels == 2 };
				// LoopEnd counts frames, not bytes: 88200 bytes of 16-bit stereo is 88200 / 4 =
				// 22050 frames.
				if (loop) { wav.LoopMode = AudioStreamWav.LoopModeEnum.Forward; wav.LoopBegin = 0; wav.LoopEnd = size / (2 * channels); }
				return wav;
			}
			// Chunks of odd size carry one pad byte, so the next chunk starts on an even offset.
			offset += 8 + size + (size & 1);
		}
		return null;
	}

	/// <summary>One cue, now. Real time, not simulated time: the clicks and the
	/// taps never wait for a tick.</summary>
	public void Play(string name, float gain, float pitchSpread = 0.07f)
	{
		if (!_sounds.TryGetValue(name, out var sound) || Volume <= 0 || gain <= 0) return;
		var voice = 0;
		for (var i = 0; i < Voices; i++)
		{
			if (!_voices[i].Playing) { voice = i; break; }
			// A free voice ends the search; otherwise the voice with the earliest start time is
			// taken.
			if (_started[i] < _started[voice]) voice = i;  // else steal the oldest
		}
		var player = _voices[voice];
		player.Stream = sound.Stream;
		// The clamp keeps the gain above zero for LinearToDb and at or below 0 dB (about -80 dB to
		// 0 dB).
		player.VolumeDb = Mathf.LinearToDb(Mathf.Clamp(gain * sound.Gain * Volume, 0.0001f, 1));
		// Pitch falls within 1 ± pitchSpread; 0.07 gives 0.93 to 1.07.
		player.PitchScale = 1 + ((float)_random.NextDouble() * 2 - 1) * pitchSpread;
		player.Play();
		_started[voice] = Godot.Time.GetTicksMsec();
		Played++;
		if (_log) GD.Print($"Sound: {name} {gain:F2}");
	}

	/// <summary>Called by the game view, whenever it's shown: the interval
	/// since the last call is collected into real events.</summary>
	public void Listen(ClientWorld world, float renderTick, HexCoord ear, int reach, float zoom)
	{
		// Resets the time since a view last listened, which _Process uses to fade the air.
		_unheard = 0;
		var tick = (int)MathF.Floor(renderTick);
		// On a new world or a rewind the interval restarts at this tick, and the return below then
		// plays nothing for this call.
		if (!ReferenceEquals(world, _world) || tick < _tick) (_world, _tick) = (world, tick);
		// Everything gets quieter zoomed out: a rope twisting in a far corner is for the corner.
		_zoomGain = Mathf.Clamp(Mathf.Sqrt(zoom / 0.8f), 0.3f, 1);
		if (tick <= _tick) return;
		SoundScape.Collect(world, _tick, tick, ear, reach, WorldView3D.FigureSeconds, _cues);
		// Bees are checked over at most the last 28 ticks; a jump from tick 100 to 200 checks 172
		// through 200.
		for (var t = Math.Max(_tick + 1, tick - 28); t <= tick; t++)
		{
			var gain = SoundScape.Bee(world, t, ear, zoom);
			if (gain > 0) Play("bee", gain, 0.12f);
		}
		_tick = tick;
		// The zoom applies to collected cues here; bees take zoom through SoundScape.Bee instead.
		foreach (var cue in _cues) Play(cue.Name, cue.Gain * _zoomGain);
		if (world.Map.Contains(ear)) _airWanted = SoundScape.Air(world, ear);
	}

	float _zoomGain = 1;

	public override void _Process(double delta)
	{
		_unheard += delta;
		// The ground fades away rather than cutting dead once no view listens.
		if (_unheard > 0.5) _airWanted = default;
		const float Fade = 1.5f;
		// Levels move at most 1 per 1.5 seconds, so a full fade from 0 to 1 takes 1.5 s.
		var move = (float)delta / Fade;
		_air = (Mathf.MoveToward(_air.Wind, _airWanted.Wind, move), Mathf.MoveToward(_air.Birds, _airWanted.Birds, move));
		Air(_wind, "wind", _air.Wind);
		Air(_birds, "birds", _air.Birds);
	}

	void Air(AudioStreamPlayer? player, string name, float level)
	{
		if (player is null) return;
		// The player exists only when the name loaded, so the lookup finds it; zoomed out, the air
		// falls to no less than 0.6 of its level.
		var volume = level * _sounds[name].Gain * Volume * Mathf.Lerp(0.6f, 1, _zoomGain);
		// Below 0.001 (-60 dB) the loop stops rather than playing inaudibly.
		if (volume <= 0.001f) { if (player.Playing) player.Stop(); return; }
		player.VolumeDb = Mathf.LinearToDb(volume);
		if (!player.Playing) { player.Play(); if (_log) GD.Print($"Sound: {name} starts"); }
	}
}
