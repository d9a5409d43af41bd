using System;
using Godot;
using Settlings.Client.Core;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client;

/// The buildings, the marks, the boats, the figures' models, the mine carts and the tools in hand.
public partial class WorldView3D : Node3D, IGameView
{
    /// <summary>Where a piece is laid: its origin, its long way, its side way and the way its flat
    /// face looks (across × flat = along), and the size of one of its units.</summary>
    private struct PieceFrame
    {
        public Vector3 at, along, across, flat;
        public float scale;
    }

    /// <summary>One tile's rolls for its scatter: the running hash, its centre in the game's plane,
    /// its ground cover and its fog tile.</summary>
    private struct ScatterSeed
    {
        public uint h;
        public (float, float) centre;
        public float cover;
        public Vector4 fog;
    }

    /// <summary>What the scatter stands on: the map, and how far the large and the small pieces have grown.</summary>
    private struct ScatterGround
    {
        public HexMap map;
        public float large, small;
    }

    /// <summary>A building as its blocks, or as its model where there is one; a site as its shell
    /// at its progress. Remembered buildings are drawn greyed.</summary>
    private void DrawBuilding(ClientWorld world, ClientBuilding building)
    {
        var door = V(Ground3D.At(building.Tile, world.Map));
        if (BuildingModels && !building.IsSite && building.Type == BuildingType.Sawmill && PlaceSawmill(building, door))
            return;
        bool remembered = world.LooksRemembered(building);
        Color Seen(Color colour) => remembered ? colour.Lerp(new Color(0.5f, 0.5f, 0.5f), 0.6f) : colour;
        var owner = WorldView.PlayerColor(building.Player);
        _blocks.Clear();
        if (building.IsSite)
            BuildingBlocks.Site(building.Type, building.Faction, building.ProgressFraction, _blocks);
        else
            _blocks.AddRange(BuildingBlocks.Finished(building.Type, building.Faction));
        var turn = Turned(building.Turn);
        foreach (var block in _blocks)
            _buildingShapes.Add(block.Shape, turn, door + turn * new Vector3(block.X, block.Base + block.Height / 2, block.Z),
                new Vector3(block.Width, block.Height, block.Depth), Seen(Paint(block.Paint, building, owner)));
        if (!building.IsSite)
            DrawWindows(building, door, Seen);
    }

    /// <summary>The marks over the ground: the tile and footprint pointed at, the building about to
    /// be placed and its front, the work area's edge, the fish waters and a settler's route.</summary>
    private void DrawMarks(ClientWorld world, float renderTick, Rect2 cull)
    {
        var map = world.Map;
        if (HoverFootprint.Count > 0)
            foreach (var tile in HoverFootprint)
                Slab(map, tile, 1f, HoverColor);
        else if (Hovered is { } hovered && map.Contains(hovered))
            Slab(map, hovered, 1f, HoverColor);
        if (Hovered is { } at && HoverBuilding is { } ghost)
        {
            var (type, faction, turn) = ghost;
            var ground = V(Ground3D.At(at, map));
            var turned = Turned(turn);
            foreach (var block in BuildingBlocks.Finished(type, faction))
                _marks.Add(turned, ground + turned * new Vector3(block.X, block.Base + block.Height / 2, block.Z),
                    new Vector3(block.Width, block.Height, block.Depth), HoverColor);
        }
        if (HoverFront is { } front && map.Contains(front))
            Slab(map, front, 0.5f, SelectedColor);
        if (WorkArea is ({ } centre, int radius))
            for (int dy = -radius; dy <= radius; dy++)
                for (int dx = -radius; dx <= radius; dx++)
                {
                    var tile = centre + new HexCoord(dx, dy);
                    if (HexCoord.Distance(centre, tile) == radius && map.Contains(tile))
                        Slab(map, tile, 0.6f, WorkAreaColor);
                }
        if (ShowFishWaters)
            foreach (var (tile, fish) in _fishWaters)
                if (cull.HasPoint(Flat(tile)))
                    Slab(map, tile, 1f, new Color(FishReachColor, FishReachColor.A * fish / HexMap.MaxFish));
        if (RouteOf >= 0 && world.Settlers.TryGetValue(RouteOf, out var walker))
            foreach (var tile in walker.WalkTiles())
                if (map.Contains(tile))
                    _marks.Add(V(Ground3D.At(tile, map)) + Up(1.4f), new Vector3(3f, 0.6f, 3f), SelectedColor);
    }

