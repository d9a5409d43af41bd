using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core
{
    /// <summary>
    /// The town's structures, authored as boxes, cylinders, cones, domes,
    /// gables and pyramids. Every part is generated from the footprint and
    /// height the rules own, so no kind of building has geometry of its own.
    /// </summary>
    public static class BuildingBlocks
    {
        /// <summary>
        /// Every door and gate is one size whatever the building; where the wall
        /// is lower, the door is cut down to fit it.
        /// </summary>
        public const float DoorHeight = 19f;

        public const float DoorWidth = 9f;
        public const float Slab = 1.2f;

        /// <summary>How far the slab a finished building stands on reaches
        /// outside its walls.</summary>
        public const float SlabMargin = 2.4f;

        /// <summary>
        /// The share of its footprint, on each axis, that a large stronghold is
        /// drawn in.
        /// </summary>
        public const float LargeTowerGirth = 0.72f;

        /// <summary>How far a builder stands back from the wall face it works on.</summary>
        public const float BuilderReach = 4.2f;

        private static readonly Dictionary<(BuildingType, Faction), Block[]> FinishedBlocks = new();

        private static readonly Dictionary<(BuildingType, Faction), (float, float, float, float)> Bodies = new();

        /// <summary>
        /// The footprint bounds of a building in local space, cached per type and
        /// faction: the centre and the width and depth the parts are laid out in.
        /// </summary>
        public static (float X, float Z, float Width, float Depth) Body(BuildingType type, Faction faction)
        {
            // Both caches are guarded by their own dictionary lock, so concurrent callers build
            // each entry once; the lock is held across the whole computation, including the calls
            // into the rules.
            lock (Bodies)
            {
                if (Bodies.TryGetValue((type, faction), out var cached)) return cached;
                var anchor = new HexCoord(0, 0);
                // Anchored at the origin with no turn, so the bounds come out in the building's
                // own local space and can be reused wherever it stands.
                var cells = BuildingRules.SolidBody(type, faction, anchor, 0);
                // A kind with no solid body falls back to its whole footprint, so the bounds are
                // never taken over an empty set unless the footprint is empty too.
                if (cells.Count == 0) cells = BuildingRules.Footprint(type, faction, anchor, 0).ToList();
                var west = float.MaxValue;
                var east = float.MinValue;
                var north = float.MaxValue;
                var south = float.MinValue;
                foreach (var cell in cells)
                {
                    var (x, z) = HexLayout.Center(cell);
                    // Row depth is scaled by 1.0825317 before the bounds are taken; the width and
                    // depth margins below are added after this scaling.
                    var depth = z * Ground3D.DepthScale;
                    west = Math.Min(west, x);
                    east = Math.Max(east, x);
                    north = Math.Min(north, depth);
                    south = Math.Max(south, depth);
                }
                var centre = (west + east) / 2f;
                // A centre offset under 10 units is folded into the width instead of moving the
                // centre: the centre is pinned to 0 and the width shrinks by twice the offset. For
                // example, cells spanning -20 to 30 give a centre of 5, so the result keeps X at 0
                // with a width of 50 - 10 + 14 = 54. An offset of 10 or more is kept as the
                // centre.
                var keptCentre = Math.Abs(centre) < 10f ? Math.Abs(centre) : 0f;
                var value = (keptCentre > 0f ? 0f : centre,
                    (north + south) / 2f,
                    (east - west) - 2f * keptCentre + 14f,
                    (south - north) + 13.856406f);
                // The assignment stores the value and returns it, so the next call is a cache hit.
                return Bodies[(type, faction)] = value;
            }
        }

        /// <summary>How tall a building's main mass is authored.</summary>
        public static float HeightOf(BuildingType type)
        {
            if (type == BuildingType.Castle) return 80f;
            if (type == BuildingType.LargeTower) return 60f;
            if (type == BuildingType.SmallTower) return 48f;
            if (type == BuildingType.Watchtower) return 46f;
            // Mines are checked before the size table, so their height never depends on their
            // size.
            if (BuildingRules.IsMine(type)) return 24f;
            return BuildingRules.Size(type) switch
            {
                BuildingSize.Large => 42f,
                BuildingSize.Medium => 36f,
                BuildingSize.Small => 30f,
                _ => 5f,
            };
        }

        /// <summary>The finished structure, ready to be positioned wherever the
        /// town puts it and rotated in 60-degree steps.</summary>
        public static IReadOnlyList<Block> Finished(BuildingType type, Faction faction)
        {
            // The array is built once per kind and faction and then shared. Callers must treat the
            // returned list as read-only, because every later caller gets the same instance.
            lock (FinishedBlocks)
            {
                if (!FinishedBlocks.TryGetValue((type, faction), out var cached))
                    FinishedBlocks[(type, faction)] = cached = Build(type, faction).ToArray();
                return cached;
            }
        }

        /// <summary>
        /// What a world pick lands on: the shown building whose parts the given
        /// ray enters nearest within reach, or none. Every part is tested as an
        /// axis-aligned box in the building's own turned space.
        /// </summary>
        public static ClientBuilding Pick(ClientWorld world, Vector3 origin, Vector3 direction,
            float reach)
        {
            // A near-zero direction cannot be normalised, so it picks nothing rather than
            // producing NaNs.
            if (direction.LengthSquared() < 1e-12f) return null;
            direction = Vector3.Normalize(direction);
            ClientBuilding nearest = null;
            var site = new List<Block>();
            // Buildings are visited in id order so a tie in entry distance always goes to the same
            // building. A later building only wins when it is strictly nearer, because the test is
            // entry < reach.
            foreach (var building in world.Buildings.Values.OrderBy(b => b.Id))
            {
                if (!world.Shows(building)) continue;
                var ground = Ground3D.At(building.Tile, world.Map);
                var relative = ground - origin;
                var along = Vector3.Dot(relative, direction);
                // A coarse cull before any part test. The bulge is (footprint reach + 2) * 20 +
                // 100, so a reach of 1 gives 160 units of slack, both along the ray and as its
                // distance off the ray. A tall part can sit well above the ground point this is
                // measured from, which is why the slack is so wide.
                var bulge = (BuildingRules.FootprintReach(building.Type, building.Faction) + 2) * 20f + 100f;
                if (along < -bulge || along > reach + bulge) continue;
                if ((relative - direction * along).LengthSquared() > bulge * bulge) continue;
                IReadOnlyList<Block> parts;
                // Placeholders and expansions never use the growing shell; they are always tested
                // with their finished parts, even while they are sites.
                if (!building.IsSite || building.Type == BuildingType.Pile
                    || BuildingRules.IsExpansion(building.Type))
                    parts = Finished(building.Type, building.Faction);
                else
                {
                    // One list is reused for every site, so its contents are only valid until the
                    // next site replaces them.
                    site.Clear();
                    Site(building.Type, building.Faction, building.ProgressFraction, site);
                    parts = site;
                }
                // The ray is turned into the building's own local space once,
                // rather than turning every part onto the ground.
                var originLocal = Unturned(origin - ground, building.Turn);
                var directionLocal = Unturned(direction, building.Turn);
                foreach (var part in parts)
                {
                    var low = new Vector3(part.X - part.Width / 2f, part.Base, part.Z - part.Depth / 2f);
                    var high = new Vector3(part.X + part.Width / 2f, part.Base + part.Height,
                        part.Z + part.Depth / 2f);
                    // Shrinking reach to each hit makes every later part and building need a
                    // nearer entry to win. It also tightens the cull above for the buildings still
                    // to come.
                    if (Enters(originLocal, directionLocal, low, high) is { } entry && entry < reach)
                    {
                        nearest = building;
                        // reach is the caller's argument, reused here as the best distance so far.
                        reach = entry;
                    }
                }
            }
            return nearest;
        }

        /// <summary>A local point turned about the pivot by the given number of
        /// 60-degree steps.</summary>
        public static Vector3 Turned(Vector3 local, int turn)
        {
            // Positive steps turn X towards Z. Unturned applies the negative step, which is the
            // inverse rotation.
            var (sine, cosine) = MathF.SinCos(turn * MathF.PI / 3f);
            return new Vector3(local.X * cosine - local.Z * sine, local.Y,
                local.X * sine + local.Z * cosine);
        }

        private static Vector3 Unturned(Vector3 world, int turn) => Turned(world, -turn);

        /// <summary>When a ray enters an axis-aligned box, the slab method.</summary>
        private static float? Enters(Vector3 origin, Vector3 direction, Vector3 low, Vector3 high)
        {
            // near starts at 0, so a ray whose origin is inside the box reports an entry of 0, and
            // a box entirely behind the origin fails.
            float near = 0f;
            float far = float.MaxValue;
            for (var axis = 0; axis < 3; axis++)
            {
                var start = axis switch { 0 => origin.X, 1 => origin.Y, _ => origin.Z };
                var through = axis switch { 0 => direction.X, 1 => direction.Y, _ => direction.Z };
                var floor = axis switch { 0 => low.X, 1 => low.Y, _ => low.Z };
                var ceiling = axis switch { 0 => high.X, 1 => high.Y, _ => high.Z };
                // A ray parallel to this axis can only hit if its origin already lies between the
                // two planes; dividing by the tiny component would overflow.
                if (Math.Abs(through) < 1e-9f)
                {
                    if (start < floor || start > ceiling) return null;
                    continue;
                }
                var a = (floor - start) / through;
                var b = (ceiling - start) / through;
                // a and b may come in either order when the direction component is negative, which
                // is why Min and Max are taken.
                near = Math.Max(near, Math.Min(a, b));
                far = Math.Min(far, Math.Max(a, b));
                if (near > far) return null;
            }
            return near;
        }

        /// <summary>
        /// Only parts resting exactly on the slab top, in wall, stone or roof paint, count as
        /// structural. The exact float compare only holds because parts are authored with Slab
        /// itself as their base; a part based on Slab + 0 computed another way, or lifted by even a
        /// fraction, drops out of slabs, site shells and builder spots.
        /// </summary>
        private static bool Structural(Block block) => block.Base == Slab &&
            block.Paint is BlockPaint.Wall or BlockPaint.Stone or BlockPaint.Roof;

        /// <summary>A flat slab under every structural part, wider than it by the
        /// margin on each side.</summary>
        private static IEnumerable<Block> Slabs(IEnumerable<Block> blocks, BlockPaint paint, float margin) =>
            blocks.Where(Structural).Select(block => new Block(block.X, block.Z, 0f,
                block.Width + 2f * margin, Slab, block.Depth + 2f * margin, paint, BlockShape.Box));

        /// <summary>
        /// These slabs come from the finished parts, whose own ground slabs are based at 0 and so
        /// are not structural. That keeps them from producing slabs of their own.
        /// </summary>
        public static IEnumerable<Block> Foundations(BuildingType type, Faction faction) =>
            Slabs(Finished(type, faction), BlockPaint.Foundation, SlabMargin);

        /// <summary>
        /// A construction shell at its current progress: the foundations and a
        /// grown version of every structural part (bottom held), in wall paint,
        /// with scaffold poles at the corners of any building above small size.
        /// </summary>
        public static void Site(BuildingType type, Faction faction, float progress, List<Block> into)
        {
            var parts = Finished(type, faction);
            // The foundations are added first, so they sit below the shell in the list order too.
            into.AddRange(Foundations(type, faction));
            // Grows from mostly foundation, so the builder visibly begins on it.
            var scale = 0.12f + 0.63f * Math.Clamp(progress, 0f, 1f);
            var top = 0f;
            foreach (var part in parts)
                if (Structural(part))
                {
                    into.Add(part with { Height = part.Height * scale, Paint = BlockPaint.Wall });
                    // The scaffold height uses the unscaled part heights, so the poles stand the
                    // same at every progress.
                    top = Math.Max(top, part.Height);
                }
            // Small and smaller buildings get no scaffold.
            if (BuildingRules.Size(type) <= BuildingSize.Small) return;
            // Outline measures the finished parts' ground slabs, so the poles stand at the slab
            // corners, not at the wall corners.
            var (centreX, centreZ, width, depth) = Outline(parts);
            var reach = top + 4f;
            // Scaffold legs stand at the corners of the ground slab, above the
            // finished building's height.
            for (var corner = 0; corner < 4; corner++)
                into.Add(new Block(centreX + (corner % 2 == 0 ? -0.5f : 0.5f) * width,
                    centreZ + (corner < 2 ? -0.5f : 0.5f) * depth, 0, 1.4f, reach, 1.4f,
                    BlockPaint.Pole, BlockShape.Box));
        }

        /// <summary>The arrow tower's lookout: a point on top of its watch deck.</summary>
        public static Vector3 WatchPost(Faction faction)
        {
            var parts = Finished(BuildingType.Watchtower, faction);
            // This takes the first part in trim paint. The watch deck is the first trim the arrow
            // tower yields after its ground slabs, so reordering the tower's parts moves the
            // lookout.
            var gallery = parts.First(block => block.Paint == BlockPaint.Trim);
            // Offset 2.5 in X and 3 in Z from the deck centre, on its top surface.
            return new Vector3(gallery.X + 2.5f, gallery.Base + gallery.Height, gallery.Z + 3f);
        }

        /// <summary>The mine cart's two stops in the building's own local space:
        /// in front of the shaft head, and behind the ore heap where it tips.</summary>
        public static ((float X, float Z) CarFull, (float X, float Z) CarTip) MineCart(BuildingType type, Faction faction)
        {
            var parts = Finished(type, faction);
            // This takes the first dark part and the first ore part in the finished list. For a
            // mine those are the shaft head and the lower ore heap, because the hall only uses
            // dark paint on other kinds. The cart stop lies 3.6 in front of the shaft head, and
            // the tip 3.2 behind the heap.
            var car = parts.First(block => block.Paint == BlockPaint.Dark);
            var ore = parts.First(block => block.Paint == BlockPaint.Ore);
            return ((car.X, car.Z + car.Depth / 2f + 3.6f), (ore.X, ore.Z - ore.Depth / 2f - 3.2f));
        }

        /// <summary>
        /// Where a builder stands to work on a building: in front of one face of
        /// one of its structural parts, picked by the seed, and facing it.
        /// </summary>
        public static (float X, float Z, float Facing) BuilderSpot(BuildingType type, Faction faction, int seed)
        {
            var walls = Finished(type, faction).Where(Structural).ToList();
            // A building with no structural parts gets the origin, facing 0.
            if (walls.Count == 0) return (0, 0, 0);
            // The first spot that stands clear of every structural part, tested
            // as an ellipse for cylinders and as a box for everything else.
            var spot = default((float, float, float));
            // Up to 24 tries. If none is clear, the last candidate is returned anyway, so the
            // result can still overlap a part.
            for (var step = 0u; step < 24; step++)
            {
                // A multiplicative hash on the seed and step, with a shift-xor to mix high bits
                // down, so nearby seeds and steps pick unrelated faces, parts and offsets.
                uint salt = ((uint)seed + step * 7919u) * 2654435761u;
                salt ^= salt >> 15;
                spot = Spot(walls, salt);
                const float clear = 3.9f;
                if (!walls.Any(b =>
                    {
                        // Each part's half-size is widened by the clearance, so a point counts as
                        // blocked when it is inside that enlarged box, or inside the enlarged
                        // ellipse for a cylinder.
                        var dx = (spot.Item1 - b.X) / (b.Width / 2f + clear);
                        var dz = (spot.Item2 - b.Z) / (b.Depth / 2f + clear);
                        if (b.Shape != BlockShape.Cylinder)
                            return Math.Abs(dx) < 1f && Math.Abs(dz) < 1f;
                        return dx * dx + dz * dz < 1f;
                    })) break;
            }
            return spot;
        }

        private static (float, float, float) Spot(List<Block> blocks, uint hash)
        {
            // The hash is split into fields: the low bits pick the face, bits from 3 up pick the
            // part, and bits 9 to 16 pick the offset along the face.
            var face = (int)(hash % 4);
            var wall = blocks[(int)((hash >> 3) % (uint)blocks.Count)];
            // The offset is kept within plus or minus 0.4 of the part's span, away from its
            // corners.
            var along = ((float)((hash >> 9) & 255) / 255f - 0.5f) * 0.8f;
            // Faces 0 and 1 lie across Z (the builder moves along X); faces 2 and 3 lie across X.
            var faceX = face < 2;
            var posX = faceX ? wall.X + along * wall.Width : wall.Z + along * wall.Depth;
            // The outermost face, on the chosen side, of every part spanning the
            // point decides where the builder stands; a cylinder's face follows
            // its curve.
            var outermost = float.NaN;
            foreach (var part in blocks)
            {
                var span = faceX ? posX - part.X : posX - part.Z;
                var reach = (faceX ? part.Width : part.Depth) / 2f;
                // The chosen part spans the point itself, so at least one part always qualifies
                // and outermost is never left NaN.
                if (Math.Abs(span) > reach) continue;
                var half = (faceX ? part.Depth : part.Width) / 2f;
                if (part.Shape == BlockShape.Cylinder)
                    half *= MathF.Sqrt(1 - (span / reach) * (span / reach));
                var mass = faceX ? part.Z : part.X;
                var edge = face % 2 == 0 ? mass - half : mass + half;
                // The first qualifying edge is kept, then only edges further out on the chosen
                // side replace it: lower for even faces, higher for odd ones.
                if (!float.IsNaN(outermost) && (face % 2 == 0 ? edge >= outermost : edge <= outermost)) continue;
                outermost = edge;
            }
            // The builder stands BuilderReach outside that outermost edge.
            var posZ = face % 2 == 0 ? outermost - BuilderReach : outermost + BuilderReach;
            return face switch
            {
                0 => (posX, posZ, 0),
                1 => (posX, posZ, MathF.PI),
                2 => (posZ, posX, MathF.PI / 2),
                _ => (posZ, posX, -MathF.PI / 2),
            };
        }

        /// <summary>The bounds of a part list's ground slabs.</summary>
        private static (float X, float Z, float Width, float Depth) Outline(IReadOnlyList<Block> blocks)
        {
            // Only ground-painted blocks count. A list without one returns infinite or NaN bounds,
            // so this is only called with finished parts.
            var west = float.MaxValue;
            var east = float.MinValue;
            var north = float.MaxValue;
            var south = float.MinValue;
            foreach (var block in blocks)
                if (block.Paint == BlockPaint.Ground)
                {
                    west = Math.Min(west, block.X - block.Width / 2f);
                    east = Math.Max(east, block.X + block.Width / 2f);
                    north = Math.Min(north, block.Z - block.Depth / 2f);
                    south = Math.Max(south, block.Z + block.Depth / 2f);
                }
            return ((west + east) / 2f, (north + south) / 2f, east - west, south - north);
        }

        private static IEnumerable<Block> Build(BuildingType type, Faction faction)
        {
            var parts = Parts(type, faction).ToList();
            // The ground slabs come first in the list, before the parts they sit under.
            return Slabs(parts, BlockPaint.Ground, SlabMargin).Concat(parts);
        }

        /// <summary>
        /// A round walled building with a trim ring, a conical roof and a small
        /// top, optionally with a framed door on its front.
        /// </summary>
        private static IEnumerable<Block> Tent(float x, float z, float round, float wall, float cone, bool door)
        {
            yield return new Block(x, z, Slab, round, wall, round, BlockPaint.Wall, BlockShape.Cylinder);
            // The trim ring sits 2.2 below the wall top and is 0.9 wider than the wall.
            yield return new Block(x, z, Slab + wall - 2.2f, round + 0.9f, 1.8f, round + 0.9f,
                BlockPaint.Trim, BlockShape.Cylinder);
            // The roof overhangs by the slab margin and starts at the wall top.
            yield return new Block(x, z, Slab + wall, round + SlabMargin, cone, round + SlabMargin,
                BlockPaint.Roof, BlockShape.Cone);
            yield return new Block(x, z, Slab + wall + cone * 0.78f, round * 0.2f, cone * 0.3f, round * 0.2f,
                BlockPaint.Dark, BlockShape.Cylinder);
            if (!door) yield break;
            // The door is cut down to leave at least 2.6 of wall above it. A wall under 2.6 would
            // give a negative height.
            var high = Math.Min(DoorHeight, wall - 2.6f);
            // The frame is set 0.6 in from the front of the round wall and the door 0.2 in, so the
            // door stands in front of its frame.
            yield return new Block(x, z + round / 2f - 0.6f, Slab, DoorWidth + 2.6f, high + 1.3f, 1.6f,
                BlockPaint.Trim, BlockShape.Box);
            yield return new Block(x, z + round / 2f - 0.2f, Slab, DoorWidth, high, 1.6f,
                BlockPaint.Door, BlockShape.Box);
        }

        /// <summary>
        /// A stronghold: a round keep with corner posts and a conical cap for the
        /// player, a slab-sided keep with domed corner drums for an enemy, and a
        /// square keep with pyramid-capped corners for anyone else - each with side
        /// wings on the larger variants, a gate at the front and an owner banner.
        /// </summary>
        private static IEnumerable<Block> Stronghold(BuildingType type, Faction faction,
            float x, float z, float width, float depth, float height)
        {
            var player = faction == Faction.Forest;
            var enemy = faction == Faction.Steppe;
            var small = type == BuildingType.SmallTower;
            var front = z + depth / 2f;
            var top = Slab + height;
            // The keep is sized a little in from the footprint and set back.
            var keepWidth = width * (small ? 0.62f : 0.55f);
            var keepDepth = depth * 0.60f;
            var keepZ = z - depth * 0.12f;
            // The castle's two side wings stand nearly as tall as the keep; the
            // other variants' a lower pair.
            var wing = type == BuildingType.Castle ? height * 0.7f : height * 0.45f;
            var wingX = width * 0.36f;
            var wingWidth = width * 0.24f;
            // The front gate stands lower than the keep.
            var gate = height * 0.42f;
            // The door stays at least 1 below the gate's top.
            var doorHigh = Math.Min(DoorHeight, gate - 1f);

            if (player)
            {
                // A round keep with a slimmer upper storey.
                var round = Math.Min(keepWidth, keepDepth * 1.15f);
                var upper = round * 0.74f;
                var waist = height * 0.55f;
                // Lower keep then a slimmer upper one, with trim at the junction
                // and under the top.
                yield return new Block(x, keepZ, Slab, round, waist, round, BlockPaint.Stone, BlockShape.Cylinder);
                yield return new Block(x, keepZ, Slab + waist, upper, height - waist, upper,
                    BlockPaint.Stone, BlockShape.Cylinder);
                yield return new Block(x, keepZ, Slab + waist - 4f, round + Slab, 2.6f, round + Slab,
                    BlockPaint.Trim, BlockShape.Cylinder);
                yield return new Block(x, keepZ, top - 3.6f, upper + Slab, 2.2f, upper + Slab,
                    BlockPaint.Trim, BlockShape.Cylinder);
                // Four corner posts carrying a conical cap.
                for (var corner = 0; corner < 4; corner++)
                    yield return new Block(x + (corner % 2 == 0 ? -0.33f : 0.33f) * upper,
                        keepZ + (corner < 2 ? -0.33f : 0.33f) * upper,
                        top, 1.1f, 23f, 1.1f, BlockPaint.Pole, BlockShape.Box);
                // The cap sits on top of the 23-high corner posts.
                yield return new Block(x, keepZ, top + 23f, upper + 6f, upper * 0.42f, upper + 6f,
                    BlockPaint.Roof, BlockShape.Cone);
                yield return new Block(x, keepZ, top + 23f + upper * 0.3f, upper * 0.2f, upper * 0.16f,
                    upper * 0.2f, BlockPaint.Dark, BlockShape.Cylinder);
                if (!small)
                {
                    // Each wing drum is the smaller of the wing share and 62% of the keep.
                    var drum = Math.Min(wingWidth, round * 0.62f);
                    // The two side wings, each capped like the keep.
                    foreach (var side in new[] { -1f, 1f })
                    {
                        yield return new Block(x + side * wingX, keepZ, Slab, drum, wing, drum,
                            BlockPaint.Stone, BlockShape.Cylinder);
                        yield return new Block(x + side * wingX, keepZ, Slab + wing - 3.6f,
                            drum + 1f, 2.2f, drum + 1f,
                            BlockPaint.Trim, BlockShape.Cylinder);
                        yield return new Block(x + side * wingX, keepZ, Slab + wing, drum + 3.5f,
                            drum * 0.55f, drum + 3.5f, BlockPaint.Roof, BlockShape.Cone);
                    }
                }
                // The gatehouse with its trim band, framed door and door.
                yield return new Block(x, front - depth * 0.16f, Slab, width * 0.36f, gate, depth * 0.3f,
                    BlockPaint.Stone, BlockShape.Box);
                yield return new Block(x, front - depth * 0.16f, Slab + gate - 3.6f,
                    width * 0.36f + 1f, 2.2f, depth * 0.3f + 1f, BlockPaint.Trim, BlockShape.Box);
                yield return new Block(x, front - depth * 0.01f - 0.5f, Slab, DoorWidth + 2.6f, doorHigh + 1.3f, 1.5f,
                    BlockPaint.Trim, BlockShape.Box);
                yield return new Block(x, front - depth * 0.01f, Slab, DoorWidth, doorHigh, 1.5f,
                    BlockPaint.Door, BlockShape.Box);
                // A tall mast through the cap, with the owner's banner near its
                // head and a small cone on top.
                var mast = 23f + upper * 0.42f + 12f;
                yield return new Block(x, keepZ, top, Slab, mast, Slab, BlockPaint.Pole, BlockShape.Box);
                yield return new Block(x + 4.5f, keepZ, top + mast - 7f, 8f, 5f, 0.8f, BlockPaint.Owner, BlockShape.Box);
                yield return new Block(x, keepZ, top + mast, 2.6f, 3.4f, 2.6f, BlockPaint.Dark, BlockShape.Cone);
                yield break;
            }

            if (enemy)
            {
                // A slab-sided keep with domed corner drums, a central domed drum
                // and a banner mast above it.
                yield return new Block(x, keepZ, Slab, keepWidth, height, keepDepth, BlockPaint.Stone, BlockShape.Box);
                // A broader base course under the keep.
                yield return new Block(x, keepZ, Slab, keepWidth + 4f, height * 0.16f, keepDepth + 4f,
                    BlockPaint.Stone, BlockShape.Box);
                // A projecting trim belt just under the top.
                yield return new Block(x, keepZ, top - 7f, keepWidth + 1f, 2.6f, keepDepth + 1f,
                    BlockPaint.Trim, BlockShape.Box);
                // Corner drums, each topped with a dome.
                for (var corner = 0; corner < 4; corner++)
                {
                    var cornerX = x + (corner % 2 == 0 ? -0.5f : 0.5f) * keepWidth;
                    var cornerZ = keepZ + (corner < 2 ? -0.5f : 0.5f) * keepDepth;
                    yield return new Block(cornerX, cornerZ, Slab, 7f, height + 3f, 7f,
                        BlockPaint.Stone, BlockShape.Cylinder);
                    yield return new Block(cornerX, cornerZ, top + 3f, 8.4f, 4.6f, 8.4f,
                        BlockPaint.Trim, BlockShape.Dome);
                }
                // A central drum capped by a broader dome.
                var drum = keepDepth * 0.36f;
                yield return new Block(x, keepZ, top, drum, 4f, drum, BlockPaint.Stone, BlockShape.Cylinder);
                yield return new Block(x, keepZ, top + 4f, drum + 1.6f, drum * 0.62f, drum + 1.6f,
                    BlockPaint.Roof, BlockShape.Dome);
                // The larger variants' side wings either side of the keep.
                if (!small)
                    foreach (var side in new[] { -1f, 1f })
                    {
                        yield return new Block(x + side * wingX, keepZ, Slab, wingWidth, wing, keepDepth * 0.8f,
                            BlockPaint.Stone, BlockShape.Box);
                        yield return new Block(x + side * wingX, keepZ, Slab + wing - 5f,
                            wingWidth + 1f, 2.2f, keepDepth * 0.8f + 1f, BlockPaint.Trim, BlockShape.Box);
                        // A rounded cap on each wing, like the towers'.
                        yield return new Block(x + side * wingX, keepZ, Slab + wing, wingWidth * 0.86f,
                            wingWidth * 0.45f, wingWidth * 0.86f, BlockPaint.Roof, BlockShape.Dome);
                    }
                // The low gatehouse with its framed door.
                yield return new Block(x, front - depth * 0.16f, Slab,
                    width * 0.36f, gate, depth * 0.3f, BlockPaint.Wall, BlockShape.Box);
                // The enemy gate frame is 14 wide and at most 6 taller than the door, but always
                // 0.6 under the gate's top.
                yield return new Block(x, front - depth * 0.01f - 0.5f, Slab, 14f, Math.Min(gate - 0.6f, doorHigh + 6f), 1.5f,
                    BlockPaint.Trim, BlockShape.Box);
                yield return new Block(x, front - depth * 0.01f, Slab, DoorWidth, doorHigh, 1.5f, BlockPaint.Door, BlockShape.Box);
                // A slim banner mast standing on the central dome.
                var mastBase = top + 4f + (drum * 0.62f) - 1f;
                yield return new Block(x, keepZ, mastBase, Slab, 15f, Slab, BlockPaint.Pole, BlockShape.Box);
                yield return new Block(x + 4.5f, keepZ, mastBase + 9f, 8f, 5f, 0.8f, BlockPaint.Owner, BlockShape.Box);
                yield break;
            }

            // A square keep, its four corners rising above the walls with
            // pyramid caps.
            yield return new Block(x, keepZ, Slab, keepWidth, height, keepDepth, BlockPaint.Stone, BlockShape.Box);
            for (var corner = 0; corner < 4; corner++)
            {
                // The corner turrets are inset by 3 so they stand on the keep's top.
                var cornerX = x + (corner % 2 == 0 ? -0.5f : 0.5f) * (keepWidth - 3f);
                var cornerZ = keepZ + (corner < 2 ? -0.5f : 0.5f) * (keepDepth - 3f);
                yield return new Block(cornerX, cornerZ, top, 4.5f, 4f, 4.5f, BlockPaint.Stone, BlockShape.Box);
                yield return new Block(cornerX, cornerZ, top + 4f, 5.6f, 11f, 5.6f,
                    BlockPaint.Trim, BlockShape.Pyramid);
            }
            // A belt course just under the top of the keep.
            yield return new Block(x, keepZ, top - 8f, keepWidth + 3.4f, 5f, keepDepth + 3.4f,
                BlockPaint.Trim, BlockShape.Box);
            yield return new Block(x, front - depth * 0.16f, Slab, width * 0.36f, gate, depth * 0.3f, BlockPaint.Wall, BlockShape.Box);
            if (!small)
                foreach (var side in new[] { -1f, 1f })
                {
                    yield return new Block(x + side * wingX, keepZ, Slab, wingWidth, wing, keepDepth * 0.8f,
                        BlockPaint.Stone, BlockShape.Box);
                    yield return new Block(x + side * wingX, keepZ, Slab + wing - 6f,
                        wingWidth + SlabMargin, 3.6f, keepDepth * 0.8f + SlabMargin, BlockPaint.Trim, BlockShape.Box);
                }
            // The plain door in the gatehouse.
            yield return new Block(x, front - depth * 0.01f, Slab, DoorWidth, doorHigh, 1.5f,
                BlockPaint.Door, BlockShape.Box);
            // The owner's banner on a pole on the keep.
            yield return new Block(x, keepZ, top, Slab, 16f, Slab, BlockPaint.Pole, BlockShape.Box);
            yield return new Block(x + 4.5f, keepZ, top + 10f, 8f, 5f, 0.8f, BlockPaint.Owner, BlockShape.Box);
        }

        private static IEnumerable<Block> Parts(BuildingType type, Faction faction)
        {
            // A fixed hash of kind and faction. Every variation below comes from it, so a given
            // kind and faction always looks the same.
            var seed = (uint)type * 2654435761u + (uint)faction * 40503u;
            // Each index multiplies the seed by a different odd number and takes bits 8 to 15,
            // giving a value from 0 to 1 in steps of 1/255.
            float Hm(int which) => ((uint)(seed * (which * 2 + 3)) >> 8 & 255) / 255f;

            var (x, z, width, depth) = Body(type, faction);
            var height = HeightOf(type);
            bool player = faction == Faction.Forest, enemy = faction == Faction.Steppe;

            if (type == BuildingType.Pile)
            {
                // A small pile of posts marking the plot.
                yield return new Block(-3f, 0f, 0f, 6f, 4.5f, 6f, BlockPaint.Pole, BlockShape.Box);
                yield return new Block(3.5f, 1.5f, 0f, 5f, 3.5f, 5f, BlockPaint.Pole, BlockShape.Box);
                yield return new Block(-1f, -1f, 4.5f, 4.5f, 3.5f, 4.5f, BlockPaint.Pole, BlockShape.Box);
                yield break;
            }

            // The expansion slots: a walled block with a flat roof, east or west
            // of the centre.
            if (BuildingRules.IsExpansion(type))
            {
                // Expansions ignore the body entirely. They are authored at fixed positions ±16
                // from the centre and based at 0, so they get no slab either.
                var slot = type == BuildingType.Stables ? 16f : -16f;
                yield return new Block(slot, -4, 0, 11, type == BuildingType.Stables ? 9f : 6f, 9f,
                    BlockPaint.Wall, BlockShape.Box);
                yield return new Block(slot, -4, type == BuildingType.Stables ? 9f : 6f, 12, 2, 10,
                    BlockPaint.Roof, BlockShape.Box);
                yield break;
            }

            var front = z + depth / 2f;

            if (MilitaryRules.IsMilitary(type))
            {
                if (type == BuildingType.LargeTower)
                {
                    // The large stronghold is drawn in a narrower box, pushed
                    // towards the front of its footprint.
                    z += depth * (1f - LargeTowerGirth) / 2f;
                    var (girthWidth, girthDepth) = (width * LargeTowerGirth, depth * LargeTowerGirth);
                    (depth, width) = (girthDepth, girthWidth);
                }
                foreach (var block in Stronghold(type, faction, x, z, width, depth, height))
                    yield return block;
                yield break;
            }

            if (type == BuildingType.Watchtower)
            {
                // A square shaft under a wide watch deck, with corner posts
                // carrying a faction-shaped cap, a banner and a door.
                var post = 9f;
                // The shaft fills 72% of the tower height, reusing the stronghold girth share, and
                // the deck sits on top of it.
                var deck = Slab + height * LargeTowerGirth;
                yield return new Block(x, z, Slab, post, height * LargeTowerGirth, post,
                    player || enemy ? BlockPaint.Stone : BlockPaint.Wall, BlockShape.Box);
                yield return new Block(x, z, deck, 15f, 1.6f, 15f, BlockPaint.Trim, BlockShape.Box);
                for (var corner = 0; corner < 4; corner++)
                    yield return new Block(x + (corner % 2 == 0 ? -6.6f : 6.6f), z + (corner < 2 ? -6.6f : 6.6f),
                        deck + 1.6f, 1f, 21f, 1f, BlockPaint.Pole, BlockShape.Box);
                // The cap sits on the 21-high posts, plus the deck's 1.6 thickness.
                yield return new Block(x, z, deck + 22.6f, 18f, 7f, 18f, BlockPaint.Roof,
                    player ? BlockShape.Cone : enemy ? BlockShape.Dome : BlockShape.Pyramid);
                yield return new Block(x + 5.2f, z, deck + 29f, 0.8f, 9f, 0.8f, BlockPaint.Pole, BlockShape.Box);
                yield return new Block(x + 8.4f, z, deck + 34f, 6f, 3.6f, 0.7f, BlockPaint.Owner, BlockShape.Box);
                // The tower door keeps the full door height, whatever the shaft height.
                yield return new Block(x, z + post / 2f - 0.3f, Slab, Math.Min(DoorWidth, 6f), DoorHeight, Slab,
                    BlockPaint.Door, BlockShape.Box);
                yield break;
            }

            if (BuildingRules.IsMine(type))
            {
                // A hall west of the shaft head, faction-shaped, then the shaft
                // with its headframe, the ore heap and the hall's door.
                var mineWidth = width * (0.48f + 0.16f * Hm(1));
                var mineDepth = depth * (0.55f + 0.2f * Hm(2));
                var mineHeight = height * (0.85f + 0.3f * Hm(3));
                var mineX = x - width * 0.14f;
                if (player)
                {
                    var round = Math.Min(mineWidth, mineDepth);
                    // The player's hall is round, so width and depth are made equal. The door
                    // placement later uses that shared value.
                    mineWidth = mineDepth = round;
                    yield return new Block(mineX, z, Slab, round, mineHeight * 0.7f, round,
                        BlockPaint.Wall, BlockShape.Cylinder);
                    yield return new Block(mineX, z, Slab + mineHeight * 0.7f - 1.6f, round + 0.8f, 1.6f, round + 0.8f,
                        BlockPaint.Trim, BlockShape.Cylinder);
                    yield return new Block(mineX, z, Slab + mineHeight * 0.7f, round + 2f, mineHeight * 0.3f + 2f,
                        round + 2f, BlockPaint.Roof, BlockShape.Cone);
                }
                else
                {
                    yield return new Block(mineX, z, Slab, mineWidth, mineHeight, mineDepth,
                        BlockPaint.Wall, BlockShape.Box);
                    if (enemy)
                    {
                        yield return new Block(mineX, z, Slab + mineHeight, mineWidth + Slab, 1.8f, mineDepth + Slab,
                            BlockPaint.Wall, BlockShape.Box);
                        var dome = Math.Min(mineWidth, mineDepth) * 0.6f;
                        yield return new Block(mineX, z, Slab + mineHeight + 1.8f, dome, dome * 0.5f, dome,
                            BlockPaint.Roof, BlockShape.Dome);
                    }
                    else
                        yield return new Block(mineX, z, Slab + mineHeight, mineWidth + SlabMargin,
                            Math.Min(mineWidth, mineDepth) * 0.5f, mineDepth + SlabMargin, BlockPaint.Roof,
                            mineWidth >= mineDepth ? BlockShape.GableX : BlockShape.GableZ);
                }
                var shaftX = x + width * 0.3f;
                yield return new Block(shaftX, z, Slab, 7f, 7f, 7f, BlockPaint.Dark, BlockShape.Box);
                yield return new Block(shaftX - 3.5f, z, Slab, 1.4f, 30f, 1.4f, BlockPaint.Pole, BlockShape.Box);
                yield return new Block(shaftX + 3.5f, z, Slab, 1.4f, 30f, 1.4f, BlockPaint.Pole, BlockShape.Box);
                // The headframe beam is based at 30, just under the tops of the 1.2-based, 30-tall
                // posts.
                yield return new Block(shaftX, z, 30f, 10f, 1.6f, 2.4f, BlockPaint.Pole, BlockShape.Box);
                yield return new Block(shaftX, front - depth * 0.16f, Slab, 6f, 3.2f, 5f, BlockPaint.Ore, BlockShape.Box);
                yield return new Block(shaftX + 1f, front - depth * 0.16f, 4.4f, 3.4f, 2.2f, 3f,
                    BlockPaint.Ore, BlockShape.Box);
                yield return new Block(mineX, z + mineDepth / 2f, Slab, Math.Min(DoorWidth, mineWidth * 0.6f),
                    Math.Min(DoorHeight, mineHeight * (player ? 0.65f : 0.9f)), Slab, BlockPaint.Door, BlockShape.Box);
                yield break;
            }

            // Every other building: a main wing and a lower side wing, their
            // sizes and sides varied by the seed, dressed by faction, with a
            // chimney for furnace work and the owner's flag at the back.
            var mainLeft = Hm(0) < 0.5f;
            var split = 0.56f + 0.2f * Hm(1);
            var mainWidth = width * split * 0.94f;
            var sideWidth = width * (1f - split) * 0.94f;
            var mainX = x + (mainLeft ? -1 : 1) * (width * 0.47f - mainWidth / 2f);
            var sideX = x + (mainLeft ? 1 : -1) * (width * 0.47f - sideWidth / 2f);
            var mainDepth = depth * (0.78f + 0.16f * Hm(2));
            var mainHeight = height * (0.85f + 0.3f * Hm(3)) * (player ? 0.88f : 1f);
            var sideDepth = depth * (0.5f + 0.3f * Hm(4));
            var sideHeight = mainHeight * (0.45f + 0.25f * Hm(5));
            var sideZ = z + (Hm(6) < 0.5f ? -1 : 1) * (depth * 0.47f - sideDepth / 2f);
            var recipe = ProductionRules.For(type);
            var chimney = recipe is { Style: WorkStyle.Workshop };
            // Math.Clamp(value, min, max): the door is placed as close to x = 0 as it can be while
            // staying within the main wing, with 1 unit of margin. A wing narrower than DoorWidth
            // + 2 makes min exceed max, and Math.Clamp throws on that.
            var doorX = Math.Clamp(0f, mainX - mainWidth / 2f + DoorWidth / 2f + 1f,
                mainX + mainWidth / 2f - DoorWidth / 2f - 1f);

            if (player)
            {
                // A round hall, and a smaller round annex where the room allows.
                var round = Math.Min(Math.Max(mainWidth, width * 0.6f), depth * 0.96f) * (0.84f + 0.16f * Hm(1));
                // The round hall is clamped towards x = 0 while staying inside the body width.
                var roundX = Math.Clamp(0f, x - width / 2f + round / 2f, x + width / 2f - round / 2f);
                var wall = Math.Max(21.5f, mainHeight * 0.72f) + 3f * Hm(3);
                var cone = round * (0.2f + 0.12f * Hm(5));
                foreach (var block in Tent(roundX, z, round, wall, cone, true))
                    yield return block;
                var rest = width - round;
                var annex = Math.Min(rest * 0.92f, depth * 0.62f) * (0.8f + 0.2f * Hm(4));
                // The annex is added only if it has room for at least 14. When it is added,
                // sideHeight is raised to the annex's full height; that value places the flag
                // further down.
                if (annex >= 14f)
                {
                    // The annex goes on whichever side of the hall has more room.
                    var annexX = roundX - (x - width / 2f) > x + width / 2f - roundX
                        ? x - width / 2f + annex / 2f
                        : x + width / 2f - annex / 2f;
                    var annexZ = z + (Hm(6) < 0.5f ? -1 : 1) * (depth * 0.47f - annex / 2f);
                    foreach (var block in Tent(annexX, annexZ, annex, wall * 0.62f, annex * 0.26f, false))
                        yield return block;
                    sideHeight = wall * 0.62f + annex * 0.26f;
                }
                if (chimney)
                    yield return new Block(roundX, z, Slab + wall + cone, round * 0.07f, 5f + 4f * Hm(8),
                        round * 0.07f, BlockPaint.Dark, BlockShape.Cylinder);
            }
            else if (enemy)
            {
                // Flat-topped wings with a domed main roof, a framed gate and a
                // lookout on the side wing.
                var top = Slab + mainHeight;
                yield return new Block(mainX, z, Slab, mainWidth, mainHeight, mainDepth, BlockPaint.Wall, BlockShape.Box);
                yield return new Block(sideX, sideZ, Slab, sideWidth, sideHeight, sideDepth, BlockPaint.Wall, BlockShape.Box);
                yield return new Block(mainX, z, top - 3.4f, mainWidth + 0.5f, 1.4f, mainDepth + 0.5f,
                    BlockPaint.Trim, BlockShape.Box);
                yield return new Block(mainX, z, top, mainWidth + Slab, 1.8f, mainDepth + Slab,
                    BlockPaint.Wall, BlockShape.Box);
                var dome = Math.Min(mainWidth, mainDepth) * 0.62f;
                yield return new Block(mainX, z, top + 1.8f, dome, dome * 0.5f, dome, BlockPaint.Roof, BlockShape.Dome);
                yield return new Block(mainX, z, top + 1.8f + dome * 0.5f - 0.4f, 1f, 3f, 1f,
                    BlockPaint.Trim, BlockShape.Box);
                yield return new Block(sideX, sideZ, Slab + sideHeight, sideWidth + 1f, 1.6f, sideDepth + 1f,
                    BlockPaint.Wall, BlockShape.Box);
                // The gate is capped at 24, and at 1 under the wall top.
                var gateHeight = Math.Min(mainHeight - 1f, 24f);
                yield return new Block(doorX, z + mainDepth / 2f + 0.3f, Slab, 14f, gateHeight, 1.4f,
                    BlockPaint.Trim, BlockShape.Box);
                yield return new Block(doorX, z + mainDepth / 2f + 0.6f, Slab, DoorWidth,
                    Math.Min(DoorHeight, gateHeight - 2.5f), 1.4f, BlockPaint.Door, BlockShape.Box);
                var towerX = sideX + (Hm(7) - 0.5f) * sideWidth * 0.4f;
                var towerTop = Math.Max(mainHeight + 9f, sideHeight + 14f);
                yield return new Block(towerX, sideZ, Slab + sideHeight, 5.4f, towerTop - sideHeight, 5.4f,
                    BlockPaint.Wall, BlockShape.Box);
                yield return new Block(towerX, sideZ, Slab + towerTop - 5f, 5.8f, 3.2f, 3.4f,
                    BlockPaint.Dark, BlockShape.Box);
                yield return new Block(towerX, sideZ, Slab + towerTop - 5f, 3.4f, 3.2f, 5.8f,
                    BlockPaint.Dark, BlockShape.Box);
                if (chimney)
                {
                    var stackX = mainX + (Hm(7) - 0.5f) * mainWidth * 0.5f;
                    var stackZ = z - mainDepth * 0.36f;
                    yield return new Block(stackX, stackZ, top, 3.6f, 7f + 4f * Hm(8), 3.6f,
                        BlockPaint.Stone, BlockShape.Box);
                    yield return new Block(stackX, stackZ, top + 7f + 4f * Hm(8), 4.4f, Slab, 4.4f,
                        BlockPaint.Dark, BlockShape.Box);
                }
            }
            else
            {
                // Gabled stone wings with buttresses, a spire or ridge, an
                // optional cupola, a porch over the door and windows beside it.
                var top = Slab + mainHeight;
                yield return new Block(mainX, z, Slab, mainWidth, mainHeight, mainDepth, BlockPaint.Stone, BlockShape.Box);
                yield return new Block(sideX, sideZ, Slab, sideWidth, sideHeight, sideDepth, BlockPaint.Wall, BlockShape.Box);
                yield return new Block(mainX, z, Slab, mainWidth + 1.4f, 3.2f, mainDepth + 1.4f,
                    BlockPaint.Stone, BlockShape.Box);
                yield return new Block(mainX, z, top - 2.2f, mainWidth + 0.9f, Slab, mainDepth + 0.9f,
                    BlockPaint.Stone, BlockShape.Box);
                for (var corner = 0; corner < 4; corner++)
                    yield return new Block(sideX + (corner % 2 == 0 ? -0.5f : 0.5f) * (sideWidth - 0.7f),
                        sideZ + (corner < 2 ? -0.5f : 0.5f) * (sideDepth - 0.7f), Slab, 1.5f, sideHeight, 1.5f,
                        BlockPaint.Trim, BlockShape.Box);
                yield return new Block(sideX, sideZ, Slab + sideHeight * 0.55f, sideWidth + 0.6f, 1.1f,
                    sideDepth + 0.6f, BlockPaint.Trim, BlockShape.Box);
                var alongX = mainWidth >= mainDepth;
                var roofHeight = Math.Min(mainWidth, mainDepth) * (0.74f + 0.14f * Hm(9));
                yield return new Block(mainX, z, top, mainWidth + 3f, roofHeight, mainDepth + 3f,
                    BlockPaint.Roof, alongX ? BlockShape.GableX : BlockShape.GableZ);
                yield return new Block(sideX, sideZ, Slab + sideHeight, sideWidth + SlabMargin,
                    Math.Min(sideWidth, sideDepth) * 0.68f, sideDepth + SlabMargin,
                    BlockPaint.Roof, alongX ? BlockShape.GableZ : BlockShape.GableX);
                // Buttresses along the long walls, skipping the inner bays of the
                // far wall when the roof runs along X.
                var length = alongX ? mainWidth : mainDepth;
                var bays = Math.Max(2, (int)(length / 15f));
                for (var bay = 0; bay <= bays; bay++)
                    foreach (var side in new[] { -1f, 1f })
                    {
                        // When the roof runs along X, the far (+Z) wall keeps only its end
                        // buttresses.
                        if (side > 0f && alongX && bay > 0 && bay < bays) continue;
                        // Bays are spread evenly along the wall, pulled in by the slab margin so
                        // the end posts stay near the corners.
                        var offset = ((float)bay / bays - 0.5f) * (length - SlabMargin);
                        var postX = alongX ? mainX + offset : mainX + side * (mainWidth / 2f + 1.1f);
                        var postZ = alongX ? z + side * (mainDepth / 2f + 1.1f) : z + offset;
                        var buttress = mainHeight * 0.78f;
                        yield return new Block(postX, postZ, Slab, alongX ? 2.2f : 3.2f, buttress,
                            alongX ? 3.2f : 2.2f, BlockPaint.Stone, BlockShape.Box);
                        yield return new Block(postX, postZ, Slab + buttress, 2.2f, mainHeight - buttress + 1.5f, 2.2f,
                            BlockPaint.Stone, BlockShape.Box);
                        yield return new Block(postX, postZ, top + 1.5f, 2.6f, 5.5f, 2.6f,
                            BlockPaint.Trim, BlockShape.Pyramid);
                    }
                if (Hm(10) < 0.62f)
                {
                    var spireX = mainX + (alongX ? (Hm(11) - 0.5f) * mainWidth * 0.4f : 0f);
                    var spireZ = z + (alongX ? 0f : (Hm(11) - 0.5f) * mainDepth * 0.4f);
                    yield return new Block(spireX, spireZ, top + roofHeight - 3.2f, 3.6f, 4.2f, 3.6f,
                        BlockPaint.Trim, BlockShape.Box);
                    yield return new Block(spireX, spireZ, top + roofHeight + 1f, 4.4f, 9f + 6f * Hm(12), 4.4f,
                        BlockPaint.Roof, BlockShape.Pyramid);
                }
                else
                    yield return new Block(mainX, z, top + roofHeight - 0.7f, alongX ? mainWidth + 5f : 1.5f, 1.5f,
                        alongX ? 1.5f : mainDepth + 5f, BlockPaint.Trim, BlockShape.Box);
                var cupola = Math.Min(sideWidth, sideDepth) * 0.42f;
                // The cupola sits on the side wing's gable, using the same 0.68 roof-height factor
                // so it rests near the ridge.
                if (cupola >= 4.5f && Hm(13) < 0.7f)
                {
                    var drumBase = Slab + sideHeight + Math.Min(sideWidth, sideDepth) * 0.68f - 1.6f;
                    yield return new Block(sideX, sideZ, drumBase, cupola, 3.4f, cupola,
                        BlockPaint.Stone, BlockShape.Cylinder);
                    yield return new Block(sideX, sideZ, drumBase + 3.4f, cupola * 1.3f, cupola * 0.75f, cupola * 1.3f,
                        BlockPaint.Roof, BlockShape.Dome);
                    yield return new Block(sideX, sideZ, drumBase + 3.4f + cupola * 0.66f, cupola * 0.34f,
                        cupola * 0.8f, cupola * 0.34f, BlockPaint.Roof, BlockShape.Cone);
                }
                if (chimney)
                {
                    var stackX = mainX + (Hm(7) - 0.5f) * mainWidth * 0.5f;
                    var stackZ = z - mainDepth * 0.25f;
                    yield return new Block(stackX, stackZ, top, 3.6f, roofHeight + 3f + 3f * Hm(8), 3.6f,
                        BlockPaint.Stone, BlockShape.Box);
                    yield return new Block(stackX, stackZ, top + roofHeight + 3f + 3f * Hm(8), 4.4f, Slab, 4.4f,
                        BlockPaint.Dark, BlockShape.Box);
                }
                var doorHigh = Math.Min(DoorHeight, mainHeight * 0.85f);
                var face = z + mainDepth / 2f;
                var porchWidth = 15f;
                // The porch always rises at least 3 above the main wall.
                var porchHeight = Math.Max(doorHigh + 9f, mainHeight + 3f);
                yield return new Block(doorX, face + 0.5f, Slab, porchWidth, porchHeight, 1.6f,
                    BlockPaint.Stone, BlockShape.Box);
                yield return new Block(doorX, face + 0.5f, Slab + porchHeight, porchWidth + 1.4f, porchWidth * 0.55f,
                    2.2f, BlockPaint.Roof, BlockShape.GableZ);
                yield return new Block(doorX, face + 0.5f, Slab + porchHeight + porchWidth * 0.5f, 1.6f, 3.2f, 1.6f,
                    BlockPaint.Trim, BlockShape.Pyramid);
                yield return new Block(doorX, face + 1f, Slab, 11.4f, doorHigh + Slab, Slab,
                    BlockPaint.Trim, BlockShape.Box);
                yield return new Block(doorX, face + 1f, Slab + doorHigh + Slab, 11.4f, 6.84f, Slab,
                    BlockPaint.Trim, BlockShape.GableZ);
                yield return new Block(doorX, face + 1.3f, Slab, DoorWidth, doorHigh, Slab,
                    BlockPaint.Door, BlockShape.Box);
                yield return new Block(doorX, face + 1.3f, Slab + doorHigh, DoorWidth, DoorWidth * 0.55f, Slab,
                    BlockPaint.Door, BlockShape.GableZ);
                foreach (var side in new[] { -1f, 1f })
                {
                    var windowX = doorX + side * (porchWidth / 2f + 4.5f);
                    // A window is dropped if it would come within 3.5 of the wing's end.
                    if (Math.Abs(windowX - mainX) > mainWidth / 2f - 3.5f) continue;
                    var sill = Slab + mainHeight * 0.3f;
                    var windowHeight = mainHeight * 0.4f;
                    yield return new Block(windowX, face + 0.15f, sill, 2.4f, windowHeight, 0.6f,
                        BlockPaint.Dark, BlockShape.Box);
                    yield return new Block(windowX, face + 0.15f, sill + windowHeight, 2.4f, 2.2f, 0.6f,
                        BlockPaint.Dark, BlockShape.GableZ);
                }
            }

            // The owner's flag on a pole at the back corner.
            var flagX = x + (mainLeft ? 1 : -1) * width * 0.42f;
            var flagZ = z - depth * 0.4f;
            yield return new Block(flagX, flagZ, Slab, 1f, sideHeight + 13f, 1f, BlockPaint.Pole, BlockShape.Box);
            yield return new Block(flagX + 3.2f, flagZ, sideHeight + 9.5f, 5.5f, 3.6f, 0.7f,
                BlockPaint.Owner, BlockShape.Box);
        }
    }
}
