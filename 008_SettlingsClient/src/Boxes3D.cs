using System;
using Godot;

namespace Settlings.Client;

/// <summary>A batch of one mesh (a unit box unless another is given) drawn many times over through
/// a <see cref="MultiMesh"/>: each instance its own turn, place, size, colour and custom data (the
/// fog tile and what the material reads beside it). <c>Begin</c> empties it, <c>End</c> shows what
/// was added between.</summary>
public sealed class Boxes3D
{
    /// <summary>Floats per instance: a 3x4 transform, the colour and the custom data.</summary>
    private const int Stride = 20;

    private readonly MultiMesh _multi;
    private readonly bool _cutoutColor;
    private float[] _data = new float[Stride * 64];
    private int _count;

    /// <param name="shadows">Whether the batch casts shadows.</param>
    /// <param name="cutoutColor">Whether the colour's alpha is the material's own data (how much is
    /// kept or tinted), so every instance is drawn; otherwise it is translucency, and an instance with
    /// none left is not drawn.</param>
    public Boxes3D(Node parent, Material material, bool shadows, bool cutoutColor, Mesh? mesh = null)
    {
        _cutoutColor = cutoutColor;
        _multi = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            UseCustomData = true,
            Mesh = mesh ?? new BoxMesh { Size = Vector3.One },
        };
        parent.AddChild(new MultiMeshInstance3D
        {
            Multimesh = _multi,
            MaterialOverride = material,
            CastShadow = shadows ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off,
        });
    }

    /// <summary>The space every instance is drawn within, so the batch is culled as a whole.</summary>
    public Aabb Bounds { set => _multi.CustomAabb = value; }

    /// <summary>The same instances drawn a second time with another material.</summary>
    public void Again(Node parent, Material material) =>
        parent.AddChild(new MultiMeshInstance3D
        {
            Multimesh = _multi,
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });

    public void Begin() => _count = 0;

    /// <summary>One instance: the mesh turned by <paramref name="basis"/>, stretched to
    /// <paramref name="size"/> and centred on <paramref name="position"/>.</summary>
    public void Add(Basis basis, Vector3 position, Vector3 size, Color color, Vector4 fog = default)
    {
        if (!_cutoutColor && color.A <= 0f) return;
        if ((_count + 1) * Stride > _data.Length) Array.Resize(ref _data, _data.Length * 2);
        Basis b = basis * Basis.FromScale(size);
        Span<float> at = _data.AsSpan(_count++ * Stride, Stride);
        at[0] = b.Row0.X; at[1] = b.Row0.Y; at[2] = b.Row0.Z; at[3] = position.X;
        at[4] = b.Row1.X; at[5] = b.Row1.Y; at[6] = b.Row1.Z; at[7] = position.Y;
        at[8] = b.Row2.X; at[9] = b.Row2.Y; at[10] = b.Row2.Z; at[11] = position.Z;
        at[12] = color.R; at[13] = color.G; at[14] = color.B; at[15] = color.A;
        at[16] = fog.X; at[17] = fog.Y; at[18] = fog.Z; at[19] = fog.W;
    }

    /// <summary>One instance unturned.</summary>
    public void Add(Vector3 position, Vector3 size, Color color, Vector4 fog = default) =>
        Add(Basis.Identity, position, size, color, fog);

    /// <summary>One instance standing with its foot on <paramref name="foot"/>, turned
    /// <paramref name="yaw"/> about the up axis.</summary>
    public void AddStanding(Vector3 foot, Vector3 size, float yaw, Color color, Vector4 fog = default) =>
        Add(new Basis(Vector3.Up, yaw), foot + new Vector3(0, size.Y / 2, 0), size, color, fog);

    public void End()
    {
        // The instance count only grows, so the engine's buffer is not remade every frame.
        if (_multi.InstanceCount < _count) _multi.InstanceCount = _data.Length / Stride;
        // An empty batch has no buffer in the engine yet: setting one (even of no length) is an error.
        if (_multi.InstanceCount > 0)
            RenderingServer.MultimeshSetBuffer(_multi.GetRid(), _data.AsSpan(0, _multi.InstanceCount * Stride));
        _multi.VisibleInstanceCount = _count;
    }
}