    /// <summary>A boat: its hull, mast and a sail in its owner's colour, rocking on the water;
    /// a warship carries guns, a cargo boat its load.</summary>
    private void DrawBoat(ClientSettler boat, Vector3 foot, float yaw, float renderTick, bool selected)
    {
        var facing = new Basis(Vector3.Up, yaw);
        var frame = new PieceFrame
        {
            at = foot + Up(1f + 0.5f * MathF.Sin(renderTick * 0.25f + boat.Id)),
            along = facing.Z, across = facing.X, flat = Vector3.Up,
            scale = boat.Kind == SettlerKind.Warship ? 1.5f : boat.Kind == SettlerKind.CargoBoat ? 1.25f : 1f,
        };
        AddBrick(ref frame, -11, 11, 3, 9, Wood);
        AddBrick(ref frame, 11, 15, 3, 5, Wood);
        for (int side = -1; side <= 1; side += 2)
            AddSlab(ref frame, -11, 13, 2.4f, 0.8f, Wood.Darkened(0.2f), 4f, side);
        AddPicket(ref frame, BlockShape.Box, 1, 0, Vector3.Up, frame.across, 20, 0.8f, 0.8f, Wood);
        _figures.Add(facing, frame.at + frame.along * frame.scale + Up(13f * frame.scale), new Vector3(12f, 10f, 0.4f) * frame.scale,
            WorldView.PlayerColor(boat.Player).Lightened(0.3f));
        if (boat.Kind == SettlerKind.Warship)
            for (int side = -1; side <= 1; side += 2)
                AddBrick(ref frame, -6, 0, 1.2f, 1.2f, Iron, 5f * side);
        if (boat.Carrying is { } load)
            _props.AddGood(load, facing, frame.at + Up(2f * frame.scale), 6f);
        if (selected) Ring(foot, 30f);
    }

    /// <summary>A settler as the crowd's model, at its motion and with its tool; false when no model
    /// is loaded. Leaves where its hand is for a carried good.</summary>
    private bool DrawModel(ClientSettler settler, Faction faction, Vector3 foot, float yaw, float scale,
        bool moving, bool working, float renderTick, Color colour, float step)
    {
        _shoulder = null;
        if (_crowd == null) return false;
        var carrying = settler.Carrying != null;
        var (animation, tool) = FigureSheet.Motion(settler.Kind, settler.TaskAt((int)MathF.Floor(renderTick)), moving, carrying, working);
        float seconds = renderTick / 14f + settler.Id * 0.37f;
        // A walk plays once across each tile, so the feet keep to the ground.
        if (moving && !float.IsNaN(step)) seconds = step * _crowd.Sheet.Seconds(animation);
        else if (animation == "idle") (animation, seconds) = _crowd.Sheet.Idling(settler.Id, seconds, tool == FigureTool.None && !carrying);
        var hand = _crowd.Add(foot, yaw, ModelHeight * scale, animation, seconds, colour, tool == FigureTool.Bow,
            _crowd.Sheet.Look(faction, settler.Kind, settler.Id));
        DrawTool(tool, hand, scale);
        if (carrying) _shoulder = hand.Origin;
        return true;
    }

    /// <summary>The mines' carts: each time a mine's stock grows, a cart rolls out from the shaft to
    /// the heap, tips, and rolls back.</summary>
    private void DrawCarts(ClientWorld world, float renderTick, Rect2 cull)
    {
        foreach (var mine in world.Buildings.Values)
        {
            if (mine.IsSite || !BuildingRules.IsMine(mine.Type)) continue;
            if (!_carts.TryGetValue(mine.Id, out var cart)) cart = (mine.Output, float.MinValue);
            if (mine.Output > cart.Output) cart.Arrived = renderTick;
            _carts[mine.Id] = (mine.Output, cart.Arrived);
            if (!cull.HasPoint(Flat(mine.Tile)) || !world.Shows(mine)) continue;
            var (full, tip) = BuildingBlocks.MineCart(mine.Type, mine.Faction);
            // Out in the first half of the trip, back in the second, standing at the shaft between trips.
            float trip = Math.Clamp((renderTick - cart.Arrived) / CartTicks, 0f, 1f);
            float out_ = 1f - MathF.Abs(trip * 2f - 1f);
            var turn = Turned(mine.Turn);
            var door = V(Ground3D.At(mine.Tile, world.Map));
            var from = door + turn * new Vector3(full.X, 0, full.Z);
            var to = door + turn * new Vector3(tip.X, 0, tip.Z);
            var along = (to - from).Normalized();
            var frame = new PieceFrame { at = from.Lerp(to, out_) + Up(2.2f), along = along, across = Vector3.Up.Cross(along), flat = Vector3.Up, scale = 1f };
            AddBrick(ref frame, -3, 3, 3, 4, Wood);
            if (trip < 0.5f && trip > 0f)
                AddBrick(ref frame, -2.5f, 2.5f, 1f, 3.4f, Paint(BlockPaint.Ore, mine, default), 0f);
            for (int side = -1; side <= 1; side += 2)
                for (int wheel = -1; wheel <= 1; wheel += 2)
                {
                    var axle = frame;
                    axle.at -= Up(1.6f);
                    AddBrick(ref axle, wheel * 2 - 0.8f, wheel * 2 + 0.8f, 1.6f, 0.5f, Iron, side * 2.2f);
                }
        }
    }

