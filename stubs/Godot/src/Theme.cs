namespace Godot;

public partial class Theme : Resource
{
	public Theme() { }
	public void SetColor(StringName name, StringName themeType, Color color) => throw new System.NotImplementedException();
	public void SetConstant(StringName name, StringName themeType, int constant) => throw new System.NotImplementedException();
	public void SetFontSize(StringName name, StringName themeType, int fontSize) => throw new System.NotImplementedException();
	public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => throw new System.NotImplementedException();
	public void SetTypeVariation(StringName themeType, StringName baseType) => throw new System.NotImplementedException();
}
