// Engine stand-in: Godot's SurfaceTool (gathers vertices one by one and commits them as an ArrayMesh surface).
namespace Godot;

public partial class SurfaceTool : RefCounted
{
	[Flags]
	private enum Has { Normal = 1, Color = 2, UV = 4, UV2 = 8 }

	private bool _begun, _first;
	private Has _format;
	private Mesh.PrimitiveType _primitive;
	private Vector3 _normal;
	private Color _color;
	private Vector2 _uv, _uv2;
	private readonly List<(Vector3 Vertex, Vector3 Normal, Color Color, Vector2 UV, Vector2 UV2)> _vertices = [];
	private readonly List<int> _indices = [];
	private float[] _tangents;

	public SurfaceTool() { }

	public void AddIndex(int index)
	{
		if (!_begun) { GD.EngineError("Condition \"!begun\" is true."); return; }
		if (index < 0) { GD.EngineError("Condition \"p_index < 0\" is true."); return; }
		_indices.Add(index);
	}

	// Each vertex takes the normal, colour and UVs set last.
	public void AddVertex(Vector3 vertex)
	{
		if (!_begun) { GD.EngineError("Condition \"!begun\" is true."); return; }
		_vertices.Add((vertex, _normal, _color, _uv, _uv2));
		_tangents = null;
		_first = false;
	}

	public void Begin(Mesh.PrimitiveType primitive)
	{
		_vertices.Clear();
		_indices.Clear();
		_tangents = null;
		_format = 0;
		_primitive = primitive;
		_begun = true;
		_first = true;
	}

	public ArrayMesh Commit(ArrayMesh existing = default, ulong flags = 0)
	{
		var mesh = existing ?? new ArrayMesh();
		// Godot returns the mesh unchanged when no vertex was added, but this stub still adds a
		// surface whose vertex array is empty.
		var arrays = new Collections.Array();
		arrays.Resize((int)Mesh.ArrayType.Max);
		arrays[(int)Mesh.ArrayType.Vertex] = _vertices.Select(v => v.Vertex).ToArray();
		if (_format.HasFlag(Has.Normal)) arrays[(int)Mesh.ArrayType.Normal] = _vertices.Select(v => v.Normal).ToArray();
		if (_tangents is not null) arrays[(int)Mesh.ArrayType.Tangent] = _tangents;
		if (_format.HasFlag(Has.Color)) arrays[(int)Mesh.ArrayType.Color] = _vertices.Select(v => v.Color).ToArray();
		if (_format.HasFlag(Has.UV)) arrays[(int)Mesh.ArrayType.TexUV] = _vertices.Select(v => v.UV).ToArray();
		if (_format.HasFlag(Has.UV2)) arrays[(int)Mesh.ArrayType.TexUV2] = _vertices.Select(v => v.UV2).ToArray();
		if (_indices.Count > 0) arrays[(int)Mesh.ArrayType.Index] = _indices.ToArray();
		mesh.AddSurfaceFromArrays(_primitive, arrays, flags: (Mesh.ArrayFormat)flags);
		return mesh;
	}

