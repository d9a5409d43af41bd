/*
 * Lays out the static decoration of the visible hex land: ground scatter, bushes and cacti, trees,
 * rocks, crops, fish, and settler outposts with an occasional idle figure. Each routine walks the
 * tiles around _staticArea and draws every random choice from a hash of the tile, so the same
 * world state redraws the same placement. DrawStanding opens _standing and the optional _flora
 * buffer, adds trees, rocks, crops and fish, and closes _standing. It then appends bushes to the
 * still-open flora buffer before closing it. DrawScatter fills _scatter on its own, and Boulder
 * writes to whichever buffer can show a rock.
 */
using System.Linq;
using Godot;
using Settlings.Client.Core;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client;

public partial class WorldView3D : Node3D, IGameView
{
    /// <summary>The ground scatter of the visible land: grass, flowers, ferns, stones, reeds and pads by terrain,
    /// kept off crops, rock ground, buildings and seed yards, and left out where the ground cover is low.</summary>
    private void DrawScatter(ClientWorld world, float large, float small)
    {
        var map = world.Map;
        // Begin runs before the early return, so Begin and End stay paired even when nothing is
        // drawn.
        _scatter.Begin();
        if (large <= 0 && small <= 0)
        {
            _scatter.End();
            return;
        }

        // ScatterGround carries the map and both sizes, and is handed by reference to every
        // PlantPiece call on the tile.
        var ground = new ScatterGround { map = map, large = large, small = small };
        var area = _staticArea;
        // Rows covering the area's vertical span, widened by one row on each side and clamped to
        // the map; with area.Position.Y at 2.5 row heights, floor gives 2 and the loop starts at
        // row 1.
        int z0 = System.Math.Max(0, (int)System.MathF.Floor(area.Position.Y / HexLayout.RowHeight) - 1);
        int z1 = System.Math.Min(map.Height - 1, (int)System.MathF.Ceiling(area.End.Y / HexLayout.RowHeight) + 1);
        for (int z = z0; z <= z1; z++)
        {
            // Each row z is shifted by z half-tiles, so that shift is added before dividing to
            // turn world X into a column; for z = 4 a left edge at X = 0 starts at column 2 - 1 =
            // 1. Columns are not clamped, which is why the Contains check follows.
            int x0 = (int)System.MathF.Floor((area.Position.X + z * HexLayout.TileWidth * 0.5f) / HexLayout.TileWidth) - 1;
            int x1 = (int)System.MathF.Ceiling((area.End.X + z * HexLayout.TileWidth * 0.5f) / HexLayout.TileWidth) + 1;
            for (int x = x0; x <= x1; x++)
            {
                var tile = new HexCoord(x, z);
                if (!map.Contains(tile)) continue;
                int i = map.IndexOf(tile);
                // Scatter follows the drawn terrain; water, snow and any terrain marked cosmetic
                // get none.
                var kind = map.DrawnAt(i);
                if (kind is Terrain.Water or Terrain.Snow) continue;
                if (TerrainRules.Info(kind).Cosmetic) continue;
                var cover = world.GroundCover(tile); // 1 on full grass-gated ground
                if (cover < 0.12f) continue;
                if (world.Crops.ContainsKey(tile) || world.IsRockGround(tile) ||
                    world.BuildingCovering(tile) != null) continue;
                // The yard test runs only when yards exist and is made at the tile's ground point.
                if (_yards.Count > 0 && InYard(V(Ground3D.At(tile, map)))) continue; // seed yards wear no cover
                bool tree = world.Trees.ContainsKey(tile);
                unchecked
                {
                    // Salting the tile hash keeps scatter rolls apart from the unsalted hash used
                    // for trees and boulders and from the differently salted bush hash.
                    uint h = Hash(tile) ^ 0x9E3779B9u;
                    var centre = HexLayout.Center(tile);
                    var fog = Terrain3D.FogUv(tile, map);
                    // The tile's rolls, and where its pieces land, each drawn from its own seed.
                    var seed = new ScatterSeed { h = h, centre = centre, cover = cover, fog = fog };
                    // Hl, Hn and P all advance the one ScatterSeed, so the order of calls below
                    // decides which roll each choice receives; adding, removing or reordering a
                    // call reshuffles every later piece on the tile.
                    float Hl() => NextRandom(ref seed);
                    (float, float) Hn() => JitteredSpot(ref seed);
                    void P(Scatter3D.Piece piece, (float, float) at, float size, Color colour, Color second, bool big = false)
                        => PlantPiece(ref ground, ref seed, piece, at, size, colour, second, big);
                    // drift blends two noise fields (scales 85 and 31, weights 0.6 and 0.4);
                    // flowers and the petal pick sample offset fields so they vary apart from it.
                    // The 0.999 keeps a field value of exactly 1 from indexing past the end of
                    // Petals.
                    float drift = Drift(centre.X, centre.Y, 85f) * 0.6f + Drift(centre.X + 300f, centre.Y, 31f) * 0.4f;
                    float flowers = Drift(centre.X - 500f, centre.Y + 200f, 55f);
                    var petal = Petals[(int)(Drift(centre.X + 900f, centre.Y - 400f, 120f) * Petals.Length * 0.999f)];
                    var grass = new Color(0.4f, 0.57f, 0.19f, 1f);
                    var stalk = new Color(0.2f, 0.4f, 0.15f, 1f);

                    // Tree tiles get three pieces on a ring 3.5 to 7 from the centre, squashed to
                    // 0.8 in depth, and skip all terrain scatter through the continue.
                    if (tree)
                    {
                        for (int k = 0; k < 3; k++)
                        {
                            float a = Hl() * Mathf.Tau;
                            float r = 3.5f + Hl() * 3.5f;
                            var o = (centre.X + Mathf.Cos(a) * r, centre.Y + Mathf.Sin(a) * r * 0.8f);
                            // RoughGrass always gets ferns and spends no extra roll here; other
                            // terrain takes a fern on a 30% roll.
                            if (kind == Terrain.RoughGrass || Hl() < 0.3f)
                                P(Scatter3D.Piece.Fern, o, 0.75f, new Color(0.24f, 0.44f, 0.17f, 1), default);
                            else
                                P(Scatter3D.Piece.Grass, o, 0.9f, grass.Darkened(0.12f), default);
                        }
                        continue;
                    }
                    else
                    {
                        // Bullrushes lean toward a neighbouring freshwater tile.
                        HexCoord? wet = null;
                        // The listed terrains never look for water; the rest take the first
                        // neighbour, in HexDirections.All order, whose true terrain is water or
                        // shallows.
                        if (kind is not (Terrain.Desert or Terrain.Savanna or Terrain.Mountain
                            or Terrain.Swamp or Terrain.Scree or Terrain.Shallows))
                            foreach (var dir in HexDirections.All)
                            {
                                var n = tile.Neighbor(dir);
                                if (map.Contains(n) && map.TerrainAt(map.IndexOf(n)) is Terrain.Water or Terrain.Shallows)
                                    { wet = n; break; }
                            }
                        if (wet is { } W)
                        {
                            var centreW = HexLayout.Center(W);
                            for (int k = 0; k < 2; k++)
                            {
                                // Each of the two rushes appears on a 75% roll; a skipped rush
                                // still spends one roll. It stands 28% to 44% of the way toward
                                // the wet tile, shifted up to 4.5 sideways and 0.4 of that in
                                // depth.
                                if (Hl() >= 0.75f) continue;
                                float towardWet = 0.28f + Hl() * 0.16f;
                                const float Scatter = 9.0f;
                                float rnd = (Hl() - 0.5f) * Scatter;
                                P(Scatter3D.Piece.Bullrush,
                                  (Mathf.Lerp(centre.X, centreW.X, towardWet) + rnd,
                                   Mathf.Lerp(centre.Y, centreW.Y, towardWet) + rnd * 0.4f),
                                  1.1f, new Color(0.30f, 0.46f, 0.18f, 1), new Color(0.34f, 0.21f, 0.12f, 1), true);
                            }
                            // Tiles beside water always add one tall grass here, then still fall
                            // through to their terrain's scatter below.
                            P(Scatter3D.Piece.TallGrass, Hn(), 1.0f, new Color(0.3f, 0.46f, 0.17f, 1), default);
                        }
                    }

                    switch (kind)
                    {
                        // Four pieces, each a flower clump with chance 0.45 + 0.4 × flowers (0.65
                        // at flowers 0.5), else a grass tuft. A clump keeps the tile's petal
                        // colour 70% of the time, otherwise it takes a fresh random petal.
                        case Terrain.Meadow:
                            for (int k = 0; k < 4; k++)
                                if (Hl() < 0.45f + flowers * 0.4f)
                                    P(Scatter3D.Piece.Flowers, Hn(), 1f, stalk, Hl() < 0.7f ? petal : Petals[(int)(Hl() * Petals.Length * 0.999f)]);
                                else
                                    P(Scatter3D.Piece.Grass, Hn(), 1f, new Color(0.44f, 0.6f, 0.21f, 1), default);
                            break;
                        case Terrain.Grass:
                            // Tufts need drift above 0.42; each of four appears with chance (drift
                            // − 0.3) × 3, so drift 0.5 gives 0.6 and drift from about 0.633 up
                            // places all four. A single flower clump follows only where flowers
                            // exceed 0.7, on a 60% roll.
                            if (drift > 0.42f) for (int k = 0; k < 4; k++) if (Hl() < (drift - 0.3f) * 3) P(Scatter3D.Piece.Grass, Hn(), 1.05f, grass, default);
                            if (flowers <= 0.7f || Hl() >= 0.6f) break;
                            P(Scatter3D.Piece.Flowers, Hn(), 0.9f, stalk, petal);
                            break;
                        case Terrain.RoughGrass:
                            // Where flowers exceed 0.46 each slot is a fern on an 80% roll; a
                            // failed roll, or lower flowers, gives tall grass only when drift
                            // exceeds 0.35.
                            for (int k = 0; k < 3; k++)
                                if (flowers > 0.46f && Hl() < 0.8f) P(Scatter3D.Piece.Fern, Hn(), 1f, new Color(0.23f, 0.43f, 0.16f, 1), default);
                                else if (drift > 0.35f) P(Scatter3D.Piece.TallGrass, Hn(), 0.95f, new Color(0.3f, 0.45f, 0.16f, 1), default);
                            break;
                        case Terrain.Steppe: // ochre loam
                            // Each of three tufts needs drift above 0.4 and passes with chance
                            // (drift − 0.28) × 2.6, about 0.57 at drift 0.5; 30% of them are tall
                            // grass.
                            if (drift > 0.4f) for (int k = 0; k < 3; k++) if (Hl() < (drift - 0.28f) * 2.6f) P(Hl() < 0.3f ? Scatter3D.Piece.TallGrass : Scatter3D.Piece.Grass, Hn(), 1f, new Color(0.66f, 0.58f, 0.29f, 1), default);
                            if (Hl() < 0.05f) P(Scatter3D.Piece.Stones, Hn(), 0.8f, new Color(0.56f, 0.52f, 0.45f, 1), default);
                            break;
                        case Terrain.Savanna:
                            // Stones come only with drift above 0.55 and grass only below 0.3, so
                            // drift between the two leaves the tile bare.
                            if (drift > 0.55f && Hl() < 0.45f) P(Scatter3D.Piece.Stones, Hn(), 0.9f, new Color(0.66f, 0.55f, 0.38f, 1), default);
                            if (drift < 0.3f && Hl() < 0.25f) P(Scatter3D.Piece.Grass, Hn(), 0.8f, new Color(0.62f, 0.55f, 0.28f, 1), default);
                            break;
                        case Terrain.Scree:
                            // Two stones, each with chance 0.3 + 0.7 × drift; a low tuft follows
                            // only where drift is under 0.35, on a 30% roll.
                            for (int k = 0; k < 2; k++) if (Hl() < 0.3f + drift * 0.7f) P(Scatter3D.Piece.Stones, Hn(), 1.1f, new Color(0.5f, 0.49f, 0.48f, 1), default);
                            if (drift >= 0.35f || Hl() >= 0.3f) break;
                            P(Scatter3D.Piece.TallGrass, Hn(), 0.7f, new Color(0.36f, 0.44f, 0.2f, 1), default);
                            break;
                        case Terrain.Mountain: // break up the peak's flat plane
                            // Stone chance rises with drift, from none at drift 0 to 80% at drift
                            // 1.
                            if (Hl() < drift * 0.8f) P(Scatter3D.Piece.Stones, Hn(), 1.2f, new Color(0.45f, 0.44f, 0.45f, 1), default);
                            break;
                        case Terrain.Desert:
                            // A 14% roll places grains; of those, 40% are pale and the rest
                            // darker.
                            if (Hl() < 0.14f) P(Scatter3D.Piece.Stones, Hn(), 0.6f, Hl() < 0.4f ? new Color(0.86f, 0.82f, 0.74f, 1f) : new Color(0.58f, 0.52f, 0.44f, 1f), default); // pale grains over the tawny dust
                            if (drift > 0.62f && Hl() < 0.6f)
                                P(Scatter3D.Piece.TallGrass, Hn(), 0.8f, new Color(0.58f, 0.62f, 0.32f, 1f), default);
                            break;
                        case Terrain.Shallows:
                            // Rushes on a 45% roll, pads on a 40% roll, their flowers white or
                            // pink with even odds.
                            if (Hl() < 0.45f) P(Scatter3D.Piece.Bullrush, Hn(), 1.17f, new Color(0.28f, 0.44f, 0.18f, 1), new Color(0.34f, 0.21f, 0.12f, 1), true);
                            if (Hl() < 0.4f) P(Scatter3D.Piece.Pads, Hn(), 0.9f, new Color(0.22f, 0.44f, 0.2f, 1), Hl() < 0.5f ? new Color(0.97f, 0.95f, 0.9f, 1f) : new Color(0.94f, 0.62f, 0.72f, 1f));
                            break;
                        case Terrain.Swamp:
                            // Two rushes at 70% each, reeds on every swamp tile, and pads on half
                            // of them.
                            for (int k = 0; k < 2; k++) if (Hl() < 0.7f)
                                    P(Scatter3D.Piece.Bullrush, Hn(), 1.23f, new Color(0.3f, 0.4f, 0.16f, 1f), new Color(0.3f, 0.19f, 0.11f, 1f), true);
                            P(Scatter3D.Piece.TallGrass, Hn(), 1f, new Color(0.34f, 0.4f, 0.15f, 1f), default); // reeds
                            if (Hl() < 0.5f) P(Scatter3D.Piece.Pads, Hn(), 1f, new Color(0.24f, 0.4f, 0.18f, 1f), new Color(0.95f, 0.92f, 0.7f, 1f));
                            break;
                    }
                }
            }
        }

        _scatter.End();
    }

