using System;
using System.Globalization;
using System.Linq;
using Godot;
using Settlings.Client.Core;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Resource = Settlings.Shared.Game.Resource;

namespace Settlings.Client;

public partial class WorldView3D : Node3D, IGameView
{
    private void DrawSigns(ClientWorld world)
    {
        HexMap map = world.Map;
        _signs.Begin();

        // Every deposit marker the client knows about: a brown post, with the deposit
        // hanging over it while there is something there; a deposit that has run out
        // leaves a bare stake, only the stake left to see where it was.
        foreach ((HexCoord coord, (Resource kind, int order)) in world.Markers)
        {
            // Markers outside the static area are skipped, so only the ones in view are drawn.
            if (!_staticArea.HasPoint(Flat(coord))) continue;

            Vector3 at = V(Ground3D.At(coord, map));
            _signs.AddStanding(at, new Vector3(0.9f, 6f, 0.9f), 0f, new Color(0.45f, 0.33f, 0.2f));
            // An exhausted deposit keeps its stake but draws nothing above it.
            if (kind == Resource.None) continue;
            // Order 0 gives 2.2; order 5 gives 3.2.
            float b = 2.2f + order / 5f;   // bigger for higher priority
            _signs.AddStanding(at + Up(6f), new Vector3(b, b, b), 0.6f, WorldView.DepositColor(kind));
        }

        // The territory: where one place's ground meets another's, a pale post with its
        // owner's flag above. Only sectors the client has actually loaded get drawn, and
        // only inside the static area.
        foreach ((int sx, int sy) in world.VisibleSectors)
        {
            int endX = Math.Min(map.Columns, (sx + 1) * Sectors.Size);
            int endY = Math.Min(map.Height, (sy + 1) * Sectors.Size);
            for (int y = sy * Sectors.Size; y < endY; y++)
            for (int x = sx * Sectors.Size; x < endX; x++)
            {
                var coord = new HexCoord(x, y);
                // The sector range is clamped to the map's bounds, but the map may still leave out
                // some coordinates inside it.
                if (!map.Contains(coord)) continue;
                int player = world.OwnerOf(coord);
                if (player < 0) continue;
                if (!_staticArea.HasPoint(Flat(coord))) continue;

                foreach (HexDirection d in HexDirections.All)
                {
                    HexCoord neighbor = coord.Neighbor(d);
                    // Tiles off the map's edge don't count as a border, so territory running to
                    // the edge has no posts there.
                    if (!map.Contains(neighbor) || world.OwnerOf(neighbor) == player) continue;

                    Vector3 at = V(Ground3D.At(coord, map));
                    _signs.AddStanding(at, new Vector3(1.8f, 5f, 1.8f), 0f, new Color(0.75f, 0.73f, 0.68f));
                    _signs.AddStanding(at + Up(5f), new Vector3(2.6f, 2.2f, 2.6f), 0f, WorldView.PlayerColor(player));
                    // A tile with several foreign neighbours still gets only one post; without the
                    // break it would draw stacked copies at the same spot.
                    break; // one marker per tile: the first corner we find
                }
            }
        }

        _signs.End();
    }

    /// <summary>Whether a spot lies in a sawmill's yard, where no tree grows.</summary>
    private bool InYard(Vector3 at)
    {
        foreach (Vector4 yard in _yards)
        {
            float dx = at.X - yard.X;    // local to the door: along the wall, out front
            float dz = at.Z - yard.Y;
            // With (z, w) = (cos, sin) of the turn, along and out_ undo the yard's rotation; for a
            // turn of 0 they are simply dx and dz.
            float along = dx * yard.Z + dz * yard.W;       // (z, w) = the turn
            float out_ = -dx * yard.W + dz * yard.Z;
            // To one side along the wall, hardly behind its front, and within an
            // ellipse (112 along, 56 out):
            if (along < 0f && out_ > -6f
                && along * along / (112f * 112f) + out_ * out_ / (56f * 56f) < 0.85f) return true;
        }
        return false;
    }

