// Engine stand-in: Godot's Variant (a tagged value: the type Godot would give it and the value itself).
namespace Godot;

using System.Globalization;

public partial struct Variant
{
	private readonly object _obj;

	/// <summary>Godot keeps whole numbers as 64-bit ints and fractions as doubles, so they are stored that way.</summary>
	private Variant(object value, Variant.Type type)
	{
		_obj = value;
		VariantType = type;
	}

	/// <summary>The Godot type of the value held; Nil for default(Variant).</summary>
	public Variant.Type VariantType { get; }

	/// <summary>The value held, as Godot gives it: whole numbers as long, fractions as double.</summary>
	public object Obj => _obj;

	public bool AsBool() => _obj switch
	{
		null => false,
		bool b => b,
		long l => l != 0,
		double d => d != 0,
		string s => s.Length > 0,
		System.Array a => a.Length > 0,
		Collections.Array a => a.Items.Count > 0,
		_ => true,
	};

	/// <summary>The value as T: the value itself when it is one, numbers and bools converted as Godot does
	/// (a fraction to a whole number drops its fraction), otherwise default(T).</summary>
	public T As<T>()
	{
		if (typeof(T) == typeof(Variant)) return (T)(object)this;
		if (_obj is T same) return same;
		var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
		object number = _obj switch { bool b => b ? 1L : 0L, long or double => _obj, string s => Parse(s), _ => null };
		if (number is null || !(target.IsPrimitive || target.IsEnum)) return default;
		if (target.IsEnum) return (T)Enum.ToObject(target, number is double d ? (long)d : (long)number);
		if (target == typeof(bool)) return (T)(object)AsBool();
		if (number is double fraction && target != typeof(float) && target != typeof(double))
			number = (long)fraction;
		return (T)System.Convert.ChangeType(number, target, CultureInfo.InvariantCulture);
	}

	/// <summary>The objects of an array held, each as T; an empty array for anything else.</summary>
	public T[] AsGodotObjectArray<T>() where T : GodotObject => _obj switch
	{
		T[] same => same,
		GodotObject[] objects => objects.Cast<T>().ToArray(),
		Collections.Array array => array.Items.Select(item => (T)item._obj).ToArray(),
		_ => [],
	};

	// A string read as a number, as Godot's to_int and to_float read one; 0 when it isn't one.
	private static object Parse(string s) =>
		long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole) ? whole
		: double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var fraction) ? fraction : 0L;

	/// <summary>Holds any value Godot can hold, under the Godot type its .NET type maps to.</summary>
	public static Variant From<T>(in T from) => Wrap(from);

	internal static Variant Wrap(object value) => value switch
	{
		null => default,
		Variant v => v,
		bool b => new(b, Type.Bool),
		int or long or short or sbyte or byte or ushort or uint or ulong => new(System.Convert.ToInt64(value), Type.Int),
		Enum e => new(System.Convert.ToInt64(e, CultureInfo.InvariantCulture), Type.Int),
		float or double => new(System.Convert.ToDouble(value, CultureInfo.InvariantCulture), Type.Float),
		string => new(value, Type.String),
		Vector2 => new(value, Type.Vector2),
		Vector2I => new(value, Type.Vector2I),
		Rect2 => new(value, Type.Rect2),
		Vector3 => new(value, Type.Vector3),
		Transform2D => new(value, Type.Transform2D),
		Vector4 => new(value, Type.Vector4),
		Quaternion => new(value, Type.Quaternion),
		Aabb => new(value, Type.Aabb),
		Basis => new(value, Type.Basis),
		Transform3D => new(value, Type.Transform3D),
		Color => new(value, Type.Color),
		StringName => new(value, Type.StringName),
		Rid => new(value, Type.Rid),
		GodotObject => new(value, Type.Object),
		Collections.Dictionary => new(value, Type.Dictionary),
		Collections.Array or GodotObject[] => new(value, Type.Array),
		byte[] => new(value, Type.PackedByteArray),
		int[] => new(value, Type.PackedInt32Array),
		long[] => new(value, Type.PackedInt64Array),
		float[] => new(value, Type.PackedFloat32Array),
		double[] => new(value, Type.PackedFloat64Array),
		string[] => new(value, Type.PackedStringArray),
		Vector2[] => new(value, Type.PackedVector2Array),
		Vector3[] => new(value, Type.PackedVector3Array),
		Color[] => new(value, Type.PackedColorArray),
		Vector4[] => new(value, Type.PackedVector4Array),
		_ when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(Collections.Array<>)
			=> new(value, Type.Array),
		_ => throw new ArgumentException($"{value.GetType()} is not a type a Variant can hold"),
	};

	public static Variant CreateFrom(bool from) => Wrap(from);
	public static Variant CreateFrom(int from) => Wrap(from);
	public static Variant CreateFrom(long from) => Wrap(from);
	public static Variant CreateFrom(float from) => Wrap(from);
	public static Variant CreateFrom(double from) => Wrap(from);
	public static Variant CreateFrom(string from) => Wrap(from);
	public static Variant CreateFrom(Color from) => Wrap(from);
	public static Variant CreateFrom(Color[] from) => Wrap(from);
	public static Variant CreateFrom(GodotObject from) => Wrap(from);
	public static Variant CreateFrom(Vector2 from) => Wrap(from);
	public static Variant CreateFrom(Vector2[] from) => Wrap(from);
	public static Variant CreateFrom(Vector3 from) => Wrap(from);
	public static Variant CreateFrom(Vector3[] from) => Wrap(from);
	public static Variant CreateFrom(int[] from) => Wrap(from);
	public static Variant CreateFrom(float[] from) => Wrap(from);

	public static implicit operator Variant(bool from) => Wrap(from);
	public static implicit operator Variant(Color from) => Wrap(from);
	public static implicit operator Variant(Color[] from) => Wrap(from);
	public static implicit operator Variant(GodotObject from) => Wrap(from);
	public static implicit operator Variant(Vector2 from) => Wrap(from);
	public static implicit operator Variant(Vector2[] from) => Wrap(from);
	public static implicit operator Variant(Vector3 from) => Wrap(from);
	public static implicit operator Variant(Vector3[] from) => Wrap(from);
	public static implicit operator Variant(int from) => Wrap(from);
	public static implicit operator Variant(int[] from) => Wrap(from);
	public static implicit operator Variant(float from) => Wrap(from);
	public static implicit operator Variant(float[] from) => Wrap(from);

	/// <summary>Godot's Variant types, numbered as Godot numbers them.</summary>
	public enum Type
	{
		Nil = 0,
		Bool = 1,
		Int = 2,
		Float = 3,
		String = 4,
		Vector2 = 5,
		Vector2I = 6,
		Rect2 = 7,
		Rect2I = 8,
		Vector3 = 9,
		Vector3I = 10,
		Transform2D = 11,
		Vector4 = 12,
		Vector4I = 13,
		Plane = 14,
		Quaternion = 15,
		Aabb = 16,
		Basis = 17,
		Transform3D = 18,
		Projection = 19,
		Color = 20,
		StringName = 21,
		NodePath = 22,
		Rid = 23,
		Object = 24,
		Callable = 25,
		Signal = 26,
		Dictionary = 27,
		Array = 28,
		PackedByteArray = 29,
		PackedInt32Array = 30,
		PackedInt64Array = 31,
		PackedFloat32Array = 32,
		PackedFloat64Array = 33,
		PackedStringArray = 34,
		PackedVector2Array = 35,
		PackedVector3Array = 36,
		PackedColorArray = 37,
		PackedVector4Array = 38,
		Max = 39,
	}
}
