// Engine stand-in: Godot's ConfigFile (sections of keys and values, read and written in Godot's INI-like text).
namespace Godot;

using System.Globalization;
using System.Text;

public partial class ConfigFile : RefCounted
{
	private readonly OrderedDictionary<string, OrderedDictionary<string, Variant>> _sections = [];

	public ConfigFile() { }

	public Variant GetValue(string section, string key, Variant @default = default)
	{
		if (_sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value)) return value;
		if (@default.VariantType == Variant.Type.Nil)
			GD.EngineError($"Couldn't find the given section \"{section}\" and key \"{key}\", and no default was given.");
		return @default;
	}

	// Values read are added to those already held, as Godot adds them.
	public Error Load(string path)
	{
		string text;
		try { text = File.ReadAllText(ProjectSettings.GlobalizePath(path), Encoding.UTF8); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return FileAccess.OpenError(e); }
		int line = 1;
		string section = "";
		for (int at = 0; at < text.Length;)
		{
			char c = text[at];
			if (c == '\n') { line++; at++; }
			else if (char.IsWhiteSpace(c)) at++;
			else if (c is ';' or '#') { while (at < text.Length && text[at] != '\n') at++; }
			else if (c == '[')
			{
				int end = text.IndexOf(']', at);
				if (end < 0 || text[at..end].Contains('\n')) return ParseError(path, line, "Unterminated section name");
				section = text[(at + 1)..end];
				at = end + 1;
			}
			else
			{
				int equals = text.IndexOf('=', at);
				int newline = text.IndexOf('\n', at);
				if (equals < 0 || newline >= 0 && newline < equals) return ParseError(path, line, "Expected '='");
				// As Godot: a key ends at its first space.
				string key = text[at..equals].Trim().Split(' ')[0];
				at = equals + 1;
				while (at < text.Length && text[at] is ' ' or '\t') at++;
				if (!ReadValue(text, ref at, ref line, out var value, out var problem)) return ParseError(path, line, problem);
				SetValue(section, key, value);
			}
		}
		return Error.Ok;
	}

	public Error Save(string path)
	{
		var text = new StringBuilder();
		foreach (var (section, keys) in _sections)
		{
			if (text.Length > 0) text.Append('\n');
			if (section.Length > 0) text.Append('[').Append(section.Replace("]", "\\]")).Append("]\n\n");
			// Write throws NotSupportedException for any value that is not a bool, int, float or
			// string, so Save stops there. Godot writes every Variant, such as vectors, colours,
			// arrays and dictionaries.
			foreach (var (key, value) in keys) text.Append(key).Append('=').Append(Write(value)).Append('\n');
		}
		try
		{
			File.WriteAllText(FileAccess.WritePath(path), text.ToString());
			return Error.Ok;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return FileAccess.OpenError(e); }
	}

	// A nil value erases the key, and a section left empty goes with it.
	public void SetValue(string section, string key, Variant value)
	{
		if (value.VariantType == Variant.Type.Nil)
		{
			if (!_sections.TryGetValue(section, out var keys)) return;
			keys.Remove(key);
			if (keys.Count == 0) _sections.Remove(section);
			return;
		}
		if (!_sections.TryGetValue(section, out var values)) _sections[section] = values = [];
		values[key] = value;
	}

	private static Error ParseError(string path, int line, string problem)
	{
		GD.EngineError($"ConfigFile parse error at {path}:{line}: {problem}.");
		return Error.ParseError;
	}

	// Values are written as Godot writes bools, ints, floats and strings.
	private static string Write(Variant value) => value.Obj switch
	{
		bool b => b ? "true" : "false",
		long l => l.ToString(CultureInfo.InvariantCulture),
		double d => WriteFloat(d),
		string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
		_ => throw new NotSupportedException($"The engine stand-in's ConfigFile writes no {value.VariantType} value."),
	};

	// A float always shows it is one: 1 is written "1.0"; infinities and NaN by Godot's names.
	private static string WriteFloat(double d)
	{
		if (double.IsNaN(d)) return "nan";
		if (double.IsInfinity(d)) return d > 0 ? "inf" : "inf_neg";
		string s = d.ToString("R", CultureInfo.InvariantCulture).Replace("E", "e");
		return s.Contains('.') || s.Contains('e') ? s : s + ".0";
	}

	// One value: a string in quotes (which may run over lines), or a bare word up to the end of the line.
	private static bool ReadValue(string text, ref int at, ref int line, out Variant value, out string problem)
	{
		value = default;
		problem = null;
		if (at < text.Length && text[at] == '"')
		{
			var s = new StringBuilder();
			for (at++; at < text.Length && text[at] != '"'; at++)
			{
				char c = text[at];
				if (c == '\n') line++;
				if (c != '\\') { s.Append(c); continue; }
				if (++at >= text.Length) break;
				switch (text[at])
				{
					case 'n': s.Append('\n'); break;
					case 't': s.Append('\t'); break;
					case 'r': s.Append('\r'); break;
					case 'b': s.Append('\b'); break;
					case 'f': s.Append('\f'); break;
					case 'u' when at + 4 < text.Length && ushort.TryParse(text.AsSpan(at + 1, 4), NumberStyles.HexNumber, null, out var code):
						s.Append((char)code);
						at += 4;
						break;
					default: s.Append(text[at]); break;
				}
			}
			if (at >= text.Length) { problem = "Unterminated string"; return false; }
			at++;
			value = Variant.CreateFrom(s.ToString());
			return true;
		}
		int end = text.IndexOf('\n', at);
		if (end < 0) end = text.Length;
		string word = text[at..end].Trim();
		at = end;
		if (word is "true" or "false") value = Variant.CreateFrom(word == "true");
		else if (word is "null" or "nil") value = default;
		else if (word == "inf") value = Variant.CreateFrom(double.PositiveInfinity);
		else if (word == "inf_neg") value = Variant.CreateFrom(double.NegativeInfinity);
		else if (word == "nan") value = Variant.CreateFrom(double.NaN);
		else if (long.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var whole)) value = Variant.CreateFrom(whole);
		else if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var fraction)) value = Variant.CreateFrom(fraction);
		else
		{
			// Godot also reads constructor values such as Vector2(1, 2), arrays and dictionaries.
			// This stub makes any such value a parse error, which ends Load; keys set before it
			// are kept.
			problem = $"The engine stand-in's ConfigFile reads no value like '{word}'";
			return false;
		}
		return true;
	}
}