    /// <summary>Bushes ride the grown-in ground, skipped under trees, crops, rock and buildings: pure per-tile and
    /// deterministic, so the flora buffer restages its bushes when growth or ground moves.</summary>
    private void DrawBushes(ClientWorld world, float grown)
    {
        var map = world.Map;

        var area = _staticArea;
        int z0 = System.Math.Max(0, (int)System.MathF.Floor(area.Position.Y / HexLayout.RowHeight) - 1);
        int z1 = System.Math.Min(map.Height - 1, (int)System.MathF.Ceiling(area.End.Y / HexLayout.RowHeight) + 1);
        for (int z = z0; z <= z1; z++)
        {
            int x0 = (int)System.MathF.Floor((area.Position.X + z * HexLayout.TileWidth * 0.5f) / HexLayout.TileWidth) - 1;
            int x1 = (int)System.MathF.Ceiling((area.End.X + z * HexLayout.TileWidth * 0.5f) / HexLayout.TileWidth) + 1;
            for (int x = x0; x <= x1; x++)
            {
                var tile = new HexCoord(x, z);
                if (!map.Contains(tile)) continue;

                // A different salt from scatter keeps the bush rolls apart from the scatter rolls
                // of the same tile.
                uint h = Hash(tile) ^ 0x5BD1E995u;
                // Bits 8 to 23 give a roll from 0 to 1. No density below exceeds 0.10, so anything
                // above that is dropped before the costlier lookups.
                float roll = (h >> 8 & 0xFFFF) / 65535f;
                if (roll > 0.1f) continue;
                uint h2 = unchecked(h * 0x85EBCA77u);
                var kind = map.DrawnAt(map.IndexOf(tile));
                var centre = HexLayout.Center(tile);
                float drift = Drift(centre.X, centre.Y, 85f) * 0.6f + Drift(centre.X + 300f, centre.Y, 31f) * 0.4f;
                // The roll must fall under this density: RoughGrass keeps 10% of tiles, Grass 1%
                // or 3.5% where drift is high, and unlisted terrain none.
                float density = kind switch
                {
                    Terrain.Grass => drift > 0.6f ? 0.035f : 0.01f,
                    Terrain.Meadow => 0.03f,
                    Terrain.RoughGrass => 0.10f,
                    Terrain.Steppe => 0.025f,
                    Terrain.Savanna => drift > 0.5f ? 0.05f : 0.012f,
                    Terrain.Swamp => 0.08f,
                    _ => 0f,
                };
                if (roll >= density) continue;
                // Occupied tiles are checked only after the cheap rolls have passed.
                if (world.Trees.ContainsKey(tile) || world.Crops.ContainsKey(tile) || world.IsRockGround(tile) || world.BuildingCovering(tile) != null) continue;

                // Size is grown × ground cover × 1.2 to 2.1 from the top byte, with 15% more on
                // rough grass; grown 1, cover 0.5 and a top byte of 0 give 0.6. Anything under
                // 0.15 is dropped.
                var s = grown * world.GroundCover(tile) * (1.2f + (h >> 24 & 0xFF) / 255f * 0.9f) * (kind == Terrain.RoughGrass ? 1.15f : 1f);
                if (s < 0.15f) continue;
                const float jitter = 0.7f;
                // Nibbles at bits 4 and 28 shift the bush up to 35% of a tile width or row height
                // from the centre.
                float px = centre.X + ((h >> 4 & 0xF) / 15f - 0.5f) * HexLayout.TileWidth * jitter;
                float pz = centre.Y + ((h >> 28 & 0xF) / 15f - 0.5f) * HexLayout.RowHeight * jitter;
                // Height is sampled at the depth-scaled z, and the bush sits 0.3 below it.
                var pos = new Vector3(
                    px,
                    Ground3D.HeightAt(map, px, pz * Ground3D.DepthScale) - 0.3f,
                    pz * Ground3D.DepthScale);
                // Dry ground and coast get a fixed lean and light; elsewhere both vary per tile.
                bool dry = kind is Terrain.Savanna or Terrain.Steppe;
                // Savanna and steppe lean 0.8 and swamp 0.4; other terrain leans ±0.35 from bits
                // 16 to 23 and takes a light of 0.95 to 1.25 from bits 20 to 23.
                float lean = dry ? 0.8f : kind == Terrain.Swamp ? 0.4f : ((h >> 16 & 0xFF) / 255f - 0.5f) * 0.7f;
                float light = dry ? 0.95f : kind == Terrain.Swamp ? 0.8f : 0.95f + (h >> 20 & 0xF) / 15f * 0.3f;
                // Savanna grows a rare acacia among its cacti.
                string form = kind != Terrain.Savanna ? "bush"
                    : (h2 >> 8 & 0xFFFF) < 1966.05f && _flora.Has("acacia") ? "acacia" : "cactus";
                // A form with no sprite is dropped, so savanna shows nothing without a cactus
                // sprite.
                if (!_flora.Has(form)) continue;
                if (form != "bush")
                {
                    // Cacti and acacias replace the bush size, lean and light: cacti scale 1.7 to
                    // 2.6 and acacias 1.0 to 1.3, both times growth and cover.
                    s = grown * world.GroundCover(tile) * (form == "cactus" ? 1.7f + (h >> 24 & 0xFF) / 255f * 0.9f : 1f + (h >> 24 & 0xFF) / 255f * 0.3f);
                    lean = 0.15f;
                    light = form == "cactus" ? 1.25f : 1f;
                }
                // Bits from 12 up choose the sprite variant and the low byte the yaw.
                _flora.Add(form, h >> 12, pos, s, (h & 0xFF) / 255f * Mathf.Tau, lean, light, Terrain3D.FogUv(tile, map));
            }
        }
    }