    /// <summary>The material for a converted model's surface: one spatial
    /// shader over the surface's own BaseMaterial3D, taking its diffuse and
    /// normal textures; the relief depth may be set by MODEL_RELIEF.</summary>
    private static ShaderMaterial ModelMaterial(BaseMaterial3D imported)
    {
        var material = new ShaderMaterial { Shader = new Shader { Code = ModelShader } };
        material.SetShaderParameter("paint", imported.AlbedoTexture);
        material.SetShaderParameter("relief", imported.NormalTexture);
        // Parsed with the invariant culture so "0.5" reads the same on every locale; an unset or
        // unparsable value leaves the shader's default depth.
        if (float.TryParse(System.Environment.GetEnvironmentVariable("MODEL_RELIEF"), CultureInfo.InvariantCulture, out float relief))
            material.SetShaderParameter("relief_depth", relief);
        return material;
    }

    /// <summary>The sawmill as a model, standing where the host placed it and
    /// turned with it; false when there is no model to place.</summary>
    private bool PlaceSawmill(ClientBuilding building, Vector3 door)
    {
        // The lookup runs once; if the scene is absent, _sawmill stays null and every later call
        // returns false without touching the disk again.
        if (!_sawmillLooked)
        {
            _sawmillLooked = true;
            if (ResourceLoader.Exists(SawmillModel))
                _sawmill = ResourceLoader.Load<PackedScene>(SawmillModel, null, ResourceLoader.CacheMode.Reuse);
        }
        if (_sawmill is null) return false;

        if (!_models.TryGetValue(building.Id, out Node3D? node))
        {
            _models[building.Id] = node = _sawmill.Instantiate<Node3D>();
            // Its materials, rebuilt: its own diffuse and normals, through the shared shader, so the
            // ground and the house read as one world.
            foreach (MeshInstance3D mesh in node.FindChildren("*", "MeshInstance3D").OfType<MeshInstance3D>())
            {
                for (int i = 0; i < mesh.Mesh.GetSurfaceCount(); i++)
                    if (mesh.Mesh.SurfaceGetMaterial(i) is BaseMaterial3D surface)
                        mesh.SetSurfaceOverrideMaterial(i, ModelMaterial(surface));
            }
            AddChild(node);
        }

        Basis basis = Turned(building.Turn);
        // The model's centre, seen from the door: along the wall, up, and out.
        var localDoor = new Vector3(51.8f, 33.399998f, 19.6f);
        // The scale sits inside the basis, so it applies to the model's own geometry; localDoor is
        // turned but not scaled, so it is already in world units.
        node.Transform = new Transform3D(basis * Basis.FromScale(new Vector3(SawmillScale, SawmillScale, SawmillScale)),
            door + basis * localDoor);
        _modelsUsed.Add(building.Id);

        // Its yard: 50 further along from the model's centre, turned with it; no tree grows there (see InYard).
        Vector3 spreadOut = door + basis * (localDoor + new Vector3(50f, 0f, 0f));
        // Only the X column of the basis is kept, as (cos, sin) of the turn; InYard rotates back
        // into the door's frame with it, which holds only because the turn is about Vector3.Up
        // alone.
        _yards.Add(new Vector4(spreadOut.X, spreadOut.Z, basis.X.X, basis.X.Z));
        return true;
    }

    /// <summary>A spot of the sawmill, in host-track metres, pointing on the entry side (the middle of the wall: the air handling).
    /// Along the wall and out from its door, on the ground: the same as the host's own building meters.</summary>
    private static Vector3 InSawmill(float along, float out_) =>
        new((along + SawmillWall) * SawmillScale + 6f, 0f, (SawmillDoor + out_) * SawmillScale);

    /// <summary>A turn around the spot's story: the host's turn direction is negative here.</summary>
    private static Basis Turned(int turn) =>
        new(Vector3.Up, -turn * (float)System.Math.PI / 3f);

