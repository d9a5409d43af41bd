using Godot;
using Settlings.Client.Core;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Vec3 = System.Numerics.Vector3;

namespace Settlings.Client;

public partial class WorldView3D : Node3D, IGameView
{
    private void DrawFigures(ClientWorld world, float renderTick, Rect2 cull)
    {
        var map = world.Map;
        var tick = (int)MathF.Floor(renderTick);
        // The decision uses SettlersDrawn from the previous frame, because this frame's count is
        // only known at the end; a crowd of 5000 or more drops to the coarse figures on the next
        // frame.
        _detailed = Zoom >= 0.45f && SettlersDrawn < 5000;
        var detailed = _detailed;

        int shown = 0;
        // The lists are emptied but kept, so a tower whose soldiers have left keeps an empty list
        // rather than stale soldiers.
        foreach (var stood in _inside.Values) stood.Clear();
        foreach (var settler in world.Settlers.Values)
        {
            // a soldier at home stands in the tower and is drawn with
            // its garrison, from lists gathered afresh each frame
            if (settler.Home >= 0 && MilitaryRules.IsSoldier(settler.Kind))
            {
                if (!_inside.TryGetValue(settler.Home, out var stood))
                    _inside[settler.Home] = stood = [];
                stood.Add(settler);
                continue;
            }
            if (settler.Home >= 0 && Boats.Crosses(settler.Kind)) continue;
            // Anything skipped before the cull test is not counted in shown, so hidden settlers do
            // not push the view into low detail.
            if (settler.TaskAt(tick) == SettlerTask.Rest) continue;
            var at = settler.PositionAt(map, tick);
            // ridden off somewhere, out of sight
            if (at.Arrived && settler.TaskAt(tick) == SettlerTask.ToFerry) continue;
            // a lookout on watch is drawn with its outpost
            if (settler.Kind == SettlerKind.Lookout && at.Arrived
                && settler.TaskAt(tick) == SettlerTask.Outpost)
            {
                DrawOutpost(world, settler, at.Tile, renderTick);
                continue;
            }
            // a shepherd at home in the fold is not drawn here
            if (settler.Kind == SettlerKind.Rancher && at.Arrived
                && world.Buildings.TryGetValue(settler.Home, out var yard) && at.Tile == yard.Tile)
                continue;
            // nor a hunter at the lodge
            if (settler.Kind == SettlerKind.Hunter && at.Arrived
                && world.Buildings.TryGetValue(settler.Home, out var lodge) && at.Tile == lodge.Tile)
                continue;

            // a guard at a finished watch post stands up on it, at the
            // post its faction's building gives
            Vec3? atTop = null;
            int topFacing = 0;
            if (MilitaryRules.IsGuard(settler.Kind) && at.Arrived
                && world.Buildings.TryGetValue(settler.Home, out var tower) && at.Tile == tower.Tile
                && !tower.IsSite)
            {
                atTop = BuildingBlocks.WatchPost(tower.Faction);
                topFacing = tower.Turn;
            }

            // a worker gathering at its house takes the pose of the work
            // spot there, turned with the house, so the animation and the
            // strikes agree
            WorkPoseAt? posedAt = null;
            int posedFacing = 0;
            if (settler.Home >= 0 && settler.StateAt(tick) == SettlerState.Working
                && settler.TaskAt(tick) == SettlerTask.Produce
                && world.Buildings.TryGetValue(settler.Home, out var house)
                && at.Tile == house.Tile)
            {
                var spot = BuildingData.Work(house.Type, house.Faction);
                if (spot is not null)
                {
                    if (house.Turn != 0)
                        spot = spot with
                        {
                            Offset = spot.Offset.Turned(house.Turn)
                        };
                    posedAt = WorkPose.At(map, house.Tile, spot,
                        settler.WorkTicks.Start, settler.WorkTicks.End,
                        tick, house.Drop == house.Tile ? null : house.Drop);
                    posedFacing = house.Turn;
                    // at work in a barracks, a good lies on the work spot
                    // before the worker
                    at = posedAt.Value.Position;
                    if (posedAt.Value.Working && at.Arrived
                        && house.Type == BuildingType.Barracks && house.Faction == Faction.Forest
                        && _models.ContainsKey(house.Id))
                    {
                        // The yaw is the posed worker's facing: a quarter turn to the left or
                        // right, less one sixth of a full turn for each step the house is turned,
                        // which fits the six sides of a hex.
                        var facing = new Godot.Basis(Godot.Vector3.Up,
                            (spot.FacesLeft ? -MathF.PI / 2 : MathF.PI / 2)
                            - house.Turn * MathF.PI / 3);
                        _props.AddGood(Good.Sword, facing,
                            V(Ground3D.At(house.Tile + spot.Offset, map))
                            + facing.Z * 5f + Up(7.6f), 9f);
                    }
                }
            }

            if (!cull.HasPoint(Flat(at.Tile))) continue;
            if (!world.OnSide(settler.Player) && !world.IsSeen(at.Tile))
                continue;
            var t = at.Progress(renderTick);
            var from = V(Ground3D.At(at.Tile, map));
            var to = V(Ground3D.At(at.Next, map));
            var foot = from.Lerp(to, t);
            var yaw = !at.Arrived
                ? Mathf.Atan2(to.X - from.X, to.Z - from.Z)
                // a posed worker faces the way its work spot says
                : posedAt is { } posed
                ? (posed.FacesLeft ? -MathF.PI / 2 : MathF.PI / 2)
                    - posedFacing * MathF.PI / 3
                : (settler.Id * 37 % 100 - 50) / 50f * 0.9f;
            // a hunter at work turns to the nearest wild animal in reach
            if (settler.Kind == SettlerKind.Hunter && at.Arrived
                && settler.TaskAt(tick) == SettlerTask.Aim)
            {
                var nearest = float.MaxValue;
                foreach (var shootable in world.Settlers.Values)
                {
                    if (!Wildlife.IsWild(shootable.Kind)) continue;
                    const int reach = 6;
                    // Reach is counted in hex tiles, but the nearest animal is picked by distance
                    // in world space.
                    if (HexCoord.Distance(shootable.TileAt(map, tick), at.Tile) > reach)
                        continue;
                    var position = shootable.PositionAt(map, tick);
                    var target = V(Ground3D.At(position.Tile, map)).Lerp(
                        V(Ground3D.At(position.Next, map)), position.Progress(renderTick));
                    var distance = foot.DistanceSquaredTo(target);
                    // A wild animal standing practically on the hunter's own spot (within 0.1
                    // units) is ignored, since its direction would have no meaning.
                    if (distance >= nearest || distance <= 0.01f) continue;
                    yaw = Mathf.Atan2(target.X - foot.X, target.Z - foot.Z);
                    nearest = distance;
                }
            }
            // a guard on the watch post stands at it and slowly turns
            // to look about
            if (atTop is not null)
            {
                var post = atTop.Value;
                foot += Turned(topFacing) * new Godot.Vector3(post.X, post.Y, post.Z);
                // The guard turns at 0.25 radians a second, since 14 ticks make a second; its id
                // offsets the starting direction so guards on neighbouring posts do not turn
                // together.
                yaw = renderTick / 14f * 0.25f + settler.Id;
            }
            if (settler.Kind == SettlerKind.Woodcutter && at.Arrived
                && _felling.TryGetValue(at.Tile, out var felling))
                // swing by swing: bend, cut, hold, then straighten
                (foot, yaw) = WoodcutterAt(felling, foot, renderTick);

            // a builder at work stands at a spot around the site, and
            // walks from one spot to the next rather than snapping
            var walking = false;
            if (settler.Kind == SettlerKind.Builder)
            {
                var there = new Godot.Vector2(0, 0);
                var looks = yaw;
                var atWork = at.Arrived
                    && settler.StateAt(tick) == SettlerState.Working
                    && settler.TaskAt(tick) == SettlerTask.Build;
                if (atWork)
                {
                    var raised = world.BuildingAt(at.Tile);
                    if (raised is not null)
                    {
                        var spot = BuildingBlocks.BuilderSpot(
                            raised.Type, raised.Faction,
                            settler.Id * 31 + raised.Id * 7
                                + settler.WorkTicks.Start / 170);
                        // and along with the building: a turned hut
                        // is worked from the side it has turned to
                        var turned = Turned(raised.Turn) * new Godot.Vector3(spot.X, 0, spot.Z);
                        there = new Godot.Vector2(turned.X, turned.Z);
                        looks = spot.Facing - raised.Turn * MathF.PI / 3;
                    }
                }
                if (atWork || _builderAt.ContainsKey(settler.Id))
                {
                    if (!_builderAt.TryGetValue(settler.Id, out var found))
                        found = (new Godot.Vector2(0, 0), renderTick);
                    (Godot.Vector2 At, float Since) was = found;
                    // picking up a new piece to work on walks you
                    // to it instead of snapping across
                    const float mostTicks = 14f;
                    // The distance walked grows with the time since the position was stored,
                    // capped at 14 ticks, at 10/3 units a tick; after a gap of 20 ticks a builder
                    // moves at most 14 * 10/3 ≈ 46.7 units in one step.
                    var walked = Mathf.Clamp(renderTick - was.Since, 0, mostTicks)
                        * (10f / 3f);
                    var gap = there - was.At;
                    // Once close enough it snaps onto the spot; otherwise it keeps walking,
                    // walking switches on the walking gait, and it faces the way it is going.
                    if (gap.Length() <= walked)
                    {
                        was.At = there;
                    }
                    else
                    {
                        was.At += gap.Normalized() * walked;
                        walking = at.Arrived;
                        looks = Mathf.Atan2(gap.X, gap.Y);
                    }
                    // Once a builder has stopped working and walked back to the tile centre, its
                    // entry is dropped, so _builderAt keeps only builders who are working or still
                    // on their way back.
                    if (!atWork && was.At == Godot.Vector2.Zero)
                        _builderAt.Remove(settler.Id);
                    else
                        _builderAt[settler.Id] = (was.At, renderTick);
                    foot += new Godot.Vector3(was.At.X, 0, was.At.Y);
                    // once there, facing the piece being worked, or the
                    // way to the next one
                    yaw = at.Arrived ? looks : yaw;
                }
            }

            var selected = Selection?.IsSelected(settler.Id) == true;
            shown++;

            if (Boats.IsBoat(settler.Kind))
            { DrawBoat(settler, foot, yaw, renderTick, selected); continue; }

            // the wildlife, and its own face to be
            if (Wildlife.IsWild(settler.Kind))
            {
                var beast = BeastRules.BeastOf(settler.Kind)!.Value;
                DrawBeast(beast, foot, yaw,
                    at.Arrived ? 0 : Mathf.Sin(t * Mathf.Tau),
                    !at.Arrived, settler.StateAt(tick) == SettlerState.Working,
                    detailed, renderTick / 14f + settler.Id * 0.37f,
                    at.Arrived ? float.NaN : t);
                continue;
            }

            if (MilitaryRules.IsGuard(settler.Kind))
            {
                // Guards stand in columns picked from their id, so guards on one tile do not
                // overlap.
                var column = GuardOffsets[settler.Id % GuardOffsets.Length];
                foot += new Godot.Vector3(column.X, 0, column.Y);
            }
            var working = !walking
                && (posedAt is { } pose
                    ? pose.Working
                    : settler.StateAt(tick) == SettlerState.Working);
            var gait = walking ? Mathf.Sin(renderTick * 0.9f + settler.Id)
                : at.Arrived ? 0f : Mathf.Sin(t * Mathf.Tau);
            var scatter = at.Arrived && working
                ? 0.9f + 0.6f * Mathf.Sin(renderTick * 0.8f + settler.Id)
                : float.NaN;
            var colour = WorldView.PlayerColor(settler.Player);
            // on one's own side these are drawn almost white
            if (settler.Kind == SettlerKind.Phantom && world.OnSide(settler.Player))
                colour = colour.Lerp(Godot.Colors.White, 0.65f);
            var faction = world.FactionOf(settler.Player);
            // the magistrate rides a horse where a riding pose and
            // horses are loaded
            var onHorseback = settler.Kind == SettlerKind.HorseArcher && detailed
                && _crowd is not null && _crowd.Sheet.Has("ride")
                && _herds.ContainsKey(Beast.Horse);
            if (onHorseback)
            {
                var standing = BeastRules.Of(Beast.Horse).Model;
                DrawBeast(Beast.Horse, foot, yaw, 0,
                    !at.Arrived, false, true, renderTick / 14f + settler.Id * 0.37f,
                    at.Arrived ? float.NaN : t);
                // The rider sits at saddle height and is moved forward along the horse's facing by
                // 0.06 of its body length.
                foot += Up(Saddle(standing)) + new Godot.Basis(Godot.Vector3.Up, yaw).Z
                    * (standing.Body.Item3 * 0.06f);
            }
            else if (settler.Kind == SettlerKind.HorseArcher)
            {
                var turned = new Godot.Basis(Godot.Vector3.Up, yaw);
                var sit = new Godot.Color(0.45f, 0.28f, 0.15f, 1);
                _figures.Add(turned, foot + Up(5.2f), new Godot.Vector3(3.4f, 3.6f, 9.5f), sit);
                _figures.Add(turned, foot + Up(7.8f) + turned.Z * 5.2f, new Godot.Vector3(2.2f, 4.4f, 2.6f), sit.Darkened(0.15f));
                if (detailed)
                    for (int leg = 0; leg < 4; leg++)
                    {
                        var swing = turned * new Godot.Basis(Godot.Vector3.Right,
                            gait * (leg % 3 == 0 ? 0.6f : -0.6f));
                        var lower = foot + Up(3.6f) + turned.X * (leg % 2 == 0 ? -1.1f : 1.1f)
                            + turned.Z * (leg < 2 ? 3.6f : -3.6f);
                        _figures.Add(swing, lower - swing.Y * 1.8f,
                            new Godot.Vector3(1f, 3.6f, 1f), sit.Darkened(0.25f));
                    }
                // A seated magistrate is lifted onto the chair and does not stride.
                foot += Up(5.5f);
                gait = 0;
            }
            // a carrier a little smaller than all the others
            var scale = settler.Kind == SettlerKind.Carrier ? 1f : 1.12f;
            // drawn up close, a settler wears its model where one is
            // loaded; a magistrate only on horseback
            var worn = detailed && (onHorseback || settler.Kind != SettlerKind.HorseArcher)
                ? DrawModel(settler, faction, foot, yaw, scale,
                    !at.Arrived || walking, working, renderTick, colour,
                    at.Arrived ? float.NaN : t)
                : false;
            // _toolInHand makes Held draw nothing while a model is worn; it is reset after the
            // loop so later drawing does not inherit the last settler's state.
            _toolInHand = worn;
            var top = _toolInHand
                // a model stands its own height
                ? ModelHeight * scale
                : Figure(foot, yaw, gait, scatter, colour, faction, detailed, scale);
            var lookAlong = new Godot.Basis(Godot.Vector3.Up, yaw);

            // a settler carrying a good bears it on the head, or on the
            // shoulder where its model gives one; the good is marked
            // when it is the one pointed at
            if (settler.Carrying is { } carried
                && settler.Kind != SettlerKind.Digger)
            {
                var small = settler.Kind == SettlerKind.Trader ? 5.2f : 3.4f;
                var heldAt = foot + Up(top + 0.3f);
                // Traders always carry on top, even when a model gives a shoulder.
                if (worn && _shoulder is { } carry && settler.Kind != SettlerKind.Trader)
                    Shouldered(carried, lookAlong, carry, scale);
                else
                    _props.AddGood(carried, lookAlong, heldAt, small * 1.25f);
                // The good is marked when its type equals Highlight, so every carrier of that good
                // is marked at once.
                if (carried == Highlight)
                    _marks.Add(foot + Up(1.4f), new Godot.Vector3(12, 0.6f, 12), OverlayColor);
            }

            // a ring marks a selected settler
            if (selected) Ring(foot, 10f);

            // soldiers wear the marks of the side they fight for
            if (MilitaryRules.Fights(settler.Kind) || settler.Kind == SettlerKind.Phantom)
                SoldierMarks(settler, foot, lookAlong, top);
            // the trader's basket on the back, and how worn he is
            else if (settler.Kind == SettlerKind.Trader)
            {
                _figures.Add(lookAlong, foot + Up(7.5f) - lookAlong.Z * 2.4f, new Godot.Vector3(3.4f, 3.6f, 1.8f), new Godot.Color(0.5f, 0.32f, 0.16f, 1));
                Health(settler, foot, top, 10);
            }
            // the lookout's plume and pole
            else if (settler.Kind == SettlerKind.Lookout)
            {
                _figures.Add(lookAlong, foot + Up(top + 1.6f),
                    new Godot.Vector3(0.8f, 3.2f, 0.8f), new Godot.Color(0.95f, 0.95f, 0.9f, 1));
                Held(foot, lookAlong, 1, new Godot.Vector3(0.7f, 11, 0.7f), Wood, 0.12f);
            }
            // the hunter's long staff, in the other hand
            else if (settler.Kind == SettlerKind.Hunter)
                Held(foot, lookAlong, -1, new Godot.Vector3(0.6f, 8, 0.6f),
                    new Godot.Color(0.45f, 0.3f, 0.15f, 1), 0.2f);
            else if (settler.Kind == SettlerKind.Digger)
            {
                Held(foot, lookAlong, 1, new Godot.Vector3(0.7f, 10, 0.7f), Wood, 0.35f);
                _figures.Add(lookAlong, foot + Up(12.6f) + lookAlong.X * 3.6f + lookAlong.Z * 3.4f,
                    new Godot.Vector3(2.4f, 2.8f, 0.7f),
                    new Godot.Color(0.62f, 0.64f, 0.66f, 1));
            }
            // a purple cap
            else if (settler.Kind == SettlerKind.Priest)
                _figures.Add(lookAlong, foot + Up(top + 0.9f), new Godot.Vector3(2.2f, 1.8f, 2.2f),
                    new Godot.Color(0.65f, 0.5f, 0.95f, 1));
            else if (settler.Kind == SettlerKind.Pioneer)
                Held(foot, lookAlong, 1, new Godot.Vector3(0.8f, 6, 0.8f),
                    new Godot.Color(0.45f, 0.45f, 0.5f, 1), 0.6f);
        }
        _toolInHand = false;

        // the guards' clock runs in seconds
        _guardSeconds = renderTick / 14f;
        if (FigureCrowdSize > 0) DrawCrowd(world, renderTick);
        if (FigureParade is { } standard) DrawParade(world, standard, renderTick);
        // _shooting and _shotFrom are rebuilt every frame, and must be filled before DrawGarrisons
        // reads them.
        _shooting.Clear();
        _shotFrom.Clear();
        foreach (var shot in world.Shots)
        {
            // Only volleys from settlers that still exist, have a home and are not boats count as
            // shooting; when one shooter has several volleys the last one's target wins.
            if (shot.Volley && world.Settlers.TryGetValue(shot.Shooter, out var gun)
                && gun.Home >= 0 && !Boats.IsBoat(gun.Kind))
                _shooting[shot.Shooter] = shot.At;
        }
        DrawGarrisons(world, cull, detailed);
        DrawCarts(world, renderTick, cull);
        DrawPaddocks(world, cull, detailed);
        foreach (var shot in world.Shots)
        {
            // A volley flies for 8 ticks and a cannonball for 14; a shot is drawn only while 0 <=
            // t <= 1, so one fired in the future or already landed is skipped.
            var t = (renderTick - shot.Tick) / (shot.Volley ? 8f : 14f);
            if (t < 0 || t > 1) continue;
            if (world.Settlers.TryGetValue(shot.Shooter, out var shooter))
            {
                // A launch point left in _shotFrom for this shooter is preferred; _shotFrom is
                // cleared just before the garrisons are drawn, so only what that drawing stores is
                // used, and otherwise the shot starts 9 above the shooter.
                var from = _shotFrom.TryGetValue(shot.Shooter, out var left)
                    ? left
                    : V(Ground3D.Of(world, shooter, renderTick)) + Up(9);
                var to = V(Ground3D.At(shot.At, map)) + Up(6);
                if (shot.Volley)
                {
                    var sideways = Mathf.Atan2(to.X - from.X, to.Z - from.Z);
                    // three arrows, each a step behind the last
                    for (int i = 0; i < 3; i++)
                        _figures.Add(new Godot.Basis(Godot.Vector3.Up, sideways),
                            from.Lerp(to, Mathf.Clamp(t - 0.06f * i, 0, 1))
                                + Up((i - 1) * 1.6f), new Godot.Vector3(0.5f, 0.5f, 5),
                            new Godot.Color(0.93f, 0.9f, 0.78f, 1));
                }
                else
                {
                    // The arc height is 4t(1-t), which peaks at 1 at t = 0.5, times 0.35 of the
                    // flight distance; a ball flying 100 units rises 35 at mid-flight and is back
                    // at ground height at both ends.
                    _figures.Add(from.Lerp(to, t) + Up(from.DistanceTo(to) * 0.35f * 4 * t * (1 - t)),
                        new Godot.Vector3(3.4f, 3.4f, 3.4f),
                        new Godot.Color(0.45f, 0.45f, 0.47f, 1));
                }
            }
        }
        // Read at the start of the next frame to choose the level of detail.
        SettlersDrawn = shown;
    }

