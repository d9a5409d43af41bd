// Engine stand-in: Godot's Mathf helpers in single precision, computed for real (the client's math).
namespace Godot;

public static partial class Mathf
{
	public const float Pi = 3.1415927f;
	public const float Tau = 6.2831855f;
	public static float Abs(float s) => System.MathF.Abs(s);
	public static float Atan2(float y, float x) => System.MathF.Atan2(y, x);
	public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
	public static float Cos(float s) => System.MathF.Cos(s);
	public static float DegToRad(float deg) => deg * (Pi / 180f);
	public static float Floor(float s) => System.MathF.Floor(s);
	public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
	public static float LinearToDb(float linear) => 20f * System.MathF.Log10(linear);
	public static float Max(float a, float b) => a > b ? a : b;
	public static int Min(int a, int b) => a < b ? a : b;
	public static float Min(float a, float b) => a < b ? a : b;
	// One step of at most delta from `from` toward `to`, never past it.
	public static float MoveToward(float from, float to, float delta) =>
		System.MathF.Abs(to - from) <= delta ? to : from + System.MathF.Sign(to - from) * delta;
	public static float Round(float s) => System.MathF.Round(s);
	public static int RoundToInt(float s) => (int)System.MathF.Round(s);
	public static float Sin(float s) => System.MathF.Sin(s);
	public static float Sqrt(float s) => System.MathF.Sqrt(s);
	// The value brought into [min, max) by whole turns of the range; an empty range gives min.
	public static float Wrap(float value, float min, float max)
	{
		float range = max - min;
		return System.MathF.Abs(range) < 1e-6f ? min : value - range * System.MathF.Floor((value - min) / range);
	}
}
