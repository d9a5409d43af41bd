/*
 * Draws a 3D view of the game world each frame and steers the camera that orbits over it. The
 * camera methods change _orbit and some of them place the camera again straight away. Render
 * places the camera, syncs the terrain and sky, and rebuilds each static batch only when a version
 * counter changes, a timer runs out, or the visible ground leaves the area the batches were last
 * built for. Moving things, felling trees and deaths are batched again on every call, between each
 * batch's Begin and End. A tree's look comes from hashing its tile, so a tile gives the same tree
 * on every redraw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using Settlings.Client.Core;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
namespace Settlings.Client;

public partial class WorldView3D: Node3D, IGameView
{
    /// <summary>The four corners of what the camera shows of the ground, in the game's plane,
    /// held clear of the panels at the left and at the bottom of the screen.</summary>
    public Vector2[] Outline(ClientWorld world)
    {
        // The corners run clockwise from the top left of the screen area the side column and
        // bottom bar leave free. Each corner is projected with OnPlane at one height.
        var screen = ScreenSize;
        // That height is the orbit target's, not the height of each tile, so on hilly ground the
        // outline is only approximate.
        float ground = _orbit.Target.Y;
        return new[]
        {
            OnPlane(new Vector2(HudTheme.ColumnWidth, 0), ground), OnPlane(new Vector2(screen.X, 0), ground),
            OnPlane(new Vector2(screen.X, screen.Y - HudTheme.BarHeight), ground),
            OnPlane(new Vector2(HudTheme.ColumnWidth, screen.Y - HudTheme.BarHeight), ground)
        };
    }

    /// <summary>Centres the view on a point of the game's plane, keeping the angle and the distance.</summary>
    public void LookAt(ClientWorld world, Vector2 flat)
    {
        // The flat y goes onto the 3D z axis, scaled by Ground3D.DepthScale, and the height is set
        // to 0; Circle uses the same mapping.
        _orbit.Target = new System.Numerics.Vector3(flat.X, 0, flat.Y * Ground3D.DepthScale);
        PlaceCamera(world.Map);
    }

    /// <summary>Zooms towards or away from a place on the screen while leaving it by the cursor.</summary>
    public void ZoomAt(ClientWorld world, Vector2 screen, float factor)
    {
        // When no ground lies under the cursor, the zoom pivots on the current orbit target
        // instead.
        var ground = GroundUnder(world, screen);
        _orbit.ZoomAbout(ground.HasValue ? N(ground.Value) : _orbit.Target, factor, ScreenSize.Y);
        PlaceCamera(world.Map);
    }

    /// <summary>Moves by an offset the cursor has travelled, as much as the screen showed it.</summary>
    public void Drag(Vector2 pixels)
    {
        // Dividing by Zoom turns pixels into world units. The vertical part is also divided by
        // sin(pitch) because slanted ground is foreshortened: at a pitch of 0.5236 rad the sine is
        // 0.5, so 10 pixels at zoom 1 move the view 20 units.
        float zoom = Zoom;
        _orbit.Move(-pixels.X / zoom, pixels.Y / zoom / MathF.Sin(_orbit.Pitch));
    }

    /// <summary>Moves in the game's plane along the screen's axes, for the keyboard arrows.</summary>
    public void Move(Vector2 direction, float seconds)
    {
        // Scaling by seconds keeps the speed the same at any frame rate, and dividing by Zoom
        // keeps the speed on screen the same at any zoom. The signs match Drag's, with X kept and
        // Y negated.
        float step = PanSpeed * seconds / Zoom;
        _orbit.Move(direction.X * step, -direction.Y * step);
    }

    /// <summary>Turns the camera by the given angles.</summary>
    public void Turn(float yaw, float pitch) => _orbit.Turn(yaw, pitch);

    /// <summary>Sets the camera back to the angle the game opens on.</summary>
    public void ResetTurn() => _orbit.Reset();

    /// <summary>Circles the centre of the view round a tile, the more slowly the closer the camera is.</summary>
    public void Circle(ClientWorld world, HexCoord round, float speed, float seconds)
    {
        // _circled is an angle in radians. The /3000 cancels the radius of 3000 used below, so the
        // target moves speed/Zoom units per second along the circle: speed 300 at zoom 1 gives 0.1
        // rad each second.
        _circled += speed / Zoom / 3000 * seconds;
        var (x, y) = HexLayout.Center(round);
        // The offset is added after DepthScale is applied, so the circle stays round in 3D.
        _orbit.Target = new System.Numerics.Vector3(x + MathF.Cos(_circled) * 3000, 0,
            y * Ground3D.DepthScale + MathF.Sin(_circled) * 3000);
    }

    /// <summary>
    /// Gives tile centres as Vector2 points for the Rect2 tests against _staticArea and the cull
    /// rectangle.
    /// </summary>
    static Vector2 Flat(HexCoord tile) => WorldView.ToVector(HexLayout.Center(tile));
    static Vector3 Up(float by) => new(0, by, 0);

#region The world

    /// <summary>Draws the world from the centre of the view, at the heights it stands on.</summary>
    public void Render(ClientWorld world, float renderTick)
    {
        // Gives 0 when scatter is off or Zoom is below the threshold, otherwise 1 to 4 as Zoom
        // rises past it. Zoom = from gives 1, from + ScatterGrows/2 gives 3, and the value is
        // capped at 4.
        int Step(float from) => Scatter && Zoom >= from
            ? Math.Min(4, 1 + (int)((Zoom - from) / ScatterGrows * 4)) : 0;

        // A different world object clears the terrain and empties _staticArea, so the Encloses
        // test below fails and every static batch is rebuilt.
        if (!ReferenceEquals(world, _world))
        {
            _world = world;
            _terrain.Reset();
            _staticArea = default;
        }
        var map = world.Map;
        PlaceCamera(map);

        // The bounds are rebuilt only when the map object changes. For shapes other than Rows,
        // each row is shifted by half a tile, so the left edge reaches back by Height × TileWidth
        // / 2. Every batch, including the optional crowd, flora and herds, gets the same box with
        // margins.
        if (!ReferenceEquals(map, _boundsOf))
        {
            _boundsOf = map;
            float left = map.Shape == MapShape.Rows ? 0 : -map.Height * HexLayout.TileWidth / 2;
            var bound = new Aabb(new Vector3(left - 100f, -20, -100f),
                new Vector3(map.Width * HexLayout.TileWidth - left + 200f, 354.2f, map.Height * Ground3D.RowDepth + 200f));
            foreach (var series in new[] { _standing, _signs, _buildings, _figures, _marks, _dots, _fallen })
                series.Bounds = bound;
            _scatter.Bounds = bound;
            _buildingShapes.Bounds = bound;
            _props.Bounds = bound;
            if (_crowd != null)
                _crowd.Bounds = bound;
            foreach (var herd in _herds.Values)
                herd.Bounds = bound;
            if (_flora != null)
                _flora.Bounds = bound;
        }

        // The timestamps t0 to t5 bracket the stages that fill Timings.
        long t0 = Stopwatch.GetTimestamp();
        _terrain.Sync(world);
        _sky?.Sync(world);
        long t1 = Stopwatch.GetTimestamp();

        // The ground under the screen, with forty units on every side.
        Rect2 screen = GroundInView(world).Grow(40);

        // New ground heights make the static batches stale, so emptying _staticArea forces them to
        // be rebuilt.
        if (world.GroundVersion != _altitudeVersion)
        {
            _altitudeVersion = world.GroundVersion;
            _staticArea = default;
        }
        bool fresh = !_staticArea.Encloses(screen);              // the hull this frame reads on must hold

        // The area grows on every side by half its larger side: an 800 × 600 rectangle grows by
        // 400 to 1600 × 1400, so small pans reuse the batches.
        if (fresh)
            _staticArea = screen.Grow(Mathf.Max(screen.Size.X, screen.Size.Y) / 2);

        // Fish waters are only water tiles with fish that CutInHalf leaves alone. Rebuilding them
        // sets fresh so the static drawing picks them up.
        if (world.TerrainVersion != _fishTerrainVersion)
        {
            _fishTerrainVersion = world.TerrainVersion;
            _fishWaters.Clear();
            for (int index = 0; index < map.TileCount; index++)
                if (map.FishAt(index) > 0 && map.TerrainAt(index) == Terrain.Water)
                {
                    var tile = map.CoordOf(index);
                    if (!WorldView.CutInHalf(map, tile))
                        _fishWaters.Add((tile, map.FishAt(index)));
                }
            fresh = true;
        }

        // FindFelling must run before stand is worked out, because a change in which trees are
        // being felled is one reason to redraw the standing trees.
        bool fell = FindFelling(world, renderTick);
        int step = Step(LargeScatterFrom) * 8 + Step(SmallScatterFrom);
        bool stand = fresh || fell || world.TreesVersion != _treesVersion || world.Tick >= _nextTreeMatures;
        // && binds tighter than ||. A change of step alone redraws the scatter, including a drop
        // to 0 that clears it, while the other triggers count only when step is above 0.
        bool scattered = step != _scatterStep || step > 0 && (stand
            || world.TerrainVersion != _scatterTerrain || world.BuildingsVersion != _scatterBuildings
            || world.GroundVersion != _scatterGround || world.Tick >= _scatterAgain);
        // The bush growth runs from 0 to 1 in quarters of the large step.
        _bushGrown = Step(LargeScatterFrom) / 4f;
        if (stand || scattered)
        {
            _treesVersion = world.TreesVersion;
            DrawStanding(world);
        }
        if (scattered)
        {
            _scatterStep = step;
            _scatterTerrain = world.TerrainVersion;
            _scatterBuildings = world.BuildingsVersion;
            _scatterGround = world.GroundVersion;
            // While the world is regrowing, the scatter is redrawn at least every 140 ticks.
            // Otherwise int.MaxValue means the tick never triggers a redraw.
            _scatterAgain = world.Regrowing ? world.Tick + 140 : int.MaxValue;
            DrawScatter(world, _bushGrown, Step(SmallScatterFrom) / 4f);
        }
        long t2 = Stopwatch.GetTimestamp();

        if (fresh || world.MarkersVersion != _markersVersion || world.TerritoryVersion != _territoryVersion)
        {
            _markersVersion = world.MarkersVersion;
            _territoryVersion = world.TerritoryVersion;
            DrawSigns(world);
        }

        // a building that is remembered but goes in or out of sight changes the sum
        bool turned = false;
        // Each remembered building adds a term with 1 if it is shown and 2 if it is hidden. A
        // single building flipping between the two changes the sum by exactly 1.
        if (world.Sight.Version != _sightVersion)
        {
            _sightVersion = world.Sight.Version;
            long now = 0;
            foreach (var standing in world.Buildings.Values)
                if (world.LooksRemembered(standing))
                    now += standing.Id * 0x9E3779B1L + (world.Shows(standing) ? 1 : 2);
            turned = now != _outOfSight;
            _outOfSight = now;
        }

        // Only buildings inside _staticArea that are shown are drawn. DrawBuilding records the
        // models it uses in _modelsUsed, and the loop below frees the rest.
        if (fresh || turned || world.BuildingsVersion != _buildingsVersion)
        {
            _buildingsVersion = world.BuildingsVersion;
            _buildings.Begin();
            _buildingShapes.Begin();
            _modelsUsed.Clear();
            _yards.Clear();
            foreach (var standing in world.Buildings.Values)
                if (_staticArea.HasPoint(Flat(standing.Tile)) && world.Shows(standing))
                    DrawBuilding(world, standing);
            _buildings.End();
            _buildingShapes.End();
            _terrain.SetYards(_yards);        // the paved yards reach under the grass

            // ToList takes a copy of the keys first, because removing entries from _models while
            // enumerating its keys would throw.
            foreach (int lost in _models.Keys.Where(id => !_modelsUsed.Contains(id)).ToList())
            {
                _models[lost].QueueFree();
                _models.Remove(lost);
            }
        }
        long t3 = Stopwatch.GetTimestamp();

        // Moving things are culled against the screen rectangle rather than _staticArea and are
        // rebuilt every frame.
        DrawDots(world);
        _marks.Begin();
        _figures.Begin();
        _props.Begin();
        _crowd?.Begin();
        foreach (var herd in _herds.Values)
            herd.Begin();

        // These calls must stay between Begin and End, because DrawFelling also adds to _figures
        // when there is no flora.
        DrawMarks(world, renderTick, screen);
        DrawFigures(world, renderTick, screen);
        DrawFelling(world, renderTick);
        DrawDeaths(world, renderTick, screen);
        long t4 = Stopwatch.GetTimestamp();

        _marks.End();
        _figures.End();
        _props.End();
        _crowd?.End();
        foreach (var herd in _herds.Values)
            herd.End();
        long t5 = Stopwatch.GetTimestamp();

        Timings[0] = Stopwatch.GetElapsedTime(t0, t1).TotalMilliseconds;   // the ground and its sky
        Timings[1] = Stopwatch.GetElapsedTime(t1, t2).TotalMilliseconds;   // the standing things and the scatter
        Timings[2] = Stopwatch.GetElapsedTime(t2, t3).TotalMilliseconds;   // the signs and the buildings
        Timings[3] = Stopwatch.GetElapsedTime(t3, t4).TotalMilliseconds;   // the moving things
        Timings[4] = Stopwatch.GetElapsedTime(t4, t5).TotalMilliseconds;   // closing the moving things' batches
    }

#endregion

#region The standing things

    /// <summary>
    /// Mixes both coordinates into a fixed 32-bit value with wrapping arithmetic. The callers take
    /// separate bit ranges from it, so one tile gives many independent choices.
    /// </summary>
    static uint Hash(HexCoord tile) => (uint)(unchecked((tile.X * 73856093) ^ (tile.Y * 19349663)) * -1640531535);

    /// <summary>
    /// Pick is passed on to the flora to choose among the shapes of a kind. Warmth and Light shift
    /// the colouring.
    /// </summary>
    record struct TreeLook(string Kind, uint Pick, float Scale, float Yaw, float Warmth, float Light);

    /// <summary>How the tree on a tile looks: its kind, taken now and then from the tile and mostly
    /// from the grove of eight by eight tiles round it, and its size, turn and colouring.</summary>
    TreeLook Look(HexCoord tile, bool mature)
    {
        uint hash = Hash(tile);
        // The scale runs from 0.85 to 1.25, and young trees get 0.42 of that: a byte of 255 gives
        // 1.25, or 0.525 for a young tree.
        float scale = (mature ? 1f : 0.42f) * (0.85f + (hash >> 8 & 255) / 255f * 0.4f);
        // Without flora the kind is null, the yaw covers only a quarter turn, and the colouring is
        // neutral.
        if (_flora == null)
            return new TreeLook(null, 0, scale, (hash >> 16 & 255) / 255f * MathF.PI / 2, 0, 1);
        // Shifting by 3 floors negative coordinates too, so every grove is 8 tiles wide on both
        // sides of zero.
        uint grove = Hash(new HexCoord(tile.X >> 3, tile.Y >> 3));
        // One tile in four takes its kind from its own hash. The rest take the grove's kind, so
        // neighbours mostly match.
        string kind = _flora.Trees[(int)(((hash >> 4) % 4 == 0 ? hash >> 6 : grove >> 6) % (uint)_flora.Trees.Length)];
        // The tile's own part lies in ±0.55 and the grove's part in ±0.25, so a grove leans one
        // way as a whole.
        float warmth = ((hash >> 20 & 255) / 255f - 0.5f) * 1.1f + ((grove >> 12 & 15) / 15f - 0.5f) * 0.5f;
        // About one tile in 23 whose kind is not cypress or pine gets a warmth of 1.1 to 2.0.
        if ((hash >> 9) % 23 == 0 && kind != "cypress" && kind != "pine")
            warmth = 1.1f + (hash >> 14 & 15) / 15f * 0.9f;            // now and then one turns early
        // The light runs from 0.85 to 1.17. Young trees are then warmed by 0.35 and lightened by a
        // fifth.
        float light = 0.85f + (hash >> 24 & 15) / 15f * 0.32f;
        if (!mature)
        {
            warmth += 0.35f;
            light *= 1.2f;
        }
        return new TreeLook(kind, hash >> 12, scale, (hash >> 16 & 255) / 255f * MathF.Tau, warmth, light);
    }

    /// <summary>Finds the trees being cut down now, and leaves chips where one has just gone;
    /// says whether the set of them has changed.</summary>
    bool FindFelling(ClientWorld world, float renderTick)
    {
        int tick = (int)MathF.Floor(renderTick);
        // Last frame's fellings are kept in _wasFelling to find trees that have gone since then.
        _wasFelling.Clear();
        _wasFelling.AddRange(_felling.Values);
        _felling.Clear();
        long key = 0;
        foreach (var settler in world.Settlers.Values)
            if (settler.Kind == SettlerKind.Woodcutter && settler.StateAt(tick) == SettlerState.Working
                && settler.TaskAt(tick) == SettlerTask.Gather)
            {
                var tile = settler.TileAt(world.Map, tick);
                if (world.Trees.ContainsKey(tile))
                {
                    _felling[tile] = new Felling(tile, settler.WorkTicks.Item1, settler.WorkTicks.Item2);
                    // Adding 1 makes a tile whose hash is 0 still change the key.
                    key += Hash(tile) + 1u;
                }
            }

        // A tile felled last frame that is no longer being felled and has no tree left means the
        // tree has just gone. Chips are added there with the mature tree's fall way and height.
        foreach (var was in _wasFelling)
            if (!_felling.ContainsKey(was.Tile) && !world.Trees.ContainsKey(was.Tile))
                _bits.Add((V(Ground3D.At(was.Tile, world.Map)), FallWay(was.Tile), TreeHeight(Look(was.Tile, true)), renderTick));
        // Chips are dropped once they are older than BitsTicks, or when renderTick goes back
        // before their start.
        _bits.RemoveAll(bit => renderTick - bit.Item4 > BitsTicks || renderTick < bit.Item4);

        // Watching follows one tile while it is still being felled, then switches to the felled
        // tile with the smallest hash, printing once per tile. Ticks are shown divided by 14 as
        // seconds.
        if (WatchFelling && _felling.Count > 0)
        {
            if (!(_watched is { } watched && _felling.ContainsKey(watched)))
            {
                _watched = _felling.Keys.MinBy(Hash);
                _watchSaid = false;
            }
            if (!_watchSaid)
                GD.Print($"felling at {_watched} from {world.Tick / 14f:0.0} s to {_felling[_watched.Value].End / 14f:0.0} s of the game, {Time.GetTicksMsec() / 1000f:0.0} s after starting, work from {_felling[_watched.Value].Start / 14f:0.0} s ({Look(_watched.Value, true).Kind})");
            _watchSaid = true;
        }

        bool changed = key != _fellingKey;
        _fellingKey = key;
        return changed;
    }

    public bool WatchFelling { get; init; }

    /// <summary>The way the tree on a tile falls.</summary>
    static Vector3 FallWay(HexCoord tile)
    {
        // Eight bits of the hash give 256 directions round the full circle. An angle of 0 points
        // along +Z.
        float angle = (Hash(tile) >> 3 & 255) / 255f * MathF.Tau;
        return new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
    }

    float TreeHeight(TreeLook look)
    {
        string kind = look.Kind;
        // Without a flora kind, the height is 28 units times the scale.
        if (kind == null || _flora == null)
            return 28f * look.Scale;
        return _flora.Height(kind, look.Pick, look.Scale);
    }

    /// <summary>How far a tree being cut down leans, and how much of its crown is left: it shakes
    /// under the axe, falls over, and is then stripped.</summary>
    static (float Lean, float Leaves) FellingAt(Felling felling, float renderTick)
    {
        // The chop lasts 30% of the span but at most 35 ticks, and the fall lasts 14 ticks.
        // Stripping fills the rest but ends 14 ticks before End. For a span of 100: chop until 30,
        // fall until 44, strip length 42, bare at 86.
        float span = felling.End - felling.Start;
        float into = renderTick - felling.Start;
        float chop = MathF.Min(35, span * 0.3f);
        float fall = 14;
        // During the chop the sway is tiny, and its size grows linearly with time.
        if (into < chop)
            return (0.015f * MathF.Sin(into * 0.8f) * (into / chop), 1);
        if (into < chop + fall)
        {
            float part = (into - chop) / fall;
            // Squaring the fraction starts the fall slowly and speeds it up, so the lean reaches
            // π/2 at chop + fall.
            return (part * part * MathF.PI / 2, 1);
        }
        float strip = MathF.Max(1, span - 14 - chop - fall);
        return (MathF.PI / 2, 1 - Math.Clamp((into - chop - fall) / strip, 0f, 1f));
    }

    /// <summary>Where the woodcutter stands and which way he faces: behind the tree while it stands,
    /// beside the trunk moving up it while it is stripped.</summary>
    (Vector3 Foot, float Yaw) WoodcutterAt(Felling felling, Vector3 foot, float renderTick)
    {
        var way = FallWay(felling.Tile);
        var (lean, leaves) = FellingAt(felling, renderTick);
        // While the tree still stands or is falling, the woodcutter is 7 units behind its foot and
        // faces the way it falls.
        if (lean < MathF.PI / 2)
            return (foot - way * 7, Mathf.Atan2(way.X, way.Z));
        var side = new Vector3(way.Z, 0, -way.X);
        // During stripping he stands 5 units to the side and walks from 5 units out to 80% of the
        // tree's height as the leaves go from 1 to 0, facing the trunk.
        float along = Mathf.Lerp(5, TreeHeight(Look(felling.Tile, true)) * 0.8f, 1 - leaves);
        return (foot + way * along + side * 5, Mathf.Atan2(-side.X, -side.Z));
    }

    void DrawFelling(ClientWorld world, float renderTick)
    {
        var map = world.Map;
        _flora?.BeginMoving();
        foreach (var felling in _felling.Values)
        {
            var look = Look(felling.Tile, true);
            var (lean, leaves) = FellingAt(felling, renderTick);
            var way = FallWay(felling.Tile);
            // The axis Up × way is horizontal, and rotating by lean about it tips Up towards way,
            // so the tree lies along FallWay at π/2.
            var tilt = new Basis(Vector3.Up.Cross(way).Normalized(), lean);
            // The foot rises as the tree leans, by up to 1.3 × scale when it lies flat.
            var foot = V(Ground3D.At(felling.Tile, map)) + Up(1.3f * look.Scale * MathF.Sin(MathF.Abs(lean)));
            if (_flora != null)
                _flora.AddMoving(look.Kind, look.Pick, foot, look.Scale, look.Yaw, tilt, leaves, look.Warmth, look.Light,
                    Terrain3D.FogUv(felling.Tile, map));
            else
            {
                // Without flora, the tree is drawn as a trunk box and two crown boxes that shrink
                // with the leaves and are skipped once the leaves fall below 0.02.
                var turn = tilt * new Basis(Vector3.Up, look.Yaw);
                _figures.Add(turn, foot + turn.Y * (5.5f * look.Scale), new Vector3(3.2f, 11, 3.2f) * look.Scale,
                    new Color(0.3f, 0.2f, 0.1f), default);
                if (leaves > 0.02f)
                {
                    _figures.Add(turn, foot + turn.Y * (14.5f * look.Scale), new Vector3(15, 11, 15) * (look.Scale * leaves),
                        new Color(0.11f, 0.33f, 0.12f), default);
                    _figures.Add(turn, foot + turn.Y * (24f * look.Scale), new Vector3(9.5f, 8, 9.5f) * (look.Scale * leaves),
                        new Color(0.15f, 0.42f, 0.16f), default);
                }
            }
        }
        _flora?.EndMoving();

        // the chips and twigs left where a tree was taken away, shrinking away at the end
        foreach (var (ground, way, height, start) in _bits)
        {
            float age = (renderTick - start) / BitsTicks;
            // Chips keep full size for 60% of BitsTicks, then shrink linearly to nothing: an age
            // of 0.8 gives a size of 0.5.
            float size = age < 0.6f ? 1 : MathF.Max(0, 1 - (age - 0.6f) / 0.4f);
            var side = new Vector3(way.Z, 0, -way.X);
            for (int piece = 0; piece < 9; piece++)
            {
                var turn = new Basis(Vector3.Up, piece * 1.9f);
                // The nine pieces lie from 30% to 90% of the tree's height along its fall way,
                // each offset sideways by up to 4.5 units. Every third piece is brown.
                var at = ground + way * (height * (0.3f + 0.075f * piece)) + side * ((piece * 37 % 11 - 5) * 0.9f) + Up(0.7f);
                _figures.Add(turn, at, new Vector3(3.4f, 1.1f, 1.3f) * size,
                    piece % 3 == 0 ? new Color(0.36f, 0.25f, 0.13f) : new Color(0.16f + 0.03f * (piece % 4), 0.4f, 0.15f),
                    default);
            }
        }
    }

    /// <summary>Settlers and animals that have just died, falling over and then fading or sinking away.</summary>
    void DrawDeaths(ClientWorld world, float renderTick, Rect2 cull)
    {
        var map = world.Map;
        _fallen.Begin();
        foreach (var death in world.Deaths)
        {
            var settler = death.Settler;
            float age = renderTick - death.Tick;
            // A death is shown for 48 ticks. Boats, settlers being ferried, and soldiers or
            // crossers that have a home are skipped.
            if (age < 0 || age >= 48 || Boats.IsBoat(settler.Kind) || settler.TaskAt(death.Tick) == SettlerTask.ToFerry)
                continue;
            if (settler.Home >= 0 && (MilitaryRules.IsSoldier(settler.Kind) || Boats.Crosses(settler.Kind)))
                continue;
            var position = settler.PositionAt(map, death.Tick);
            if (!cull.HasPoint(Flat(position.Tile)))
                continue;
            // Deaths of other sides' settlers are shown only on tiles that are seen.
            if (!world.OnSide(settler.Player) && !world.IsSeen(position.Tile))
                continue;

            var from = V(Ground3D.At(position.Tile, map));
            var to = V(Ground3D.At(position.Next, map));
            var at = from.Lerp(to, position.Progress(death.Tick));
            // A settler that had arrived gets a fixed yaw from its id, within about ±0.9 rad. A
            // moving one faces its way of travel.
            float yaw = position.Arrived
                ? (settler.Id * 37 % 100 - 50) / 50f * 0.9f
                : Mathf.Atan2(to.X - from.X, to.Z - from.Z);
            // The body falls over in 9 ticks and is fully opaque until tick 24, then fades to 0 at
            // 48: an age of 36 gives an alpha of 0.5.
            float down = MathF.Min(1, age / 9);
            float lean = down * down * MathF.PI / 2;
            float alpha = age < 24f ? 1 : 1 - (age - 24f) / 24f;
            Color Faded(Color colour) => new(colour.R, colour.G, colour.B, alpha);

            if (Wildlife.IsWild(settler.Kind))
            {
                var beast = BeastRules.BeastOf(settler.Kind).Value;
                var model = BeastRules.Of(beast).Model;
                if (_detailed && _herds.TryGetValue(beast, out var herd) && herd.Sheet.Has("die"))
                {
                    float height = BeastHeight(herd, model);
                    // The clip runs at age/14. The model sinks by half its height over the last 14
                    // ticks, from age 34 to 48.
                    herd.Add(at - Up(height * 0.5f * MathF.Max(0, age - 34) / 14), yaw, height, "die", age / 14,
                        new Color(model.Color.Item1, model.Color.Item2, model.Color.Item3), false, 0, 0);
                }
                else
                {
                    // The fallback animal is a body box and a head box, tipped over about the Back
                    // axis.
                    var turn = new Basis(Vector3.Up, yaw) * new Basis(Vector3.Back, lean);
                    var colour = new Color(model.Color.Item1, model.Color.Item2, model.Color.Item3).Darkened(0.15f);
                    float lift = model.Body.Item1 * 0.65f;
                    _fallen.Add(turn, at + Up(lift) + turn.Y * model.Body.Item2 * (1 - down * 0.6f),
                        new Vector3(model.Body.Item1, model.Body.Item2, model.Body.Item3) * 1.06f, Faded(colour), default);
                    _fallen.Add(turn, at + Up(lift) + turn.Y * (model.Body.Item2 + 1.4f) * (1 - down * 0.6f)
                            + turn.Z * (model.Body.Item3 / 2f + model.Head.Item3 / 2f),
                        new Vector3(model.Head.Item1, model.Head.Item2 * 0.85f, model.Head.Item3), Faded(colour.Darkened(0.15f)), default);
                }
            }
            else
            {
                // Carriers keep their size, and every other kind is drawn 12% larger.
                float size = settler.Kind == SettlerKind.Carrier ? 1 : 1.12f;
                if (_detailed && _crowd != null && _crowd.Sheet.Has("die"))
                {
                    if (settler.Kind == SettlerKind.HorseArcher && _herds.TryGetValue(Beast.Horse, out var horses))
                    {
                        var horse = BeastRules.Of(Beast.Horse).Model;
                        float height = BeastHeight(horses, horse);
                        // A dying horse archer's horse is set beside him, 1.2 body widths along
                        // his side axis.
                        horses.Add(at + new Basis(Vector3.Up, yaw).X * (horse.Body.Item1 * 1.2f)
                                - Up(height * 0.5f * MathF.Max(0, age - 34) / 14), yaw, height, "die", age / 14,
                            new Color(horse.Color.Item1, horse.Color.Item2, horse.Color.Item3), false, 0, 0);
                    }
                    float sink = MathF.Max(0, age - 34) / 14;
                    _crowd.Add(at - Up(ModelHeight * 0.3f * sink), yaw, ModelHeight * size, "die", age / 14,
                        WorldView.PlayerColor(settler.Player), false,
                        _crowd.Sheet.Look(world.FactionOf(settler.Player), settler.Kind, settler.Id), 0);
                }
                else
                {
                    float legs = 5 * size;
                    float body = 5.5f * size;
                    float head = 3.5f * size;
                    // The fallback settler has legs and arms on both sides of the body. The arms
                    // swing outward as the fall goes on, and the head is drawn in Skin colour.
                    var turn = new Basis(Vector3.Up, yaw) * new Basis(Vector3.Right, -lean);
                    var hips = at + Up(1.6f * size * MathF.Sin(lean));
                    var colour = WorldView.PlayerColor(settler.Player);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        _fallen.Add(turn, hips + turn.Y * (legs / 2) + turn.X * (1.25f * size * side),
                            new Vector3(1.9f * size, legs, 1.9f * size), Faded(colour.Darkened(0.45f)), default);
                        var arm = turn * new Basis(Vector3.Back, side * (0.25f + 1.1f * down));
                        var shoulder = hips + turn.Y * (legs + body - 0.4f * size) + turn.X * (3.1f * size * side);
                        _fallen.Add(arm, shoulder - arm.Y * (2.3f * size),
                            new Vector3(1.4f * size, 4.6f * size, 1.4f * size), Faded(colour.Darkened(0.2f)), default);
                    }
                    _fallen.Add(turn, hips + turn.Y * (legs + body / 2), new Vector3(4.8f * size, body, 3 * size), Faded(colour), default);
                    _fallen.Add(turn, hips + turn.Y * (legs + body + head / 2), new Vector3(head, head, head), Faded(Skin), default);
                }
            }
        }
        _fallen.End();
    }

    /// <summary>A value between 0 and 1 for a point of the integer lattice.</summary>
    static float Lattice(int x, int y)
    {
        // The unsigned shifts keep the sign bit from spreading. Sixteen bits are kept and divided
        // by 65535, giving a value from 0 to 1 inclusive.
        int mixed = x * 374761393 ^ y * 668265263;
        return (uint)((mixed ^ mixed >>> 13) * 1274126177 >>> 8 & 65535) / 65535f;
    }

    /// <summary>Smooth noise over the plane, changing across a span.</summary>
    static float Drift(float x, float y, float span)
    {
        // Value noise on cells of size span, with corners from Lattice. MathF.Floor keeps negative
        // coordinates in the right cell.
        x /= span;
        y /= span;
        int cellX = (int)MathF.Floor(x);
        int cellY = (int)MathF.Floor(y);
        float fx = x - cellX;
        float fy = y - cellY;
        // The 3t² − 2t³ smoothing makes the blend flat at the cell edges, so there are no creases:
        // t = 0.5 stays 0.5 and t = 0.25 gives 0.15625.
        fx = fx * fx * (3 - 2 * fx);
        fy = fy * fy * (3 - 2 * fy);
        return Mathf.Lerp(Mathf.Lerp(Lattice(cellX, cellY), Lattice(cellX + 1, cellY), fx),
            Mathf.Lerp(Lattice(cellX, cellY + 1), Lattice(cellX + 1, cellY + 1), fx), fy);
    }

#endregion
}
