/*
 * Static tables of colours, offsets and keyed entries, plus helpers that place boxes and scattered
 * pieces for the 3D world. The brick, slab and picket helpers turn a PieceFrame (origin, along,
 * across, flat axes and a scale) into a basis, centre and size, then add the box to _figures or
 * _props. The scatter helpers share one ScatterSeed whose h field every NextRandom call advances,
 * so the number and order of draws fixes every later position, turn, size and tint. PlantPiece
 * also reads a ScatterGround for height and density and appends to _scatter.
 */
using System.Collections.Immutable;
using Godot;
using Settlings.Client.Core;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client;

/// The world drawn in three dimensions: bands of hexes raised into plateaus, every figure a man of
/// chiselled blocks walking on it.
public partial class WorldView3D : Node3D, IGameView
{
    /// <summary>
    /// Each entry pairs a key with a FigureTool and a SettlerKind; two entries use Sword with
    /// Swordsman and two use Farmer.
    /// </summary>
    private static readonly (string Key, FigureTool Tool, SettlerKind Kind)[] Parade =
    {
        ("idle", FigureTool.None, SettlerKind.Carrier),
        ("idle-look", FigureTool.None, SettlerKind.Carrier),
        ("idle-stretch", FigureTool.None, SettlerKind.Carrier),
        ("idle-scratch", FigureTool.None, SettlerKind.Carrier),
        ("idle-akimbo", FigureTool.None, SettlerKind.Carrier),
        ("idle-yawn", FigureTool.None, SettlerKind.Carrier),
        ("idle-fold", FigureTool.None, SettlerKind.Carrier),
        ("walk", FigureTool.None, SettlerKind.Scout),
        ("carry", FigureTool.None, SettlerKind.Carrier),
        ("chop", FigureTool.Axe, SettlerKind.Woodcutter),
        ("swing", FigureTool.Sword, SettlerKind.Swordsman),
        ("saw", FigureTool.Saw, SettlerKind.Sawyer),
        ("hammer", FigureTool.Hammer, SettlerKind.Toolsmith),
        ("build", FigureTool.Hammer, SettlerKind.Builder),
        ("dig", FigureTool.Pickaxe, SettlerKind.Miner),
        ("sow", FigureTool.None, SettlerKind.Farmer),
        ("reap", FigureTool.Scythe, SettlerKind.Farmer),
        ("fish", FigureTool.Rod, SettlerKind.Fisher),
        ("stir", FigureTool.Paddle, SettlerKind.Baker),
        ("pickup", FigureTool.None, SettlerKind.Rancher),
        ("cast", FigureTool.None, SettlerKind.Priest),
        ("slash", FigureTool.Sword, SettlerKind.Swordsman),
        ("shoot", FigureTool.Bow, SettlerKind.Bowman),
    };

    // The three peoples.
    static readonly Faction[] Peoples = { Faction.Forest, Faction.Steppe, Faction.Desert };

    static readonly Color Haft = new(0.50f, 0.34f, 0.18f);   // shared by every tool's haft
    static readonly Color Iron = new(0.62f, 0.64f, 0.68f);   // and every blade
    static readonly Color[] Petals =
    {
        new(0.96f, 0.82f, 0.20f),                            // marigold
        new(0.97f, 0.96f, 0.90f),                            // daisy
        new(0.92f, 0.56f, 0.68f),                            // blush
        new(0.64f, 0.48f, 0.84f),                            // wildflower
        new(0.88f, 0.26f, 0.18f),                            // poppy
        new(0.98f, 0.62f, 0.18f),                            // cosmos
    };

    static readonly Color FishColor = new(0.10f, 0.20f, 0.30f);

    /// <summary>
    /// Four stages holding two, three, four and five entries in turn, each entry an offset and a
    /// float.
    /// </summary>
    static readonly (Vector2, float)[][] RockStages =
    {
        new[] { (new Vector2(-8, 2), 0.30f), (new Vector2(6, 5), 0.25f) },
        new[] { (new Vector2(-12, -4), 0.40f), (new Vector2(12, -2), 0.35f), (new Vector2(0, 6), 0.45f) },
        new[] { (new Vector2(-16, -6), 0.50f), (new Vector2(14, -8), 0.45f), (new Vector2(-8, 7), 0.55f), (new Vector2(10, 6), 0.50f) },
        new[] { (new Vector2(0, -14), 0.50f), (new Vector2(-18, -6), 0.55f), (new Vector2(18, -6), 0.55f), (new Vector2(-9, 7), 0.60f), (new Vector2(10, 7), 0.60f) },
    };

    /// <summary>
    /// The dot colours share alpha 0.9, while the overlay, work area and fish reach are more
    /// see-through.
    /// </summary>
    static readonly Color LevelDot = new(0.35f, 0.95f, 0.35f, 0.9f);
    static readonly Color DigDot = new(1.0f, 0.82f, 0.20f, 0.9f);
    static readonly Color SteepDot = new(0.95f, 0.25f, 0.20f, 0.9f);
    static readonly Color OverlayColor = new(1.0f, 0.95f, 0.20f, 0.6f);
    static readonly Color WorkAreaColor = new(1f, 1f, 1f, 0.8f);
    static readonly Color FishReachColor = new(0.30f, 0.75f, 1.0f, 0.3f);