    /// <summary>A settler's outpost: a hut with a flag in the player's colour. Now and then the settler steps
    /// into the doorway for an idle — as the model when the crowd is detailed, else as boxes.</summary>
    private void DrawOutpost(ClientWorld world, ClientSettler spy, HexCoord tile, float renderTick)
    {
        var g = V(Ground3D.At(tile, world.Map));
        // The tile hash's low byte fixes the hut's yaw, so the hut faces the same way on every
        // redraw.
        var r = new Basis(Vector3.Up, (Hash(tile) & 0xFF) / 255f * Mathf.Tau); // fixed per tile
        var timber = new Color(0.68f, 0.66f, 0.48f, 1) { A = 0.65f };
        // The hut is a translucent timber box. Its doorway sits at the +Z end wall, while the pole
        // and flag stand at the −Z end, the flag offset 1.1 along X.
        _props.Add(BlockShape.Box, r, g + Up(4f), new Vector3(10f, 8f, 13f), timber); // long walls
        _props.Add(BlockShape.Box, r, g + Up(2.6f) + r.Z * 6.3f, new Vector3(5.2f, 5.2f, 0.8f), new Color(0.08f, 0.07f, 0.06f, 1)); // the doorway, at the end wall
        _figures.Add(r, g + Up(9f) - r.Z * 6.2f, new Vector3(0.5f, 3f, 0.5f), Wood, default); // the pole
        _figures.Add(r, g + Up(10f) - r.Z * 6.2f + r.X * 1.1f, new Vector3(1.8f, 1.1f, 0.3f), WorldView.PlayerColor(spy.Player), default);

        // The idle repeats every 26-40 render ticks per settler; each cycle picks a look or a sway.
        float period = 26f + (uint)(spy.Id * 2654435761L >> 20) % 15u;
        // clock is renderTick / 14 plus a phase of 1.7 per settler Id, so outposts do not idle in
        // step. With clock 100 and period 30, cycle is 3 and a is 10.
        float clock = renderTick / 14f + spy.Id * 1.7f;
        int cycle = (int)System.MathF.Floor(clock / period);
        float a = clock - cycle * period;
        // pick mixes Id and cycle, so each cycle chooses afresh. A look needs a crowd whose sheet
        // has the idle-look clip, and then one hashed bit.
        uint pick = (uint)(spy.Id * 73856093 ^ cycle * 19349663);
        bool look = _crowd != null && _crowd.Sheet.Has("idle-look") && ((pick ^ pick >> 13) * 1274126177u >> 9 & 1u) == 0u;
        // A look lasts as long as its clip and a sway lasts 3; for the rest of the period the
        // settler stays indoors and nothing is drawn.
        float dur = look ? _crowd!.Sheet.Seconds("idle-look") : 3f;
        if (a > dur) return;

        // k climbs from 0 to 1 over the first 0.6 of the idle and falls back over the last 0.6,
        // eased by smoothstep; a = 0.3 gives 0.5 before and after easing. The sway is one full
        // sine of up to 0.7 radians over the idle.
        float k = Mathf.Clamp(Mathf.Min(a, dur - a) / 0.6f, 0f, 1f);
        k = k * k * (3f - 2f * k);
        float lean = look ? 0f : Mathf.Sin(a / dur * Mathf.Tau) * 0.7f;
        // The detailed model plays idle-look from time a, or idle from 0 while swaying, and steps
        // out from 4.6 to 7.6 along the hut's Z as k rises.
        if (_crowd != null && _detailed)
        {
            float yaw = (Hash(tile) & 0xFF) / 255f * Mathf.Tau + lean;
            var footFront = g + r.Z * (4.6f + 3f * k) - Up(9.712f);
            _crowd.Add(footFront, yaw, ModelHeight, look ? "idle-look" : "idle", look ? a : 0f, WorldView.PlayerColor(spy.Player), false, _crowd.Sheet.Look(world.FactionOf(spy.Player), SettlerKind.Carrier, spy.Id), 0.64f);
            return;
        }
        // Box fallback: a body box and a box above it, turned by the sway and stepping from 5.4 to
        // 7.6 out of the doorway.
        var rotation = r * new Basis(Vector3.Up, lean);
        var chest = g + Up(2.4f) + r.Z * (5.4f + 2.2f * k);
        _figures.Add(rotation, chest, new Vector3(2.4f, 2.6f, 2.4f), Skin, default);
        _figures.Add(rotation, chest + Up(1.7f), new Vector3(2.8f, 1.1f, 2.8f), new Color(0.24f, 0.36f, 0.2f, 1), default);
    }

