namespace Godot;

public partial struct Color
{
	public Color(Color c, float a = 1f) { }
	public Color(string code, float alpha) { }
	public Color(float r, float g, float b, float a = 1f) { }
	public float A;
	public float B;
	public Color Darkened(float amount) => throw new System.NotImplementedException();
	public static Color FromHsv(float hue, float saturation, float value, float alpha = 1f) => throw new System.NotImplementedException();
	public float G;
	public Color Lerp(Color to, float weight) => throw new System.NotImplementedException();
	public Color Lightened(float amount) => throw new System.NotImplementedException();
	public float R;
}
