using System.Numerics;
using Settlings.Protocol;
using Settlings.Shared.Game;

namespace Settlings.Client.Core;

/// <summary>
/// The small models that stand in for a good carried in a hand. Each good is a handful of
/// primitive parts (boxes, cylinders, domes, cones, pyramids, edges and spikes), each with its
/// place, size, colour and turn. A good without a model of its own draws as a magenta cube.
/// </summary>
public static class GoodShapes
{
    /// <summary>
    /// Colours are red, green and blue, each from 0 to 1.
    /// </summary>
    private static readonly (float R, float G, float B) Wood = (0.55f, 0.37f, 0.2f);
    private static readonly (float R, float G, float B) PaleWood = (0.88f, 0.74f, 0.48f);
    private static readonly (float R, float G, float B) Bark = (0.40f, 0.26f, 0.13f);
    private static readonly (float R, float G, float B) Steel = (0.66f, 0.69f, 0.74f);
    private static readonly (float R, float G, float B) Grey = (0.6f, 0.6f, 0.63f);
    private static readonly (float R, float G, float B) DarkGrey = (0.42f, 0.42f, 0.45f);
    private static readonly (float R, float G, float B) Sack = (0.8f, 0.7f, 0.5f);
    private static readonly (float R, float G, float B) Clay = (0.72f, 0.38f, 0.22f);
    private static readonly (float R, float G, float B) Black = (0.1f, 0.1f, 0.11f);
    private static readonly (float R, float G, float B) GoldColor = (1f, 0.84f, 0.25f);
    private static readonly (float R, float G, float B) White = (0.96f, 0.95f, 0.9f);
    private static readonly (float R, float G, float B) Leather = (0.62f, 0.44f, 0.26f);

