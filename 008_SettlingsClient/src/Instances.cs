using Godot;

namespace Settlings.Client;

/// <summary>A batch of same-shape sprites drawn in one call: a
/// <see cref="MultiMeshInstance2D"/> over a <see cref="MultiMesh"/>
/// filled by hand (uploaded as a <see cref="Buffer"/> array) and
/// refilled each frame.
/// <para>An instance is always a uniform scale plus a position —
/// `(s,0),(0,s),(x,y)` — with a colour and, on the custom-data path,
/// four extra floats.</para></summary>
public sealed class Instances
{
    readonly MultiMesh _multiMesh;
    readonly int _stride;
    int _count;
    float[] _buffer = [];

    /// <param name="material">An optional material for the batch.</param>
    /// <param name="customData">The custom-data path: sixteen floats an
    /// instance (per-axis scale, offset, colour, then a four-float
    /// payload) instead of twelve (per-axis scale + offset, colour).</param>
    public Instances(Node parent, Mesh mesh, int zIndex, Texture2D? texture = null,
        Material? material = null, bool customData = false)
    {
        // Twelve floats is eight for the transform plus four for the colour; custom data adds four
        // more, giving sixteen.
        _stride = customData ? 16 : 12;
        _multiMesh = new()
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform2D,
            UseColors = true,
            UseCustomData = customData,
            Mesh = mesh,
            // Godot frustum-culls each MultiMeshInstance2D against its
            // mesh's AABB, which says nothing about where the instances
            // are; the batch opts out of culling with a box it can
            // never leave.
            CustomAabb = new(new Vector3(-1e6f, -1e6f, -1f), new Vector3(2e6f, 2e6f, 2f)),
        };