	// Per-vertex tangents from each triangle's UV directions, made square to the normal; w is the
	// bitangent's handedness. Like Godot, it needs triangles, normals and UVs.
	public void GenerateTangents()
	{
		if (_primitive != Mesh.PrimitiveType.Triangles) { GD.EngineError("Tangents are only generated for triangles."); return; }
		if (!_format.HasFlag(Has.Normal) || !_format.HasFlag(Has.UV)) { GD.EngineError("Tangents need normals and UVs."); return; }
		// Godot builds tangents with MikkTSpace, but this stub adds each triangle's UV-derived
		// tangent into its corners and orthogonalizes the sum. The results can therefore differ
		// from the engine's, most at vertices shared by triangles whose UVs disagree.
		int count = _vertices.Count;
		var tangent = new float[count * 3];
		var bitangent = new float[count * 3];
		var corners = _indices.Count > 0 ? _indices : Enumerable.Range(0, count).ToList();
		for (int t = 0; t + 2 < corners.Count; t += 3)
		{
			int i0 = corners[t], i1 = corners[t + 1], i2 = corners[t + 2];
			if (i0 >= count || i1 >= count || i2 >= count) continue;
			var (p0, p1, p2) = (_vertices[i0].Vertex, _vertices[i1].Vertex, _vertices[i2].Vertex);
			var (w0, w1, w2) = (_vertices[i0].UV, _vertices[i1].UV, _vertices[i2].UV);
			float e1x = p1.X - p0.X, e1y = p1.Y - p0.Y, e1z = p1.Z - p0.Z;
			float e2x = p2.X - p0.X, e2y = p2.Y - p0.Y, e2z = p2.Z - p0.Z;
			float du1 = w1.X - w0.X, dv1 = w1.Y - w0.Y, du2 = w2.X - w0.X, dv2 = w2.Y - w0.Y;
			float area = du1 * dv2 - du2 * dv1;
			if (area == 0) continue;
			float r = 1 / area;
			foreach (int i in new[] { i0, i1, i2 })
			{
				tangent[i * 3] += (e1x * dv2 - e2x * dv1) * r;
				tangent[i * 3 + 1] += (e1y * dv2 - e2y * dv1) * r;
				tangent[i * 3 + 2] += (e1z * dv2 - e2z * dv1) * r;
				bitangent[i * 3] += (e2x * du1 - e1x * du2) * r;
				bitangent[i * 3 + 1] += (e2y * du1 - e1y * du2) * r;
				bitangent[i * 3 + 2] += (e2z * du1 - e1z * du2) * r;
			}
		}
		_tangents = new float[count * 4];
		for (int i = 0; i < count; i++)
		{
			var n = _vertices[i].Normal;
			float tx = tangent[i * 3], ty = tangent[i * 3 + 1], tz = tangent[i * 3 + 2];
			float along = n.X * tx + n.Y * ty + n.Z * tz;
			tx -= n.X * along; ty -= n.Y * along; tz -= n.Z * along;
			float length = MathF.Sqrt(tx * tx + ty * ty + tz * tz);
			// A vertex with no usable UV direction takes any tangent square to its normal.
			if (length < 1e-12f) (tx, ty, tz, length) = MathF.Abs(n.X) < 0.9f ? (0f, n.Z, -n.Y, MathF.Sqrt(n.Z * n.Z + n.Y * n.Y)) : (-n.Z, 0f, n.X, MathF.Sqrt(n.Z * n.Z + n.X * n.X));
			if (length < 1e-12f) (tx, ty, tz, length) = (1f, 0f, 0f, 1f);
			float cx = n.Y * tz - n.Z * ty, cy = n.Z * tx - n.X * tz, cz = n.X * ty - n.Y * tx;
			float hand = cx * bitangent[i * 3] + cy * bitangent[i * 3 + 1] + cz * bitangent[i * 3 + 2];
			(_tangents[i * 4], _tangents[i * 4 + 1], _tangents[i * 4 + 2], _tangents[i * 4 + 3]) = (tx / length, ty / length, tz / length, hand < 0 ? -1 : 1);
		}
	}

	public void SetColor(Color color) { if (Set(Has.Color)) _color = color; }
	public void SetNormal(Vector3 normal) { if (Set(Has.Normal)) _normal = normal; }
	public void SetUV(Vector2 uV) { if (Set(Has.UV)) _uv = uV; }
	public void SetUV2(Vector2 uV2) { if (Set(Has.UV2)) _uv2 = uV2; }

	// As Godot: an attribute is set before the first vertex, or never, so every vertex has it or none does.
	private bool Set(Has attribute)
	{
		if (!_begun) { GD.EngineError("Condition \"!begun\" is true."); return false; }
		if (!_first && !_format.HasFlag(attribute)) { GD.EngineError($"{attribute} was not set before the first vertex."); return false; }
		_format |= attribute;
		return true;
	}
}