    // A box turned a quarter of a turn about X, so its length runs out from the centre along Z;
    // used to stand a centred tapered piece between two points.
    private static readonly Quaternion EdgeSouth = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI / 2f);
    /// <summary>
    /// This is the opposite quarter turn, used when a piece reaches from `from` toward −Z.
    /// </summary>
    private static readonly Quaternion EdgeNorth = Quaternion.CreateFromAxisAngle(Vector3.UnitX, -MathF.PI / 2f);
    // A pyramid's apex points along +Y, so turning -PI/2 about Z lays it out along +X, and a quarter
    // turn about X (the Edge* pair) lays it along +Z and -Z.
    private static readonly Quaternion PointEast = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, -MathF.PI / 2f);
    /// <summary>
    /// The pyramid aliases reuse the edge turns, because the same quarter turn about X lays a +Y
    /// apex along ±Z.
    /// </summary>
    private static readonly Quaternion PointSouth = EdgeSouth;
    private static readonly Quaternion PointNorth = EdgeNorth;
    /// <summary>
    /// This stays null until the first call to Of builds every model.
    /// </summary>
    private static GoodPart[][] _parts;

    /// <summary>
    /// The parts of a good's model, each with its shape, place, size, colour and turn; all models
    /// are built once, on first use.
    /// </summary>
    public static IReadOnlyList<GoodPart> Of(Good good) => (_parts ?? (_parts = Build()))[(int)good];

    /// <summary>
    /// The turn is left as default(Quaternion), with all four components zero, which is not
    /// Quaternion.Identity as used on the flower's head.
    /// </summary>
    private static GoodPart Box(float x, float y, float z, float w, float h, float d, (float R, float G, float B) colour)
        => new(BlockShape.Box, new Vector3(x, y, z), new Vector3(w, h, d), colour, default);

    /// <summary>
    /// This is like Box but takes any shape. Its turn is likewise the all-zero default.
    /// </summary>
    private static GoodPart Part(BlockShape shape, float x, float y, float z, float w, float h, float d, (float R, float G, float B) colour)
        => new(shape, new Vector3(x, y, z), new Vector3(w, h, d), colour, default);

    // A tool: the haft lying along X, followed by the parts of its head.
    private static GoodPart[] Tool(params GoodPart[] head)
    {
        // The haft is centred at the origin and 0.95 long, so it spans x −0.475 to 0.475. Head
        // parts near x 0.36 to 0.4 sit at its end.
        var haft = Part(BlockShape.CylinderX, 0, 0.1f, 0, 0.95f, 0.08f, 0.08f, Wood);
        // The haft always comes first, and the head parts follow in the order they were given. An
        // empty head leaves only the haft.
        var all = new GoodPart[1 + head.Length];
        all[0] = haft;
        Array.Copy(head, 0, all, 1, head.Length);
        return all;
    }

    // An edged piece lying along X, spread across Z from `from` to `to`, its edge turned toward `to`.
    private static GoodPart Edge(float x, float y, float from, float to, float length, float thick,
        (float R, float G, float B) colour) => new(
        BlockShape.GableX,
        new Vector3(x, y, (from + to) / 2),
        new Vector3(length, MathF.Abs(to - from), thick),
        colour,
        to > from ? EdgeSouth : EdgeNorth);

    /// <summary>
    /// The point runs along X from `from` to `to`, with its apex toward +X. The size's Y is to −
    /// from without an absolute value, so `to` must exceed `from`. For the spear, 0.39 to 0.52
    /// centres the point at 0.455 with a length of 0.13.
    /// </summary>
    private static GoodPart Tip(float from, float to, float y, float z, float thick, float wide,
        (float R, float G, float B) colour) => new(
        BlockShape.Pyramid,
        new Vector3((from + to) / 2, y, z),
        new Vector3(thick, to - from, wide),
        colour,
        PointEast);

    /// <summary>
    /// A spike spans Z from `from` to `to` and is centred between them, turned to point toward
    /// `to`. Either direction works because the length takes the absolute value. On the spade,
    /// spike i stands at x = −0.28 + 0.08·i, so the ten spikes run from x −0.28 to 0.44.
    /// </summary>
    private static GoodPart Spike(float x, float y, float from, float to, float thick,
        (float R, float G, float B) colour) => new(
        BlockShape.GableZ,
        new Vector3(x, y, (from + to) / 2),
        new Vector3(thick, MathF.Abs(to - from), thick),
        colour,
        to > from ? PointSouth : PointNorth);

    // Unworked stone: a plain grey block.
    private static GoodPart[] RoughBlock() => [Box(0, 0.22f, 0, 0.84f, 0.44f, 0.5f, Grey)];

    // A flower: the stalk along X with two leaves on it, and at its end a tilted head of two rings
    // of petals round a dark centre.
    private static GoodPart[] Flower()
    {
        var green = (0.3f, 0.52f, 0.2f);
        var petal = (0.98f, 0.8f, 0.1f);
        var studs = (0.93f, 0.62f, 0.06f);
        var centreDisc = (0.32f, 0.2f, 0.1f);
        var list = new List<GoodPart>
        {
            Part(BlockShape.CylinderX, -0.26f, 0.06f, 0, 0.5f, 0.06f, 0.06f, green),
            new(BlockShape.Pyramid, new Vector3(-0.22f, 0.08f, 0.13f), new Vector3(0.16f, 0.26f, 0.03f), green,
                Quaternion.CreateFromYawPitchRoll(0.5f, MathF.PI / 2, 0)),
            new(BlockShape.Pyramid, new Vector3(-0.02f, 0.08f, -0.12f), new Vector3(0.14f, 0.22f, 0.03f), green,
                Quaternion.CreateFromYawPitchRoll(-0.6f, -MathF.PI / 2, 0)),
        };

        // The flower's head, tilted a little, stands at the end of the stalk; `reach` is how long a
        // petal is.
        var tip = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, -0.35f);
        // The head stands at x 0.1, just past the stalk's end. The stalk is centred at −0.26 and
        // is 0.5 long, so it reaches x −0.01.
        var centre = new Vector3(0.1f, 0.26f, 0);
        // The offset is turned by the head's tilt and then moved to the head's centre. The part's
        // own turn is applied after the tilt (tip * turn), so every piece leans with the head.
        GoodPart OnHead(BlockShape shape, Vector3 at, Vector3 size, (float R, float G, float B) colour, Quaternion turn)
            => new(shape, centre + Vector3.Transform(at, tip), size, colour, tip * turn);

        // This disc sits 0.04 below the head's centre and is wider (0.4) than the centre disc
        // (0.36), so its edge shows under the petals.
        list.Add(OnHead(BlockShape.Cylinder, new Vector3(0, -0.04f, 0), new Vector3(0.4f, 0.05f, 0.4f),
            green, Quaternion.Identity));
        // Two rings of 14 petals each make 28 pyramids, placed after the three stalk parts and the
        // base disc.
        for (int ring = 0; ring < 2; ring++)
        {
            for (int petals = 0; petals < 14; petals++)
            {
                // Ring 1 is shifted half a petal step, 2π·0.5/14 ≈ 0.224 rad, so its petals fall
                // between those of ring 0 rather than behind them.
                float around = MathF.PI * 2 * (petals + ring * 0.5f) / 14;
                float reach = ring == 0 ? 0.22f : 0.19f;
                // This is the distance from the head's centre to the middle of a petal, so every
                // petal's inner end sits 0.17 out. Ring 0 gives 0.22/2 + 0.17 = 0.28 and ring 1
                // gives 0.19/2 + 0.17 = 0.265.
                float sticking = reach / 2 + 0.17f;
                // The sine places a petal along Z and the cosine along X, so around = 0 points the
                // first petal of ring 0 along +X.
                var (s, c) = MathF.SinCos(around);
                // Square to its own direction and lifted off the turn; the long way is up to it.
                var standing =
                    Quaternion.CreateFromAxisAngle(new Vector3(s, 0, -c), MathF.PI / 2 - (ring == 0 ? 0.22f : 0.05f)) *
                    Quaternion.CreateFromAxisAngle(Vector3.UnitY, -around);
                list.Add(OnHead(BlockShape.Pyramid,
                    new Vector3(c * sticking, ring == 0 ? 0.02f : -0.01f, s * sticking),
                    new Vector3(0.025f, reach, 0.11f), ring == 0 ? petal : studs, standing));
            }
        }
        // The centre disc and the dome are at the head's centre, 0.045 apart, and are narrower
        // than the petals' inner ends at 0.17. The rings therefore show all round them.
        list.Add(OnHead(BlockShape.Cylinder, Vector3.Zero, new Vector3(0.36f, 0.04f, 0.36f), centreDisc, Quaternion.Identity));
        list.Add(OnHead(BlockShape.Dome, new Vector3(0, 0.045f, 0), new Vector3(0.3f, 0.06f, 0.3f), (0.22f, 0.13f, 0.07f), Quaternion.Identity));
        return list.ToArray();
    }

    // A strung bow: the staff in eight straight pieces along its curve, thinning toward the tips,
    // a leather grip at the middle and the string across the tips.
    private static GoodPart[] BowShape()
    {
        var staff = new List<GoodPart>();
        for (int joint = 0; joint < 8; joint++)
        {
            // Eight pieces split t from −1 to 1 into steps of 0.25; piece 0 runs from −1 to −0.75
            // and piece 7 from 0.75 to 1.
            float from = -1f + 2f * joint / 8;
            float to = -1f + 2f * (joint + 1) / 8;
            var (x0, z0) = StaffAt(from);
            var (x1, z1) = StaffAt(to);
            // This is the straight distance between the piece's two ends on the curve, measured in
            // the XZ plane.
            float length = MathF.Sqrt((x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0));
            // This is how far the piece's middle lies from the bow's centre, 0 to 1. It drives the
            // thinning: piece 3 (−0.25 to 0) gives 0.125, so its thickness is 0.07 − 0.035·0.125 ≈
            // 0.066. Piece 0 gives 0.875, so its thickness is ≈ 0.039.
            float across = MathF.Abs(from + to) / 2;
            float thick = 0.07f - 0.035f * across;
            // Each piece is drawn 8% longer than its chord, so neighbouring pieces overlap and no
            // gap opens at the bends.
            staff.Add(new GoodPart(BlockShape.Box, new Vector3((x0 + x1) / 2, 0.05f, (z0 + z1) / 2),
                new Vector3(length * 1.08f, thick, thick), Wood,
                Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.Atan2(-(z1 - z0), x1 - x0))));
        }

        // The grip sits at the middle of the staff, where StaffAt(0) gives z = −0.24 + 0.1 =
        // −0.14.
        staff.Add(Box(0, 0.05f, StaffAt(0).Z, 0.14f, 0.085f, 0.085f, Leather));
        // The string runs across the tips, where StaffAt(1) gives x ±0.47 and z 0.05, so a width
        // of 0.94 spans tip to tip.
        staff.Add(Box(0, 0.05f, StaffAt(1).Z, 0.94f, 0.012f, 0.012f, White));
        return staff.ToArray();
    }

    // A point on the bow's staff, t running from -1 to 1 tip to tip: x along the bow, z the bend
    // of it, which turns back a little toward the tips.
    internal static (float X, float Z) StaffAt(float t)
        => (t * 0.47f, -0.24f * (1 - t * t) - 0.05f * MathF.Max(0, MathF.Abs(t) - 0.78f) / 0.22f + 0.1f);

    // A whole beast: its body, its head and its four legs, in the colour its rules give it, the
    // head and legs a shade darker.
    private static GoodPart[] Animal(Beast beast)
    {
        // The beast's colour comes from its rules, so a change there recolours the carried model
        // too.
        var (r, g, b) = BeastRules.Of(beast).Model.Color;
        // The head and legs are 70% of the body colour in each channel; for example, (1, 0.5, 0)
        // becomes (0.7, 0.35, 0).
        var dark = (r * 0.7f, g * 0.7f, b * 0.7f);
        return
        [
            Box(-0.06f, 0.5f, 0, 0.76f, 0.36f, 0.4f, (r, g, b)), // the body stands on its legs
            Box(0.38f, 0.66f, 0, 0.26f, 0.26f, 0.26f, dark),     // the head at its forequarters
            Box(-0.28f, 0.16f, -0.12f, 0.1f, 0.32f, 0.1f, dark), // the far hind leg
            Box(-0.28f, 0.16f, 0.12f, 0.1f, 0.32f, 0.1f, dark),  // the near hind leg
            Box(0.22f, 0.16f, -0.12f, 0.1f, 0.32f, 0.1f, dark),  // the far fore leg
            Box(0.22f, 0.16f, 0.12f, 0.1f, 0.32f, 0.1f, dark),   // the near fore leg
        ];
    }

    // A lump of ground: the rock and the vein of the richer kind showing in it.
    private static GoodPart[] Lumps((float R, float G, float B) rock, (float R, float G, float B) vein) =>
    [
        Box(-0.14f, 0.19f, 0.06f, 0.52f, 0.38f, 0.46f, rock),     // the lump
        Box(0.26f, 0.13f, -0.14f, 0.36f, 0.26f, 0.34f, rock),     // a second, lower lump beside it
        Box(0.02f, 0.48f, 0, 0.34f, 0.22f, 0.3f, rock),           // a piece lying on top
        Box(-0.16f, 0.4f, 0.16f, 0.16f, 0.06f, 0.16f, vein),      // the show of the richer kind in it
        Box(0.3f, 0.27f, -0.1f, 0.14f, 0.05f, 0.16f, vein),       // a second, on the lower lump
        Box(0.04f, 0.6f, -0.04f, 0.16f, 0.05f, 0.12f, vein),      // a third, on the piece on top
    ];

    // A pile of bars: two side by side and one laid on top.
    private static GoodPart[] Bars((float R, float G, float B) metal) =>
    [
        Box(-0.02f, 0.09f, -0.16f, 0.8f, 0.18f, 0.26f, metal), // the near bar
        Box(0.02f, 0.09f, 0.16f, 0.8f, 0.18f, 0.26f, metal),   // the far bar
        Box(0, 0.27f, 0, 0.8f, 0.18f, 0.26f, metal),           // the one laid on top
    ];

    // A pail in the hand: the staves upright, the rim band and what it holds near the top.
    private static GoodPart[] Pail((float R, float G, float B) staves, (float R, float G, float B) holds) =>
    [
        Part(BlockShape.Cylinder, 0, 0.3f, 0, 0.62f, 0.6f, 0.62f, staves),
        Part(BlockShape.Cylinder, 0, 0.6f, 0, 0.52f, 0.04f, 0.52f, holds),
    ];

    // A sack in the hand, with the gathering of a mouth at the top.
    private static GoodPart[] SackOf((float R, float G, float B) cloth, (float R, float G, float B) holds) =>
    [
        Part(BlockShape.Cylinder, 0, 0.28f, 0, 0.62f, 0.56f, 0.62f, cloth),
        Part(BlockShape.Dome, 0, 0.64f, 0, 0.62f, 0.16f, 0.62f, cloth),
        Part(BlockShape.Dome, 0, 0.75f, 0, 0.36f, 0.14f, 0.36f, holds),
    ];

    // A joint of meat: two rounded lumps of `flesh` and the bone sticking out of one end.
    private static GoodPart[] Joint(
        (float R, float G, float B) flesh) =>
    [
        Part(BlockShape.Dome, -0.11f, 0.38f, 0, 0.88f, 0.76f, 0.96f, flesh),
        Part(BlockShape.Dome, 0.2f, 0.27f, 0, 0.5f, 0.54f, 0.56f, flesh),
        Part(BlockShape.CylinderX, 0.4f, 0.26f, 0, 0.3f, 0.16f, 0.16f, White),
        Part(BlockShape.Box, 0.5f, 0.26f, 0, 0.1f, 0.24f, 0.24f, White),
    ];

    private static GoodPart[][] Build()
    {
        // There is one slot per Good value from 0 to 35, and Of indexes this array by the good's
        // number. A good must therefore number below 36, and any of those without a case gets the
        // magenta cube.
        var all = new GoodPart[Goods.Count][];
        // The loop fills slots by casting the index to Good, so the order of the slots follows the
        // numbers of the goods.
        for (int i = 0; i < all.Length; i++)
            all[i] = ShapeOf((Good)i);
        return all;
    }

    /// <summary>
    /// Each call builds fresh arrays. Build calls it once per good, and the results are kept from
    /// then on.
    /// </summary>
    internal static GoodPart[] ShapeOf(Good good)
        => good switch
        {
            // A length of timber lying along X, bark round it and the pale cut wood at both ends.
            Good.Log => [
                Part(BlockShape.CylinderX, 0f, 0.2f, 0f, 1f, 0.4f, 0.4f, Bark),
                Part(BlockShape.CylinderX, 0f, 0.2f, 0f, 1.02f, 0.28f, 0.28f, PaleWood),
            ],
            // A flat board lying along X, the paler inner wood showing at its ends.
            Good.Plank => [
                Box(0, 0.045f, 0, 1f, 0.09f, 0.4f, PaleWood),
                Box(0, 0.045f, 0, 1.006f, 0.07f, 0.36f, (0.94f, 0.84f, 0.62f)),
            ],
            Good.Stone => RoughBlock(),
            // A hatchet: the steel head at the end of the haft.
            Good.Axe => Tool(Box(0.36f, 0.14f, 0, 0.22f, 0.28f, 0.44f, Steel)),
            // A hoe: a socket at the haft's end and a blade edged out from it along Z.
            Good.Scythe => Tool(
                Box(0.36f, 0.1f, 0.03f, 0.2f, 0.11f, 0.14f, DarkGrey),
                Edge(0.36f, 0.1f, 0.08f, 0.42f, 0.34f, 0.1f, Steel)),
            // A steel bar with a wooden grip at one end and ten teeth standing out along it.
            Good.Saw => [
                Box(0.08f, 0.04f, -0.05f, 0.8f, 0.025f, 0.2f, Steel),
                Box(-0.4f, 0.07f, 0, 0.16f, 0.12f, 0.34f, Wood),
                .. Enumerable.Range(0, 10)
                    .Select(i => Spike(-0.28f + i * 0.08f, 0.04f, 0.05f, 0.14f, 0.07f, Steel)),
            ],
            // A pick: a socket at the haft's end and a spike out from it to each side.
            Good.Pickaxe => Tool(
                Box(0.4f, 0.1f, 0, 0.12f, 0.12f, 0.16f, DarkGrey),
                Spike(0.4f, 0.1f, 0.06f, 0.48f, 0.11f, Steel),
                Spike(0.4f, 0.1f, -0.06f, -0.48f, 0.11f, Steel)),
            // A haft with a small wooden peg through it and a steel blade out along Z at its end.
            Good.Hammer => Tool(
                Box(-0.1f, 0.1f, 0.07f, 0.05f, 0.05f, 0.14f, Wood),
                new GoodPart(BlockShape.Pyramid, new Vector3(0.42f, 0.1f, 0.26f), new Vector3(0.14f, 0.52f, 0.03f),
                    Steel, PointSouth)),
            // A pale rod along X, a white line off its end and a red bob on the line.
            Good.FishingPole => [
                Box(0, 0.06f, 0, 1f, 0.05f, 0.05f, PaleWood),
                Box(0.46f, 0.06f, 0.2f, 0.02f, 0.02f, 0.4f, White),
                Box(0.46f, 0.08f, 0.4f, 0.1f, 0.1f, 0.1f, (0.85f, 0.2f, 0.15f)),
            ],
            Good.Grain => SackOf(Sack, (0.93f, 0.8f, 0.28f)),
            Good.Flour => SackOf(White, (1f, 1f, 0.97f)),
            Good.Water => Pail(Wood, (0.3f, 0.56f, 0.92f)),
            // A loaf, three scores across its top.
            Good.Bread => [
                Part(BlockShape.Dome, 0f, 0.19f, 0f, 0.9f, 0.38f, 0.5f, (0.78f, 0.52f, 0.26f)),
                Box(-0.18f, 0.37f, 0f, 0.05f, 0.03f, 0.3f, (0.93f, 0.8f, 0.55f)),
                Box(0.02f, 0.38f, 0f, 0.05f, 0.03f, 0.32f, (0.93f, 0.8f, 0.55f)),
                Box(0.22f, 0.37f, 0f, 0.05f, 0.03f, 0.3f, (0.93f, 0.8f, 0.55f)),
            ],
            // A blue-grey body along X, a fin at one end and a dark spot near the other.
            Good.Fish => [
                Part(BlockShape.CylinderX, -0.06f, 0.14f, 0, 0.7f, 0.26f, 0.14f, (0.56f, 0.7f, 0.8f)),
                Part(BlockShape.Pyramid, 0.4f, 0.14f, 0, 0.2f, 0.28f, 0.06f, (0.4f, 0.54f, 0.66f)),
                Box(-0.3f, 0.18f, 0.07f, 0.05f, 0.05f, 0.02f, Black),
            ],
            Good.Cattle => Animal(Beast.Cattle),
            Good.Horse => Animal(Beast.Horse),
            Good.Goat => Animal(Beast.Goat),
            Good.Meat => Joint((0.82f, 0.3f, 0.3f)),
            Good.CookedMeat => Joint((0.52f, 0.27f, 0.13f)),
            Good.Coal => Lumps(Black, (0.22f, 0.22f, 0.24f)),
            Good.IronOre => Lumps(DarkGrey, (0.72f, 0.36f, 0.22f)),
            Good.GoldOre => Lumps(DarkGrey, GoldColor),
            Good.Iron => Bars(Steel),
            Good.Gold => Bars(GoldColor),
            // A blade lying along X: two edged halves, the point, a gold guard, a leather grip and
            // a gold pommel.
            Good.Sword => [
                Edge(0.07f, 0.05f, 0f, 0.065f, 0.62f, 0.035f, Steel),
                Edge(0.07f, 0.05f, 0f, -0.065f, 0.62f, 0.035f, Steel),
                Tip(0.38f, 0.5f, 0.05f, 0, 0.035f, 0.13f, Steel),
                Box(-0.26f, 0.05f, 0, 0.05f, 0.06f, 0.32f, GoldColor),
                Part(BlockShape.CylinderX, -0.37f, 0.05f, 0, 0.18f, 0.06f, 0.06f, Leather),
                Box(-0.47f, 0.05f, 0, 0.05f, 0.08f, 0.08f, GoldColor),
            ],
            Good.Bow => BowShape(),
            // A flat mat, a paler piece laid on it.
            Good.Hide => [
                Box(0, 0.04f, 0, 0.92f, 0.07f, 0.7f, (0.72f, 0.55f, 0.38f)),
                Box(0, 0.09f, 0, 0.66f, 0.04f, 0.46f, (0.86f, 0.76f, 0.62f)),
            ],
            // A round with a golden domed top.
            Good.Honey => [
                Part(BlockShape.Cylinder, 0, 0.24f, 0, 0.56f, 0.48f, 0.56f, (0.8f, 0.62f, 0.3f)),
                Part(BlockShape.Dome, 0, 0.54f, 0, 0.6f, 0.14f, 0.6f, (0.96f, 0.72f, 0.12f)),
            ],
            // A log lying along X, two bands of bark round it.
            Good.Mead => [
                Part(BlockShape.CylinderX, 0, 0.33f, 0, 0.84f, 0.6f, 0.6f, Wood),
                Part(BlockShape.CylinderX, -0.24f, 0.33f, 0, 0.07f, 0.64f, 0.64f, Bark),
                Part(BlockShape.CylinderX, 0.24f, 0.33f, 0, 0.07f, 0.64f, 0.64f, Bark),
            ],
            // A pale wooden keg, white near the top.
            Good.MaresMilk => Pail(PaleWood, White),
            // A leather pouch, its neck tied shut with a white string.
            Good.FermentedMilk => [
                Part(BlockShape.Dome, 0, 0.25f, 0, 0.62f, 0.5f, 0.56f, Leather),
                Part(BlockShape.Cylinder, 0, 0.58f, 0, 0.16f, 0.18f, 0.16f, Leather),
                Part(BlockShape.Cylinder, 0, 0.69f, 0, 0.2f, 0.05f, 0.2f, White),
            ],
            // A flat dish, its darker hollow in the middle and a wooden stick standing at its side.
            Good.Snare => [
                Part(BlockShape.Cylinder, 0, 0.05f, 0, 0.7f, 0.09f, 0.7f, (0.76f, 0.66f, 0.42f)),
                Part(BlockShape.Cylinder, 0, 0.06f, 0, 0.44f, 0.1f, 0.44f, (0.5f, 0.42f, 0.26f)),
                Box(0.3f, 0.2f, 0, 0.07f, 0.4f, 0.07f, Wood),
            ],
            Good.Sunflower => Flower(),
            // A clay jar with a pointed lid and a golden knob on it.
            Good.Oil => [
                Part(BlockShape.Cylinder, 0, 0.24f, 0, 0.5f, 0.48f, 0.5f, Clay),
                Part(BlockShape.Cone, 0, 0.58f, 0, 0.5f, 0.22f, 0.5f, Clay),
                Part(BlockShape.Cylinder, 0, 0.72f, 0, 0.18f, 0.12f, 0.18f, (0.86f, 0.76f, 0.16f)),
            ],
            // A fired clay pot with a flame burning out of its top.
            Good.FirePot => [
                Part(BlockShape.Dome, 0f, 0.36f, 0f, 0.56f, 0.3f, 0.56f, Clay),
                Part(BlockShape.Cylinder, 0f, 0.11f, 0f, 0.56f, 0.22f, 0.56f, Clay),
                Box(0f, 0.58f, 0f, 0.07f, 0.16f, 0.07f, (1f, 0.62f, 0.12f)),
            ],
            _ => [Box(0, 0.3f, 0, 0.6f, 0.6f, 0.6f, (1f, 0f, 1f))],
        };
}
