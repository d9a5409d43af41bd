// Engine stand-in: Godot's Color value type (R, G, B, A as floats 0..1), computed for real (the client's math).
namespace Godot;

public partial struct Color
{
	public Color(Color c, float a = 1f) { R = c.R; G = c.G; B = c.B; A = a; }
	// An HTML code, "#" optional: rgb, rgba, rrggbb or rrggbbaa; the alpha given wins over any in the code.
	public Color(string code, float alpha)
	{
		string hex = code.StartsWith('#') ? code[1..] : code;
		int width = hex.Length is 3 or 4 ? 1 : hex.Length is 6 or 8 ? 2 : throw new System.ArgumentOutOfRangeException(nameof(code), code, "Invalid color code.");
		float Channel(int i) => System.Convert.ToInt32(hex.Substring(i * width, width), 16) / (width == 1 ? 15f : 255f);
		R = Channel(0);
		G = Channel(1);
		B = Channel(2);
		A = alpha;
	}
	public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
	public float A;
	public float B;
	// Each colour channel moved toward black by the amount; alpha kept.
	public Color Darkened(float amount) => new(R * (1f - amount), G * (1f - amount), B * (1f - amount), A);
	// Hue, saturation and value each 0..1; a hue past 1 wraps round the colour wheel.
	public static Color FromHsv(float hue, float saturation, float value, float alpha = 1f)
	{
		if (saturation == 0f) return new Color(value, value, value, alpha);
		float h = hue * 6f % 6f, f = h - (int)h;
		float p = value * (1f - saturation), q = value * (1f - saturation * f), t = value * (1f - saturation * (1f - f));
		return (int)h switch
		{
			0 => new Color(value, t, p, alpha),
			1 => new Color(q, value, p, alpha),
			2 => new Color(p, value, t, alpha),
			3 => new Color(p, q, value, alpha),
			4 => new Color(t, p, value, alpha),
			_ => new Color(value, p, q, alpha),
		};
	}
	public float G;
	public Color Lerp(Color to, float weight) =>
		new(Mathf.Lerp(R, to.R, weight), Mathf.Lerp(G, to.G, weight), Mathf.Lerp(B, to.B, weight), Mathf.Lerp(A, to.A, weight));
	// Each colour channel moved toward white by the amount; alpha kept.
	public Color Lightened(float amount) => new(R + (1f - R) * amount, G + (1f - G) * amount, B + (1f - B) * amount, A);
	public float R;
	public override string ToString() => System.FormattableString.Invariant($"({R}, {G}, {B}, {A})");
}