    /// <summary>
    /// One figure: legs, torso and head, striding as it walks, with a
    /// hat by faction. At a long view it comes down to one block and a
    /// head. Returns the figure's height.
    /// </summary>
    private float Figure(
        Godot.Vector3 foot, float yaw, float stride,
        float swing, Godot.Color colour, Faction faction, bool detailed,
        float scale)
    {
        var facing = new Godot.Basis(Godot.Vector3.Up, yaw);
        float Thigh = 5f * scale, Shin = 5.5f * scale, Bone = 3.5f * scale;
        // In the long view the legs and torso are one block, as tall as thigh and shin together,
        // with the head on top; for a carrier at scale 1 that is 10.5 + 3.5 = 14 units.
        if (!detailed)
        {
            var body = Thigh + Shin;
            _figures.Add(facing, foot + Up(body / 2),
                new Godot.Vector3(4.8f * scale, body, 3f * scale), colour);
            _figures.Add(facing, foot + Up(body + Bone / 2), new Godot.Vector3(Bone, Bone, Bone), Skin);
            return body + Bone;
        }
        // thighs swing from the hip; the right lower leg takes the
        // working swing when there is one
        for (int side = -1; side <= 1; side += 2)
        {
            var limb = facing * new Godot.Basis(Godot.Vector3.Right, stride * 0.7f * side);
            var hip = foot + Up(Thigh) + facing.X * (1.25f * scale * side);
            _figures.Add(limb, hip - limb.Y * (Thigh / 2), new Godot.Vector3(1.9f * scale, Thigh, 1.9f * scale), colour.Darkened(0.45f));
            // The right leg takes the working swing only when swing is a number; NaN means no
            // work, and then the lower leg follows the stride like the thigh, as on the left.
            var back = side > 0 && !float.IsNaN(swing) ? -swing : -stride * 0.7f * side;
            var calf = facing * new Godot.Basis(Godot.Vector3.Right, back);
            var knee = foot + Up(Thigh + Shin - 0.4f * scale) + facing.X * (3.1f * scale * side);
            _figures.Add(calf, knee - calf.Y * (2.3f * scale), new Godot.Vector3(1.4f * scale, 4.6f * scale, 1.4f * scale), colour.Darkened(0.2f));
        }
        _figures.Add(facing, foot + Up(Thigh + Shin / 2),
            new Godot.Vector3(4.8f * scale, Shin, 3f * scale), colour);
        _figures.Add(facing, foot + Up(Thigh + Shin + Bone / 2), new Godot.Vector3(Bone, Bone, Bone), Skin);
        // Without its hat the figure's height is thigh, shin and head together; each faction's hat
        // adds its own height on top, and that total is what the method returns, where carried
        // goods and caps are placed.
        var top = Thigh + Shin + Bone;
        if (faction == Faction.Forest)
        {
            _figures.Add(facing, foot + Up(top + 0.7f * scale), new Godot.Vector3(4.6f * scale, 1.4f * scale, 4.6f * scale), new Godot.Color(0.8f, 0.68f, 0.48f, 1));
            return top + 1.4f * scale;
        }
        if (faction == Faction.Desert)
        {
            _figures.Add(facing, foot + Up(top + 0.8f * scale), new Godot.Vector3(3.9f * scale, 1.6f * scale, 3.9f * scale), new Godot.Color(0.93f, 0.9f, 0.82f, 1));
            _figures.Add(facing, foot + Up(top + 2 * scale), new Godot.Vector3(1.8f * scale, 0.9f * scale, 1.8f * scale), new Godot.Color(0.93f, 0.9f, 0.82f, 1));
            return top + 2.4f * scale;
        }
        _figures.Add(facing, foot + Up(top + 0.9f * scale), new Godot.Vector3(2.6f * scale, 1.8f * scale, 2.6f * scale), new Godot.Color(0.2f, 0.42f, 0.2f, 1));
        return top + 1.8f * scale;
    }

    /// <summary>A tool held at one side, tilted forward by its lean.
    /// Not for a settler dressed with a model, which holds its own.</summary>
    private void Held(
        Godot.Vector3 foot, Godot.Basis facing, int side, Godot.Vector3 size,
        Godot.Color color, float lean)
    {
        // When a model is worn, the tools for the settler are drawn with it, so a second one is
        // not added here.
        if (_toolInHand) return;
        var tilt = facing * new Godot.Basis(Godot.Vector3.Right, lean);
        // Lean tilts the tool forward from the hand, and the centre moves forward by half its
        // length times sin(lean) to keep the grip at the hand; side -1 is the left hand and +1 the
        // right.
        _figures.Add(tilt, foot + Up(4 + size.Y / 2)
            + facing.X * (4.2f * side) + facing.Z * (1.2f + size.Y * 0.5f * MathF.Sin(lean)),
            size, color);
    }
}