    /// <summary>A tool in a model's hand, its haft along the hand's up.</summary>
    private void DrawTool(FigureTool tool, Transform3D hand, float scale)
    {
        if (tool == FigureTool.None) return;
        var frame = new PieceFrame
        {
            at = hand.Origin, along = hand.Basis.Y.Normalized(), across = hand.Basis.Z.Normalized(),
            flat = hand.Basis.X.Normalized(), scale = scale,
        };
        switch (tool)
        {
            case FigureTool.Axe:
                AddBrick(ref frame, -1, 8, 0.7f, 0.7f, Haft);
                AddSlab(ref frame, 6, 8.5f, 2.6f, 0.5f, Iron, 0.3f);
                break;
            case FigureTool.Saw:
                AddBrick(ref frame, -1, 2, 0.8f, 0.8f, Haft);
                AddBrick(ref frame, 2, 11, 0.25f, 2.2f, Iron, 0.8f);
                break;
            case FigureTool.Hammer:
                AddBrick(ref frame, -1, 6, 0.6f, 0.6f, Haft);
                AddBrick(ref frame, 5.2f, 6.8f, 1.4f, 3.2f, Iron);
                break;
            case FigureTool.Pickaxe:
                AddBrick(ref frame, -1, 8, 0.6f, 0.6f, Haft);
                AddSlab(ref frame, 7, 8.2f, 3.2f, 0.6f, Iron, 0.3f, 1f);
                AddSlab(ref frame, 7, 8.2f, 3.2f, 0.6f, Iron, 0.3f, -1f);
                break;
            case FigureTool.Scythe:
                AddBrick(ref frame, -2, 12, 0.6f, 0.6f, Haft);
                Bent(new PieceFrame { at = frame.at + frame.along * (12 * scale), along = frame.across, across = -frame.along, flat = frame.flat, scale = scale }, 0.3f, 0.9f, Iron);
                break;
            case FigureTool.Rod:
                AddBrick(ref frame, -1, 14, 0.4f, 0.4f, Haft);
                break;
            case FigureTool.Shovel:
                AddBrick(ref frame, -1, 8, 0.6f, 0.6f, Haft);
                AddBrick(ref frame, 8, 11.5f, 0.3f, 2.6f, Iron);
                break;
            case FigureTool.Sword:
                AddBrick(ref frame, -1, 1.2f, 0.6f, 0.6f, Haft);
                AddBrick(ref frame, 1.2f, 1.6f, 0.6f, 2.6f, Iron);
                AddBrick(ref frame, 1.6f, 9, 0.3f, 1f, Iron);
                break;
            case FigureTool.Bow:
                // Two limbs from the grip, both bending forward, away from the string.
                Bent(frame, 0.5f, 0.5f, Haft);
                Bent(frame with { along = -frame.along }, 0.5f, 0.5f, Haft);
                break;
            case FigureTool.Paddle:
                AddBrick(ref frame, -1, 9, 0.5f, 0.5f, Haft);
                AddBrick(ref frame, 9, 12, 0.3f, 2f, Haft);
                break;
        }
    }

    /// <summary>A bent piece along <see cref="PointAlong"/>, in four straight lengths.</summary>
    private void Bent(PieceFrame frame, float wide, float thick, Color colour)
    {
        for (int part = 0; part < 4; part++)
        {
            var from = PointAlong(ref frame, part / 4f);
            var to = PointAlong(ref frame, (part + 1) / 4f);
            var piece = frame with { at = from };
            AddPicket(ref piece, BlockShape.Box, 0, 0, (to - from).Normalized(), frame.flat, from.DistanceTo(to) / frame.scale, wide, thick, colour);
        }
    }
}
