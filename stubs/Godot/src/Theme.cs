// Engine stand-in: Godot's Theme (keeps the colours, constants, font sizes, styleboxes and type variations set on it).
namespace Godot;

public partial class Theme : Resource
{
	/// <summary>The values set so far, by item name and theme type.</summary>
	internal readonly Dictionary<(string Name, string Type), Color> ColorValues = [];
	internal readonly Dictionary<(string Name, string Type), int> ConstantValues = [];
	internal readonly Dictionary<(string Name, string Type), int> FontSizeValues = [];
	internal readonly Dictionary<(string Name, string Type), StyleBox> StyleboxValues = [];
	/// <summary>Each type variation's base type.</summary>
	internal readonly Dictionary<string, string> TypeVariations = [];

	public Theme() { }
	public void SetColor(StringName name, StringName themeType, Color color) => ColorValues[(name.ToString(), themeType.ToString())] = color;
	public void SetConstant(StringName name, StringName themeType, int constant) => ConstantValues[(name.ToString(), themeType.ToString())] = constant;
	public void SetFontSize(StringName name, StringName themeType, int fontSize) => FontSizeValues[(name.ToString(), themeType.ToString())] = fontSize;
	public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => StyleboxValues[(name.ToString(), themeType.ToString())] = texture;
	public void SetTypeVariation(StringName themeType, StringName baseType) => TypeVariations[themeType.ToString()] = baseType.ToString();

	/// A colour set for the type, else for the type it varies.
	internal Color? FindColor(string name, string type)
	{
		for (int depth = 0; type is not null && depth < 8; depth++)
		{
			if (ColorValues.TryGetValue((name, type), out Color color)) return color;
			type = TypeVariations.GetValueOrDefault(type);
		}
		return null;
	}
}