    static readonly Color SelectedColor = new(1f, 0.92f, 0.25f, 0.95f);
    static readonly Color Skin = new(0.93f, 0.76f, 0.6f);
    static readonly Color Wood = new(0.5f, 0.36f, 0.2f);
    /// <summary>
    /// Two offsets mirrored at x ±9 and one centred at (0, 9).
    /// </summary>
    static readonly Vector2[] GuardOffsets = { new(-9f, 4f), new(9f, 4f), new(0f, 9f) };

    static readonly (float Ground, float Tower, float Spread)[] Paddock =
    {
        (0.8f, 1.0f, 2.2f), (-0.84f, -1.0f, -0.9f), (0.58f, 4.0f, 0.5f),
    };

    void AddBrick(ref PieceFrame frame, float from, float to, float thick, float wide, Color colour, float aside = 0f)
    {
        // The basis maps the box's x to across, y to flat and z to along, and the centre is the
        // midpoint of from..to; with from 2, to 6 and scale 0.5 the centre is along × 2 from
        // frame.at and the length is 2.
        _figures.Add(new Basis(frame.across, frame.flat, frame.along), frame.at + frame.along * ((from + to) / 2 * frame.scale) + frame.across * (aside * frame.scale), new Vector3(wide, thick, to - from) * frame.scale, colour);
    }

    void AddSlab(ref PieceFrame frame, float from, float to, float reach, float thick, Color colour, float start = 0f, float side = 1f)
    {
        // The horizontal direction pointing outward. Direction only; the drawn length below is the slab's own.
        Vector3 outside = frame.across * side;
        // Flipping side flips both outside and breadth, so the basis stays right-handed and the
        // box is turned rather than mirrored.
        Vector3 breadth = outside.Cross(frame.along);   // the box's own x axis; across × along when the side is +1
        // The centre sits start + reach/2 out from the spine, so the slab spans start to start +
        // reach outward, with reach on its y axis and thick on breadth.
        _props.Add(BlockShape.GableZ, new Basis(breadth, outside, frame.along),
            frame.at + frame.along * ((from + to) / 2 * frame.scale) + outside * ((start + reach / 2) * frame.scale),
            new Vector3(thick, reach, to - from) * frame.scale, colour);
    }

    /// A picket prop: one box, its long axis set along <c>way</c>.
    void AddPicket(ref PieceFrame frame, BlockShape shape, float where, float aside, Vector3 way, Vector3 breadth,
        float length, float wide, float thick, Color colour)
    {
        // breadth × way completes a right-handed basis with x = breadth and y = way, assuming the
        // two are perpendicular.
        Vector3 extent = breadth.Cross(way);
        // Shifting by half the length along way puts the box's base at the given spot rather than
        // its centre.
        _props.Add(shape, new Basis(breadth, way, extent), frame.at + frame.along * (where * frame.scale) + frame.across * (aside * frame.scale)
            + way * (length / 2 * frame.scale), new Vector3(wide, length, thick) * frame.scale, colour);
    }

    Vector3 PointAlong(ref PieceFrame frame, float t)
    {
        // A bent path: t = 0 gives frame.at, t = 0.5 gives along 2.4 and across 0.325, t = 1 gives
        // along 4.8 and across 1.3, all times scale.
        return frame.at + frame.along * (t * 4.8f * frame.scale) + frame.across * (1.3f * t * t * frame.scale);
    }

    private static float NextRandom(ref ScatterSeed seed)
    {
        // A linear congruential step; the uint product wraps modulo 2^32 in an unchecked context.
        seed.h = seed.h * 1664525u + 1013904223u;
        // Takes bits 8 to 23, so the result runs from 0 to 1 inclusive.
        return ((seed.h >> 8) & 0xffff) / 65535f;
    }

    /// <summary>
    /// fy is stretched by DepthScale both for the height lookup and for z, while x passes through
    /// unchanged.
    /// </summary>
    Vector3 GroundAt(ref ScatterGround ground, float fx, float fy) => new(fx, Ground3D.HeightAt(ground.map, fx, fy * Ground3D.DepthScale), fy * Ground3D.DepthScale);

    /// <summary>
    /// Tuple elements are evaluated left to right, so x draws first; x lands within ±10 and y
    /// within ±8 of the centre.
    /// </summary>
    static (float, float) JitteredSpot(ref ScatterSeed seed) => (seed.centre.Item1 + (NextRandom(ref seed) - 0.5f) * 20f, seed.centre.Item2 + (NextRandom(ref seed) - 0.5f) * 16f);

    void PlantPiece(ref ScatterGround ground, ref ScatterSeed seed, Scatter3D.Piece piece, (float, float) at, float size, Color colour, Color second, bool big = false)
    {
        // Zero ground density or zero cover gives a request of 0, and nothing is planted.
        float request = (big ? ground.large : ground.small) * seed.cover;
        // Only small pieces are held to MostScatter; big ones are added past the cap.
        if (request <= 0f || (!big && _scatter.Count >= MostScatter))
        {
            // Returning here consumes no draws, so the seed stream after a skipped piece differs
            // from one that was planted.
            return;
        }
        // Four draws in argument order: the turn, a size factor of 0.8 to 1.25, a lightening up to
        // 0.14 and a darkening up to 0.1; size 10, request 0.5 and a draw of 0.5 give 5.125.
        _scatter.Add(piece, GroundAt(ref ground, at.Item1, at.Item2), NextRandom(ref seed) * Mathf.Tau,
            size * request * (0.8f + NextRandom(ref seed) * 0.45f),
            colour.Lightened(NextRandom(ref seed) * 0.14f).Darkened(NextRandom(ref seed) * 0.1f), second, seed.fog);
    }
}
