using System;
using System.Collections.Generic;
using Godot;

namespace Settlings.Client;

/// <summary>The drawing that takes depth: buildings, glyphs, figures and flora.</summary>
public sealed class DepthBands
{
    public const int MaxBands = 200;
    public const int MaxSlots = 20;
    readonly Node _parent;
    readonly int _baseZ;
    readonly List<DepthLayer> _layers = new();
    float _top;
    float _bandHeight = 1f;
    int _nextSlot;

    public DepthBands(Node parent, int baseZ)
    {
        _parent = parent;
        _baseZ = baseZ;
    }

    /// <summary>The depth of what is being drawn; set between adds.</summary>
    public float Depth { set; get; }

    /// <summary>Sets the stacking to this frame's view: the top edge of the screen and its height.</summary>
    public void Frame(float top, float height, float minBandHeight)
    {
        _top = top;
        // The band height never drops below the given minimum: a 400-high view gives 2 per band,
        // unless the minimum is larger.
        _bandHeight = Math.Max(minBandHeight, height / MaxBands);
    }

    public DepthLayer Layer(Mesh mesh, Texture2D texture = null, Material material = null,
        bool customData = false)
    {
        // Each layer takes the next slot, so layers made earlier draw under later ones within the
        // same band.
        var layer = new DepthLayer(this, _nextSlot++, mesh, texture, material, customData);
        _layers.Add(layer);
        return layer;
    }

    /// <summary>A depth band's group of sprites, for the ones a sheet draws (labels, badges).</summary>
    public DepthSprites Sprites()
    {
        // Sprites share the slot count with layers, so the limit is checked here as well as in the
        // layer's constructor.
        if (_nextSlot >= MaxSlots) throw new InvalidOperationException($"At most {MaxSlots} layers share depth bands.");
        return new DepthSprites(this, _nextSlot++);
    }

    internal Node Parent => _parent;

    /// <summary>
    /// The z-index packs band then slot: band 3, slot 2 over base 100 gives 100 + 3*20 + 2 = 162,
    /// so every slot of a nearer band draws over every slot of a farther one.
    /// </summary>
    internal int ZOf(float depth, int slot) => _baseZ + BandOf(depth) * MaxSlots + slot;

    internal int Slots => _nextSlot;

    /// <summary>
    /// Depths above the top edge fall in band 0 and those past the last band in band 199, so
    /// off-screen items still get a valid z-index.
    /// </summary>
    internal int BandOf(float depth) =>
        Math.Clamp((int)MathF.Floor((depth - _top) / _bandHeight), 0, MaxBands - 1);

    internal Instances Create(int band, int slot, Mesh mesh, Texture2D texture, Material material,
        bool customData) => new(_parent, mesh, _baseZ + band * MaxSlots + slot, texture, material,
        customData);
}

/// <summary>One kind of drawn thing in a <see cref="DepthBands"/>, with a group of instances per band.</summary>
public sealed class DepthLayer
{
    readonly DepthBands _owner;
    readonly int _slot;
    readonly Mesh _mesh;
    readonly Texture2D _texture;
    readonly Material _material;
    readonly bool _customData;
    /// <summary>
    /// Band nodes are made lazily on first use and kept for the layer's lifetime.
    /// </summary>
    readonly Instances[] _bands = new Instances[DepthBands.MaxBands];
    /// <summary>
    /// A band's stamp equals the current round once it has been begun this round, so each band node
    /// is begun only once however many adds land in it.
    /// </summary>
    readonly int[] _stamp = new int[DepthBands.MaxBands];
    int _round;
    List<int> _used = new();
    List<int> _last = new();

    internal DepthLayer(DepthBands owner, int slot, Mesh mesh, Texture2D texture, Material material,
        bool customData)
    {
        if (slot >= DepthBands.MaxSlots)
            throw new InvalidOperationException($"At most {DepthBands.MaxSlots} layers share depth bands.");
        _owner = owner;
        _slot = slot;
        _mesh = mesh;
        _texture = texture;
        _material = material;
        _customData = customData;
    }

    /// <summary>How many instances were added this round.</summary>
    public int Count { get; private set; }

    public void Begin()
    {
        _round++;
        (_used, _last) = (_last, _used);
        _used.Clear();
        Count = 0;
    }

    public void Add(Vector2 position, float scale, Color color) => Add(position, scale, color, default);

    public void Add(Vector2 position, float scale, Color color, Vector4 custom)
    {
        var band = _owner.BandOf(_owner.Depth);
        // The band comes from the owner's current depth, so Depth must be set before each add.
        var node = _bands[band] ??= _owner.Create(band, _slot, _mesh, _texture, _material, _customData);
        if (_stamp[band] != _round)
        {
            _stamp[band] = _round;
            node.Begin();
            _used.Add(band);
        }

        node.Add(position, scale, color, custom);
        Count++;
    }

    public void End()
    {
        foreach (var band in _used) _bands[band].End();
        // The bands used last round but not this one are emptied, so they don't keep its drawings.
        foreach (var band in _last) if (_stamp[band] != _round)
        {
            _bands[band].Begin();
            _bands[band].End();
        }
    }
}

/// <summary>A group of <see cref="Sprite2D"/> nodes, each set to the z-index of its depth band.</summary>
public sealed class DepthSprites
{
    readonly DepthBands _owner;
    readonly int _slot;
    readonly List<Sprite2D> _pool = new();
    int _used;

    internal DepthSprites(DepthBands owner, int slot) { _owner = owner; _slot = slot; }

    public int Count => _used;

    public void Begin() => _used = 0;

    /// <param name="corner">The node's top-left corner: the sprites are not centered.</param>
    public void Add(Texture2D texture, Vector2 corner, float scale, Color modulate)
    {
        // Sprites are pooled: a new node is made only when every pooled one is already in use this
        // round.
        if (_used == _pool.Count)
        {
            var sprite = new Sprite2D { Centered = false };
            sprite.TextureFilter = CanvasItem.TextureFilterEnum.Linear;
            _owner.Parent.AddChild(sprite);
            _pool.Add(sprite);
        }

        var node = _pool[_used++];
        node.Texture = texture;
        node.Position = corner;
        node.Scale = new Vector2(scale, scale);
        node.Modulate = modulate;
        // The z-index is set on every add because a pooled sprite may land in a different band
        // each round.
        node.ZIndex = _owner.ZOf(_owner.Depth, _slot);
        node.Visible = true;
    }

    public void End()
    {
        // Sprites left over from earlier rounds are hidden rather than freed, so the pool can
        // reuse them.
        for (var i = _used; i < _pool.Count; i++) _pool[i].Visible = false;
    }
}