    /// <summary>The colour of one part of a building's block, by the faction that built it.</summary>
    private static Color Paint(BlockPaint paint, ClientBuilding building, Color owner)
    {
        bool romans = building.Faction == Faction.Forest;
        bool asians = building.Faction == Faction.Steppe;
        switch (paint)
        {
            case BlockPaint.Wall:
                return romans ? new Color(0.9f, 0.86f, 0.76f) : asians ? new Color(0.86f, 0.74f, 0.56f) : new Color(0.62f, 0.45f, 0.27f);
            case BlockPaint.Roof:
                return romans ? new Color(0.78f, 0.26f, 0.14f) : asians ? new Color(0.14f, 0.56f, 0.62f) : new Color(0.28f, 0.18f, 0.1f);
            case BlockPaint.Trim:
                // A stopped building shows its colour darkened.
                return building.Stopped
                    ? WorldView.BuildingColor(building.Type).Darkened(0.6f)
                    : WorldView.BuildingColor(building.Type);
            case BlockPaint.Door:
                return new Color(0.16f, 0.1f, 0.06f);
            case BlockPaint.Owner:
                return owner;
            case BlockPaint.Ground:
                // Only 8% of the owner's colour shows, just a tint over the brown yard.
                return new Color(0.5f, 0.41f, 0.3f).Lerp(owner, 0.08f);
            case BlockPaint.Pole:
                return new Color(0.44f, 0.34f, 0.24f);
            case BlockPaint.Foundation:
                return new Color(0.62f, 0.45f, 0.25f);
            case BlockPaint.Ore:
                // Any building type other than the three mines gets the pale grey.
                return building.Type switch
                {
                    BuildingType.CoalMine => new Color(0.12f, 0.12f, 0.12f),
                    BuildingType.IronMine => new Color(0.7f, 0.38f, 0.25f),
                    BuildingType.GoldMine => new Color(1f, 0.85f, 0.2f),
                    _ => new Color(0.78f, 0.78f, 0.8f),
                };
            case BlockPaint.Stone:
                return romans ? new Color(0.7f, 0.64f, 0.55f) : asians ? new Color(0.8f, 0.7f, 0.54f) : new Color(0.6f, 0.6f, 0.62f);
            default:
                return new Color(0.12f, 0.11f, 0.1f);
        }
    }

    /// <summary>The placement hints for the building being placed: green level ground,
    /// yellow a dig, red too steep. Redrawn only when the hints or the ground change.</summary>
    private void DrawDots(ClientWorld world)
    {
        PlacementMap? placement = Placement;
        if (placement is null || !placement.Type.HasValue)
        {
            // -1 marks "already cleared", so the empty Begin/End runs once when placing stops, not
            // every frame.
            if (_dotsVersion != -1)
            {
                _dots.Begin();
                _dots.End();
                _dotsVersion = -1;
            }
            return;
        }

        // Summing two counters can repeat a total after both change (5 + 3 and 4 + 4 are both 8),
        // which would leave stale dots on screen.
        int version = placement.Version + world.GroundVersion;
        if (version == _dotsVersion) return;
        _dotsVersion = version;

        _dots.Begin();
        foreach ((HexCoord coord, Ground ground) in placement.Dots)
        {
            Color color = ground switch
            {
                Ground.Flat => LevelDot,
                Ground.SomeDigging => DigDot,
                _ => SteepDot,
            };
            // Raised 1.2 above the ground so the dots don't sink into the terrain.
            _dots.Add(V(Ground3D.At(coord, world.Map)) + Up(1.2f), new Vector3(5.5f, 1f, 5.5f), color);
        }
        _dots.End();
    }

    /// <summary>A flat slab over one tile, sized by scale.</summary>
    private void Slab(HexMap map, HexCoord tile, float scale, Color color) =>
        _marks.Add(V(Ground3D.At(tile, map)) + Up(1.4f), new Vector3(17f * scale, 0.6f, 15f * scale), color);
}
