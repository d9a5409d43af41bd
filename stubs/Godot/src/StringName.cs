// Engine stand-in: Godot's StringName (a name compared by its text).
namespace Godot;

public sealed partial class StringName : IEquatable<StringName>
{
	private readonly string _name;

	public StringName(string name) => _name = name ?? "";

	public static implicit operator StringName(string from) => new(from);

	public static bool operator ==(StringName left, StringName right) => left?._name == right?._name;

	public static bool operator !=(StringName left, StringName right) => !(left == right);

	public bool Equals(StringName other) => other?._name == _name;

	public override bool Equals(object obj) => obj is StringName other && Equals(other);

	public override int GetHashCode() => _name.GetHashCode();

	public override string ToString() => _name;
}
