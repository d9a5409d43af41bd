namespace Godot;

public static partial class Mathf
{
	public const float Pi = 3.1415927f;
	public const float Tau = 6.2831855f;
	public static float Abs(float s) => throw new System.NotImplementedException();
	public static float Atan2(float y, float x) => throw new System.NotImplementedException();
	public static float Clamp(float value, float min, float max) => throw new System.NotImplementedException();
	public static float Cos(float s) => throw new System.NotImplementedException();
	public static float DegToRad(float deg) => throw new System.NotImplementedException();
	public static float Floor(float s) => throw new System.NotImplementedException();
	public static float Lerp(float from, float to, float weight) => throw new System.NotImplementedException();
	public static float LinearToDb(float linear) => throw new System.NotImplementedException();
	public static float Max(float a, float b) => throw new System.NotImplementedException();
	public static int Min(int a, int b) => throw new System.NotImplementedException();
	public static float Min(float a, float b) => throw new System.NotImplementedException();
	public static float MoveToward(float from, float to, float delta) => throw new System.NotImplementedException();
	public static float Round(float s) => throw new System.NotImplementedException();
	public static int RoundToInt(float s) => throw new System.NotImplementedException();
	public static float Sin(float s) => throw new System.NotImplementedException();
	public static float Sqrt(float s) => throw new System.NotImplementedException();
	public static float Wrap(float value, float min, float max) => throw new System.NotImplementedException();
}