        var node = new MultiMeshInstance2D { Multimesh = _multiMesh, ZIndex = zIndex, Texture = texture, Material = material };
        // Textured batches filter linearly with mipmaps.
        if (texture != null)
            node.TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps;
        parent.AddChild(node);
    }

    public int Count => _count;

    /// <summary>
    /// Begin only resets the count, so the buffer and its capacity are reused from frame to frame;
    /// every frame has to call Begin, Add and then End in that order.
    /// </summary>
    public void Begin() => _count = 0;

    public void Add(Vector2 position, float scale, Color color) =>
        Add(position, scale, color, default);

    /// <param name="custom">The custom-data path's extra four floats —
    /// ignored by flat-colour batches.</param>
    public void Add(Vector2 position, float scale, Color color, Vector4 custom)
    {
        // Capacity at least doubles, starting at 1024 instances, so a frame that adds n sprites
        // triggers only about log2(n/1024) resizes; for example 3000 sprites grow the buffer from
        // 1024 to 2048 to 4096 instances.
        if ((_count + 1) * _stride > _buffer.Length)
            System.Array.Resize(ref _buffer, Math.Max(1024 * _stride, _buffer.Length * 2));
        // Each row is laid out as the 2D transform's two rows, x basis and origin x, then y basis
        // and origin y, followed by RGBA and, at stride 16, the custom vector; this is the order
        // Godot reads a Format2D buffer with colours.
        var index = _count++ * _stride;
        _buffer[index + 0] = scale;
        _buffer[index + 1] = 0f;
        _buffer[index + 2] = 0f;
        _buffer[index + 3] = position.X;
        _buffer[index + 4] = 0f;
        _buffer[index + 5] = scale;
        _buffer[index + 6] = 0f;
        _buffer[index + 7] = position.Y;
        _buffer[index + 8] = color.R;
        _buffer[index + 9] = color.G;
        _buffer[index + 10] = color.B;
        _buffer[index + 11] = color.A;
        if (_stride == 16)
        {
            _buffer[index + 12] = custom.X;
            _buffer[index + 13] = custom.Y;
            _buffer[index + 14] = custom.Z;
            _buffer[index + 15] = custom.W;
        }
    }

    public void End()
    {
        // The MultiMesh is sized to the buffer's full capacity rather than to _count, so its
        // instance count changes only when Add grows the buffer; the rows past _count are left
        // over from earlier frames and stay hidden through VisibleInstanceCount.
        var count = _buffer.Length / _stride;
        if (_multiMesh.InstanceCount != count)
            _multiMesh.InstanceCount = count;
        // The whole array is uploaded, stale tail included, because its length has to equal
        // InstanceCount times the stride.
        _multiMesh.Buffer = _buffer;
        _multiMesh.VisibleInstanceCount = _count;
    }

    /// <summary>A flat shape centred on the origin out of triangle-list
    /// arrays: <paramref name="sides"/> spokes at multiples of
    /// `360/sides` plus <paramref name="rotationDegrees"/>;
    /// <paramref name="squash"/> flattens the shape vertically into
    /// an ellipse.</summary>
    public static ArrayMesh Polygon(float radius, int sides, float rotationDegrees = 0f, float squash = 1f)
    {
        // Each side is its own triangle fanning out from the centre, so sides times 3 vertices are
        // needed, and sides must be at least 1.
        var points = new Vector2[sides * 3];
        for (var i = 0; i < sides; i++)
        {
            var a = Mathf.DegToRad(rotationDegrees + 360f * i / sides);
            var b = Mathf.DegToRad(rotationDegrees + 360f * (i + 1) / sides);
            points[i * 3] = Vector2.Zero;
            points[i * 3 + 1] = new Vector2(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius * squash);
            points[i * 3 + 2] = new Vector2(Mathf.Cos(b) * radius, Mathf.Sin(b) * radius * squash);
        }
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = points;
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    /// <summary>An annulus centred on the origin: a quad strip between
    /// radii <paramref name="radius"/> and `radius - width`, sampled at
    /// <paramref name="sides"/> points — flattened with the same
    /// <paramref name="squash"/> as <see cref="Polygon"/>.</summary>
    public static ArrayMesh Ring(float radius, float width, int sides, float squash = 1f)
    {
        Vector2 Point(float angle, float t) =>
            new(Mathf.Cos(angle) * t, Mathf.Sin(angle) * t * squash);
        var points = new Vector2[sides * 6];
        for (var i = 0; i < sides; i++)
        {
            var a = Mathf.DegToRad(360f * i / sides);
            var b = Mathf.DegToRad(360f * (i + 1) / sides);
            var outer0 = Point(a, radius);
            var outer1 = Point(b, radius);
            var inner0 = Point(a, radius - width);
            var inner1 = Point(b, radius - width);
            // Two triangles for each segment, outer0-outer1-inner0 and inner0-outer1-inner1, cover
            // the quad between the two radii, which is why each side needs six vertices.
            points[i * 6] = outer0;
            points[i * 6 + 1] = outer1;
            points[i * 6 + 2] = inner0;
            points[i * 6 + 3] = inner0;
            points[i * 6 + 4] = outer1;
            points[i * 6 + 5] = inner1;
        }
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = points;
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    /// <summary>A textured quad <paramref name="size"/> big, anchored at a
    /// 0–1 fraction of it: (0.5, 0.5) centres on the instance origin,
    /// (0.5, 1) sits so the origin is its bottom middle.</summary>
    public static ArrayMesh Quad(Vector2 size, Vector2 anchor)
    {
        // The anchor is scaled by the size, so a size of (32, 48) with anchor (0.5, 1) gives min =
        // (-16, -48) and max = (16, 0).
        var min = -size * anchor;
        var max = min + size;
        var points = new[]
        {
            new Vector2(min.X, min.Y), new(max.X, min.Y), new(max.X, max.Y),
            new Vector2(min.X, min.Y), new(max.X, max.Y), new(min.X, max.Y),
        };
        // The UVs follow the same vertex order as points, so the texture's top-left corner maps to
        // min.
        var uvs = new[]
        {
            new Vector2(0, 0), new(1, 0), new(1, 1),
            new Vector2(0, 0), new(1, 1), new(0, 1),
        };
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = points;
        arrays[(int)Mesh.ArrayType.TexUV] = uvs;
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }
}