    /// <summary>The static scenery of the visible land — trees, rocks, crops and fish standing in the world:
    /// immediate-mode so thousands of trees cost no scene nodes, and built only when the view rebuilds them.</summary>
    private void DrawStanding(ClientWorld world)
    {
        var map = world.Map;
        // Reset so that only trees and crops still growing in this pass set the earliest maturing
        // tick; it stays at int.MaxValue when none are growing.
        _nextTreeMatures = int.MaxValue;
        _standing.Begin();
        _flora?.Begin();
        foreach (var (tile, grownAt) in world.Trees)
        {
            if (!_staticArea.HasPoint(Flat(tile))) continue;
            // Maturity is recorded before the felling check, so a tree being felled still counts
            // toward _nextTreeMatures.
            bool grown = world.Tick >= grownAt;
            if (!grown) _nextTreeMatures = Mathf.Min(_nextTreeMatures, grownAt);
            if (_felling.ContainsKey(tile)) continue;
            unchecked
            {
                uint h = Hash(tile);
                var look = Look(tile, grown);
                float g = look.Scale, yaw = look.Yaw;
                var leaf = grown ? new Color(0.13f, 0.38f, 0.14f, 1) : new Color(0.5f, 0.74f, 0.3f, 1);
                // Bits 24 to 27 lighten the leaves by up to 0.12 per tile.
                leaf = leaf.Lightened((h >> 24 & 0xF) / 15f * 0.12f);
                var fog = Terrain3D.FogUv(tile, map);
                var at = V(Ground3D.At(tile, map));

                if (_flora != null)
                    _flora.Add(look.Kind, look.Pick, at, g, yaw, look.Warmth, look.Light, fog);
                else
                {
                    // Without flora, a tree is a trunk box and two leaf boxes, the top one turned
                    // a further 0.5 radians.
                    _standing.AddStanding(at, new Vector3(3.2f, 11f, 3.2f) * g, yaw, new Color(0.3f, 0.2f, 0.1f, 1), fog);
                    _standing.AddStanding(at + Up(9f * g), new Vector3(15f, 11f, 15f) * g, yaw, leaf.Darkened(0.12f), fog);
                    _standing.AddStanding(at + Up(20f * g), new Vector3(9.5f, 8f, 9.5f) * g, yaw + 0.5f, leaf.Lightened(0.08f), fog);
                }
            }
        }

        foreach (var (tile, rock) in world.Rocks)
        {
            if (!_staticArea.HasPoint(Flat(tile))) continue;
            var fog = Terrain3D.FogUv(tile, map);
            var at = V(Ground3D.At(tile, map));
            uint hash = Hash(tile);
            // Small rocks draw one boulder at the mean ground point of the tile and its NorthEast
            // and East neighbours, at half scale.
            if (rock.Size == RockSize.Small)
                // A boulder sits between the tile and two of its neighbours.
                Boulder((at + V(Ground3D.At(tile + HexDirections.Offset(HexDirection.NorthEast), map)) + V(Ground3D.At(tile + HexDirections.Offset(HexDirection.East), map))) / 3f, 0.5f, hash, fog);
            else
            {
                // Stage starts at 1 here; each stage entry gives an offset and a scale, and adding
                // i × 7919 to the hash gives every boulder its own look.
                var stages = RockStages[rock.Stage - 1];
                for (int i = 0; i < stages.Length; i++)
                    Boulder(at + new Vector3(stages[i].Item1.X, 0, stages[i].Item1.Y), stages[i].Item2, hash + (uint)(i * 7919), fog);
            }
        }

        // The nearest farm decides how a crop looks.
        var farms = world.Buildings.Values.Where(b => b.Type is BuildingType.GrainFarm or BuildingType.SunflowerFarm).ToList();
        foreach (var (tile, ripensAt) in world.Crops)
        {
            if (!_staticArea.HasPoint(Flat(tile))) continue;
            bool ripe = world.Tick >= ripensAt;
            if (!ripe) _nextTreeMatures = Mathf.Min(_nextTreeMatures, ripensAt);
            ClientBuilding? yard = null;
            foreach (var w in farms)
                if (yard == null || HexCoord.Distance(w.Tile, tile) < HexCoord.Distance(yard.Tile, tile)) yard = w;
            var fog = Terrain3D.FogUv(tile, map);
            if (yard != null && yard.Type == BuildingType.SunflowerFarm)
            {
                var at = V(Ground3D.At(tile, map));
                // Sunflowers grow a stalk 3.5 high, then 9 when ripe, with a yellow head box set
                // on top once ripe.
                _standing.AddStanding(at, ripe ? new Vector3(12f, 9f, 10f) : new Vector3(12f, 3.5f, 10f), 0f, new Color(0.30f, 0.52f, 0.20f, 1), fog);
                if (ripe)
                    _standing.AddStanding(at + Up(9f), new Vector3(13f, 2.4f, 11f), 0f, new Color(0.98f, 0.8f, 0.10f, 1), fog);
            }
            else _standing.AddStanding(V(Ground3D.At(tile, map)), ripe ? new Vector3(14f, 6f, 12f) : new Vector3(13f, 2.2f, 11f), 0f, ripe ? new Color(0.88f, 0.75f, 0.3f, 1) : new Color(0.5f, 0.72f, 0.32f, 1), fog);
        }

        foreach (var (tile, fish) in _fishWaters)
        {
            if (!_staticArea.HasPoint(Flat(tile))) continue;
            unchecked
            {
                uint h = Hash(tile);
                // A fish shows when bits from 12, taken mod 24, fall below fish, so larger values
                // show fish on more tiles and 24 or more on every tile. It drifts −4 to 4 in X and
                // −3 to 3 in Z.
                if ((h >> 12) % 24 < fish)
                {
                    var drift = V(Ground3D.At(tile, map)) + new Vector3((h >> 24) % 9 - 4f, 0.05f, (h >> 4) % 7 - 3f);
                    _standing.AddStanding(drift, new Vector3(1.6f, 0.5f, 5.5f), (h >> 16 & 0xFF) / 255f * Mathf.Tau, FishColor, Terrain3D.FogUv(tile, map));
                }
            }
        }

        _standing.End();
        // _standing is already closed, but the flora buffer is still open, so bushes must be added
        // here before _flora.End.
        if (_flora != null && _flora.Has("bush") && _bushGrown > 0f) DrawBushes(world, _bushGrown); // bushes go into the same flora buffer
        _flora?.End();
    }

