using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GodotColor = Godot.Color;
using GodotQuaternion = Godot.Quaternion;
using Settlings.Client.Core;
using Settlings.Shared.Game;

namespace Settlings.Client;

/// <summary>
/// Anything that is not a square block is drawn here instead. One mesh per shape, each
/// batched like the boxes behind cubes, so another shape is a few more triangles and
/// not another node.
/// </summary>
public sealed class Shapes3D
{
    private readonly Boxes3D _boxes;

    private readonly Dictionary<BlockShape, Boxes3D> _layers = new();
    public Shapes3D(Node parent, Material material, Boxes3D boxes)
    {
        _boxes = boxes;
        foreach (var shape in Enum.GetValues<BlockShape>())
        {
            // The gable along x has no layer of its own; Add redraws it through the gable
            // along z layer.
            if (shape == BlockShape.GableX) continue;
            var mesh = ShapeMeshes.Triangles(shape);
            // Shapes without triangles get no layer, so adding one of them would fail at the
            // dictionary lookup in Add.
            if (mesh == null) continue;
            var (vertices, normals) = mesh.Value;
            // Each vertex carries the flat normal of its facet.
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Godot.Mesh.ArrayType.Max);
            arrays[(int)Godot.Mesh.ArrayType.Vertex] = vertices.Select(c => new Vector3(c.X, c.Y, c.Z)).ToArray();
            arrays[(int)Godot.Mesh.ArrayType.Normal] = normals.Select(n => new Vector3(n.X, n.Y, n.Z)).ToArray();
            var surface = new ArrayMesh();
            surface.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles, arrays);
            _layers[shape] = new Boxes3D(parent, material, false, true, surface);
        }
    }

    public Aabb Bounds { set { foreach (var layer in _layers.Values) layer.Bounds = value; } }

    public void Begin() { foreach (var layer in _layers.Values) layer.Begin(); }

    public void End() { foreach (var layer in _layers.Values) layer.End(); }

    public void Add(BlockShape shape, Godot.Basis basis, Vector3 middle, Vector3 size, GodotColor color)
    {
        // Cubes go through the shared box batch rather than a layer of their own.
        if (shape == BlockShape.Box) { _boxes.Add(basis, middle, size, color); return; }
        // The gable along x is the gable along z turned a quarter, width and depth swapped.
        if (shape == BlockShape.GableX)
        {
            // A quarter turn about the up axis swaps the local x and z extents, so size X and Z
            // are swapped to keep the world footprint.
            _layers[BlockShape.GableZ].Add(basis * Quarter,
                middle, new Vector3(size.Z, size.Y, size.X), color);
            return;
        }
        _layers[shape].Add(basis, middle, size, color);
    }

    /// <summary>
    /// The size of a loose good's solid: a long good is a bar, a tool or weapon is at
    /// least hand size, anything else a cube of the given size.
    /// </summary>
    public static Vector3 BoxOf(Good good, float size)
    {
        if (GoodStacks.IsLong(good))
            return new Vector3(MathF.Max(size, LogLength), MathF.Max(size, LogGirth), MathF.Max(size, LogGirth));
        if (Goods.IsTool(good) || GameData.Base.Good(good).Weapon)
            return Vector3.One * MathF.Max(size, HandSize);
        return new Vector3(size, size, size);
    }

    public void AddGood(Good good, Godot.Basis basis, Vector3 foot, float size, Func<GodotColor, GodotColor>? tone = null)
    {
        var box = BoxOf(good, size);
        foreach (var part in GoodShapes.Of(good))
        {
            var color = new GodotColor(part.Color.Item1, part.Color.Item2, part.Color.Item3, 1f);
            var turned = part.Turned;
            var shade = tone != null ? tone(color) : color;
            // Alpha carries the tint share, not transparency: stone takes 0.25 of the player's
            // colour and every other good 0.5.
            shade.A = good == Good.Stone ? Hewn : 0.5f;
            Add(part.Shape,
                basis * new Godot.Basis(new GodotQuaternion(turned.X, turned.Y, turned.Z, turned.W)),
                foot + basis * (new Vector3(part.Middle.X, part.Middle.Y, part.Middle.Z) * box),
                new Vector3(part.Size.X, part.Size.Y, part.Size.Z) * box,
                shade);
        }
    }

    public void AddStack(Good good, int count, Godot.Basis basis, Vector3 foot, float size, Func<GodotColor, GodotColor>? tone = null)
    {
        var box = BoxOf(good, size);
        int holds = GoodStacks.Holds(good);
        float layerHeight = GoodStacks.Footprint(good).Item2 * box.Z;
        for (int index = 0; index < count; index++)
        {
            var spot = GoodStacks.Of(good, index);
            var place = new Vector3(spot.Place.X, spot.Place.Y, spot.Place.Z) * box
                        + new Vector3(0, 0, index / holds * layerHeight);
            AddGood(good,
                basis * new Godot.Basis(Vector3.Up, spot.Yaw) * new Godot.Basis(Vector3.Back, spot.Tilt),
                foot + basis * place, size, tone);
        }
    }

    public const float LogLength = 17;
    public const float LogGirth = 8.5f;
    /// <summary>
    /// The smallest a hand-carried good is drawn.
    /// </summary>
    public const float HandSize = 9;

    private static readonly Godot.Basis Quarter = new Godot.Basis(Vector3.Up, MathF.PI / 2);

    /// <summary>
    /// How much of the player's tint a block's paint takes, by faction; unlisted paint
    /// takes all of it.
    /// </summary>
    public static float Surface(Settlings.Client.Core.BlockPaint paint, Settlings.Shared.Game.Faction faction)
    {
        switch (paint)
        {
            case BlockPaint.Stone:
                return faction switch
                {
                    Settlings.Shared.Game.Faction.Forest => Brick,
                    Settlings.Shared.Game.Faction.Steppe => Felt,
                    _ => Plaster,
                };
            case BlockPaint.Wall:
                return faction == Settlings.Shared.Game.Faction.Forest ? Brick : Masonry;
            case BlockPaint.Roof:
                return faction switch
                {
                    Settlings.Shared.Game.Faction.Forest => Tiles,
                    Settlings.Shared.Game.Faction.Steppe => Felt,
                    _ => Slates,
                };
            // Only the desert faction's seed paint takes the timber share; the others take half.
            case BlockPaint.Ground: return faction == Settlings.Shared.Game.Faction.Desert ? Timber : 0.5f;
            case BlockPaint.Door:
            case BlockPaint.Pole:
                return Timber;
            case BlockPaint.Trim:
            case BlockPaint.Dark:
                return 0.5f;
            case BlockPaint.Foundation: return Hewn;
            default: return 1;
        }
    }
    public const float Painted = 0.5f;

    /// <summary>
    /// Hewn quarry stone takes a little of the player's tint, never all of it.
    /// </summary>
    public const float Hewn = 0.25f;

    public const float Masonry = 0.9f;
    public const float Timber = 0.85f;
    public const float Slates = 0.8f;
    public const float Brick = 0.7f;
    public const float Felt = 0.65f;
    public const float Plaster = 0.6f;
    public const float Tiles = 0.55f;
}