    /// <summary>A boulder: the flora rock sprite when there is one, else a box sized and shaded by the hash.</summary>
    private void Boulder(Vector3 foot, float scale, uint hash, Vector4 fog)
    {
        // The sprite rock scales 0.75 to 1.65 times scale, sinks 0.5 into the ground, and takes
        // its yaw, tilt and light from separate hash bits.
        if (_flora != null && _flora.Has("rock"))
        {
            float rs = scale * (0.75f + (hash >> 20 & 0xF) / 15f * 0.9f);
            _flora.Add("rock", hash >> 4, foot - Up(0.5f), rs, (hash >> 8 & 0xFF) / 255f * Mathf.Tau, ((hash >> 24 & 0xF) / 15f - 0.4f) * 0.35f, 0.78f + (hash >> 16 & 0xF) / 15f * 0.4f, fog);
            return;
        }
        // The box fallback turns up to a quarter turn, greys from 0.5 to 0.62, and each side grows
        // by up to 15 from its own nibble before scaling.
        float yaw = (hash >> 8 & 0xFF) / 255f * Mathf.Pi / 2f;
        float gray = 0.5f + (hash >> 16 & 0xF) / 15f * 0.12f;
        var size = new Vector3(30f + (hash >> 20 & 0xF), 26f + (hash >> 24 & 0xF), 24f + (hash >> 28 & 0xF)) * scale;
        _standing.AddStanding(foot - Up(1f), size, yaw, new Color(gray, gray * 0.985f, gray * 0.96f, 1), fog); // a few percent cool
    }
}
