using System;
using Godot;
using Settlings.Client.Core;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Color = Godot.Color;

namespace Settlings.Client;

public partial class WorldView3D : Node3D, IGameView
{
    /// <summary>A soldier's gear, plate, rank stars and health over a figure already drawn.</summary>
    private void SoldierMarks(ClientSettler soldier, Vector3 at, Basis facing, float top)
    {
        switch (soldier.Kind)
        {
            case SettlerKind.Swordsman:
                Held(at, facing, -1, new Vector3(.6f, 8, .6f), new Color(0.55f, 0.35f, 0.15f), 0.15f);
                break;
            case SettlerKind.CaravanSwordsman:
            {
                Held(at, facing, -1, new Vector3(.6f, 8, .6f), new Color(0.7f, 0.6f, 0.45f), 0.15f);
                _figures!.Add(facing, at + Up(7.5f) - facing.Z * 2.4f, new Vector3(3.2f, 3.2f, 1.6f),
                    new Color(0.5f, 0.32f, 0.16f)); // shield on the arm
                break;
            }
            case SettlerKind.CaravanArcher:
            {
                Held(at, facing, 1, new Vector3(.8f, 6.5f, .8f), new Color(0.7f, 0.7f, 0.72f), .7f);
                _figures!.Add(facing, at + Up(7.5f) - facing.Z * 2.4f, new Vector3(3.2f, 3.2f, 1.6f),
                    new Color(0.5f, 0.32f, 0.16f));
                break;
            }
            case SettlerKind.Trapper:
                Held(at, facing, -1, new Vector3(.6f, 8, .6f), new Color(0.25f, 0.55f, 0.25f), 0.15f);
                _figures!.Add(facing, at + Up(5.5f) + facing.X * 3f, new Vector3(1.6f, 2.2f, 2.2f),
                    new Color(0.75f, 0.65f, 0.4f)); // shield forward
                break;
            case SettlerKind.HorseArcher:
                Held(at, facing, -1, new Vector3(.6f, 7, .6f), new Color(0.85f, 0.75f, 0.55f), 0.15f);
                break;
            case SettlerKind.NaphthaThrower:
            {
                var pot = facing.X * 4.4f + facing.Z * 1.6f;
                _figures!.Add(facing, at + Up(6.2f) + pot,
                    new Vector3(2.4f, 2.4f, 2.4f), new Color(0.62f, 0.3f, 0.16f));
                _figures.Add(facing, at + Up(7.8f) + pot, new Vector3(.8f, 1.2f, .8f), new Color(1f, 0.62f, 0.12f));
                _figures.Add(facing, at + Up(5.5f) - facing.X * 3f, new Vector3(1.8f, 2f, 1.8f),
                    new Color(0.62f, 0.3f, 0.16f));
                break;
            }
            default:
                Held(at, facing, 1, new Vector3(.8f, 7, .8f), new Color(0.88f, 0.9f, 0.95f), .7f);
                break;
        }

        var level = MilitaryRules.Level(soldier.Rank);
        var plate = MilitaryRules.Armoured(soldier.Rank);

        // _toolInHand is set only while a detailed figure with its tool is drawn, so that figure
        // gets no plate boxes.
        if (plate && !_toolInHand)
        {
            // Plate for an armoured rank, unless a tool is already shown in hand.
            var colour = new Color(0.52f, 0.36f, 0.2f);
            // A horse archer's plate sits 5.5 higher than other kinds'.
            var rise = soldier.Kind == SettlerKind.HorseArcher ? 5.5f : 0;
            _figures!.Add(facing, at + Up(rise + 8.9f), new Vector3(5.9f, 4.6f, 3.9f), colour);
            _figures.Add(facing, at + Up(rise + 11.3f), new Vector3(8.6f, 1.2f, 2.6f), colour.Darkened(0.2f));
        }

        // Little stars along the top for the rank itself.
        for (var star = 0; star < level; star++)
            _marks!.Add(_camera!.Basis, at + Up(top + 2.4f) + _camera.Basis.X * ((star - (level - 1) / 2f) * 2.2f),
                new Vector3(1.6f, 1.6f, 0.4f), new Color(1f, 0.82f, 0.2f));

        // Phantoms carry no health marks. Rank is kept at least 1 for the max-health lookup.
        if (soldier.Kind != SettlerKind.Phantom) Health(soldier, at, top + 2.2f,
            MilitaryRules.MaxHp(soldier.Kind, Math.Max(1, soldier.Rank)));
    }

    /// <summary>A soldier's health as five marks above him, only while he's hurt: green for what's
    /// left, red for what's lost.</summary>
    private void Health(ClientSettler settler, Vector3 at, float top, int max)
    {
        // Shows nothing for the dead (Hp at or below zero) or the unhurt (Hp at or above max), so
        // a healthy garrison carries no bars. The early return also keeps max above zero before
        // the division below.
        if (settler.Hp <= 0 || settler.Hp >= max) return;
        // Rounds up, so any health left shows at least one green mark: with max 50 and Hp 1, 5 * 1
        // / 50 = 0.1 rounds up to 1; with Hp 49, 4.9 rounds up to 5.
        var filled = (int)Math.Ceiling(5f * settler.Hp / max);
        for (var mark = 0; mark < 5; mark++)
            _marks!.Add(_camera!.Basis, at + Up(top + 2.6f) + _camera.Basis.X * ((mark - 2) * 2f), new Vector3(1.6f, 1.6f, 0.4f),
                mark < filled ? new Color(0.3f, 0.9f, 0.3f) : new Color(0.8f, 0.15f, 0.1f));
    }

    /// <param name="side">the ring's width.</param>
    private void Ring(Vector3 at, float side)
    {
        var low = at + Up(1.2f);
        // The front and back bars run the full width plus a bar's thickness, and the sides run
        // shorter by the same amount, so the corners meet without doubling up.
        _marks!.Add(low + new Vector3(0, 0, -side / 2), new Vector3(side + 1.2f, 0.6f, 1.2f), SelectedColor);
        _marks.Add(low + new Vector3(0, 0, side / 2), new Vector3(side + 1.2f, 0.6f, 1.2f), SelectedColor);
        _marks.Add(low + new Vector3(-side / 2, 0, 0), new Vector3(1.2f, 0.6f, side - 1.2f), SelectedColor);
        _marks.Add(low + new Vector3(side / 2, 0, 0), new Vector3(1.2f, 0.6f, side - 1.2f), SelectedColor);
    }

    /// <summary>One beast from its <see cref="BeastModel"/>: out of its herd's figures when
    /// <paramref name="detailed"/>, otherwise a box for body and head (and one per leg when detailed).</summary>
    private void DrawBeast(Beast beast, Vector3 at, float yaw, float stride, bool walking,
        bool grazing, bool detailed, float seconds, float step = float.NaN)
    {
        var model = BeastRules.Of(beast).Model;

        // A breed with no herd figures falls back to boxes even when detailed.
        if (detailed && _herds.TryGetValue(beast, out var herd))
        {
            if (walking && !float.IsNaN(step))
                // Re-time the step to the walk clip's own length, so the strides match the legs.
                seconds = step * Mathf.Max(1, Mathf.Round(20 / (1.94f * model.Legs)))
                    * herd.Sheet.Seconds("walk");
            herd.Add(at, yaw, BeastHeight(herd, model), walking ? "walk" : grazing ? "graze" : "idle",
                seconds, new Color(model.Color.X, model.Color.Y, model.Color.Z));
            return;
        }

        var turn = new Basis(Vector3.Up, yaw);
        var coat = new Color(model.Color.X, model.Color.Y, model.Color.Z);

        // Legs and body in one box (keeps the figure count down), head forward at its own height.
        var body = model.Legs + model.Body.Y / 2f;
        _figures!.Add(turn, at + Up(body), new Vector3(model.Body.X, model.Body.Y, model.Body.Z),
            coat);
        // A grazing head drops to 72% of leg height; otherwise it sits on top of the body, with a
        // small overlap of 0.1.
        var head = grazing ? model.Legs * 0.72f : body + model.Body.Y / 2f + model.Head.Y / 2f - .1f;
        _figures.Add(turn, at + Up(head) + turn.Z * (model.Body.Z / 2 + model.Head.Z / 3f),
            new Vector3(model.Head.X, model.Head.Y, model.Head.Z), coat.Darkened(.12f));

        if (!detailed) return;

        for (var leg = 0; leg < 4; leg++)
        {
            // Legs 0 and 3 swing one way and legs 1 and 2 the other, so diagonal pairs move
            // together.
            var stroke = turn * new Basis(Vector3.Right, stride * (leg % 3 == 0 ? .6f : -.6f));
            // Even legs sit on one side and odd legs on the other; legs 0 and 1 are at the front,
            // 2 and 3 at the back.
            var corner = at + Up(model.Legs) + turn.X * (leg % 2 == 0 ? -.32f : .32f) * model.Body.X
                + turn.Z * (leg < 2 ? .37f : -.37f) * model.Body.Z;
            // Hangs each leg down from its hip along the swung axis, so it pivots at the body
            // rather than at its middle.
            _figures.Add(stroke, corner - stroke.Y * model.Legs / 2,
                new Vector3(.8f, model.Legs, .8f), coat.Darkened(.3f));
        }
    }

    /// <summary>Where a figure stands on <paramref name="horse"/>'s back, measured out of its model's
    /// own parts.</summary>
    private static float Saddle(BeastModel horse) =>
        horse.Legs + horse.Body.Y * 0.97f - 6.81296f;

    /// <summary>A herd figure's height in world units: the sheet's height scaled by the model's back
    /// against the sheet's own back.</summary>
    private static float BeastHeight(FigureCrowd herd, BeastModel model) =>
        herd.Sheet.Back > 0f ? herd.Sheet.Height * (model.Legs + model.Body.Y) / herd.Sheet.Back
            : (model.Legs + model.Body.Y); // a sheet without a back keeps the model's height

    /// <summary>Beasts grazing in the paddocks of the buildings that tend them, per breed.</summary>
    private void DrawPaddocks(ClientWorld world, Rect2 cull, bool detailed)
    {
        foreach (var building in world.Buildings.Values)
        {
            // Building sites have no paddock.
            if (building.IsSite) continue;
            var recipe = ProductionRules.For(building.Type);
            if (recipe?.Style != WorkStyle.Workshop) continue;

            if (recipe.Beast is not { } raised) continue;
            var bredTraits = BeastRules.Of(raised);
            // A tended building shows its beasts only when it makes the breed's own good or its
            // milk good; any other output draws no paddock.
            var forGood = recipe.Output == bredTraits.Good;
            if (!forGood && recipe.Output != bredTraits.Milk?.Good) continue;

            if (!cull.HasPoint(Flat(building.Tile))) continue;
            // Own buildings always, others only while their tile is seen.
            if (!(world.OnSide(building.Player) || world.IsSeen(building.Tile))) continue;

            var at = V(Ground3D.At(building.Tile, world.Map));
            var inset = GameData.Base.Building(building.Type).Size switch
            {
                BuildingSize.Medium => 70, BuildingSize.Large => 90, _ => 50,
            };
            // Beasts raised for their good count 1 plus the building's stock, capped by the
            // paddock's slots; milk herds always show a pair.
            var beasts = forGood ? Math.Min(Paddock.Length, 1 + building.Output) : 2;
            for (var i = 0; i < beasts; i++)
            {
                var (dx, dz, yaw) = Paddock[i];
                var roam = _guardSeconds * .21f + building.Id * 1.7f + i * 2.3f;
                // Each beast grazes or stands by its own phase, so a pair doesn't move in unison.
                var grazing = MathF.Sin(roam) > -.2f;
                // The paddock's x offset scales with the building's size; z is used as given. Turn
                // counts steps of 60 degrees.
                DrawBeast(raised, at + Turned(building.Turn) * new Vector3(dx * inset, 0, dz),
                    yaw - building.Turn * Mathf.Pi / 3, 0, false, grazing, detailed,
                    _guardSeconds + building.Id * 1.7f + i * 2.3f);
            }
        }
    }

    /// <summary>Soldiers garrisoned in a building, each at his post: standing guard or shooting, as
    /// full figures or as simple boxes.</summary>
    private void DrawGarrisons(ClientWorld world, Rect2 cull, bool detailed)
    {
        foreach (var (id, settlers) in _inside)
        {
            if (settlers.Count == 0) continue;
            // Skips garrisons whose building is gone or is still a site.
            if (!world.Buildings.TryGetValue(id, out var building) || building.IsSite) continue;

            var posts = GameData.Base.Posts(building.Type, building.Faction);
            // Buildings without posts can't show anyone, and buildings outside the view are
            // skipped.
            if (posts.Count == 0 || !cull.HasPoint(Flat(building.Tile))) continue;
            // Own buildings always, others only while their tile is seen.
            if (!(world.OnSide(building.Player) || world.IsSeen(building.Tile))) continue;

            // _occupants and _posted are shared across buildings, so they are refilled for each
            // garrison before Assign fills the posts.
            _occupants.Clear();
            foreach (var s in settlers)
                _occupants.Add((s.Id, s.Kind));
            Habitation.Assign(posts, _occupants, _posted);
            var area = V(Ground3D.At(building.Tile, world.Map));

            foreach (var (post, settler) in _posted)
            {
                var spot = posts[post];
                // Expects each posted settler to be among this building's settlers.
                var soldier = settlers.Find(s => s.Id == settler);
                // Angles from the post data are turned the other way and offset by the building's
                // turn, in steps of 60 degrees.
                var yaw = Mathf.DegToRad(spot.Facing) - building.Turn * Mathf.Pi / 3; // source angles are clockwise on screen
                var facing = new Basis(Vector3.Up, yaw);
                var flag = WorldView.PlayerColor(soldier.Player);
                var at = area + Turned(building.Turn) * new Vector3(spot.X, spot.Height, spot.Z);

                // Shooting turns him toward his target: only so far at a window, fully in the open.
                if (_shooting.TryGetValue(soldier.Id, out var aim))
                {
                    var direction = V(Ground3D.At(aim, world.Map)) - at;
                    // Wraps the bearing into -pi..pi relative to his post's yaw, so the clamp
                    // below acts on the shorter way round and never swings him the long way.
                    var through = Mathf.Wrap(Mathf.Atan2(direction.X, direction.Z) - yaw, -Mathf.Pi, Mathf.Pi);
                    // At a window he turns at most 0.9 radians either side of the post's facing;
                    // in the open he faces the target fully.
                    yaw += spot.Window ? Mathf.Clamp(through, -0.9f, 0.9f) : through;
                    facing = new Basis(Vector3.Up, yaw);
                    // The shot leaves from 6 up at a window; in the open the height works out to
                    // 19.2 - 5.39 - 8.4 = 5.41 above his feet.
                    _shotFrom[soldier.Id] = at + Up(spot.Window ? 6 : 19.2f - 16 * 31 / 92f - 8.4f);
                }

                if (!spot.Window)
                {
                    // His own figure with his kind's gear, standing guard or fighting, and his rank's
                    // marks above it.
                    float top;
                    if (detailed && _crowd != null)
                    {
                        var (motion, tool) = FigureSheet.Motion(soldier.Kind, SettlerTask.Garrisoned, false, false,
                            _shooting.ContainsKey(soldier.Id));
                        // The id offset puts each soldier at his own point in the motion, so a
                        // garrison doesn't animate in unison.
                        var shown = _crowd.Add(at, yaw, 19.2f, motion, _guardSeconds + soldier.Id * 0.37f, flag,
                            tool == FigureTool.Bow, _crowd.Sheet.Look(building.Faction, soldier.Kind, soldier.Id));
                        DrawTool(tool, shown, 1.12f);
                        top = 19.2f;
                        _toolInHand = true;
                    }
                    else top = Figure(at, yaw, 0, float.NaN, flag, building.Faction, detailed, 1.12f);
                    SoldierMarks(soldier, at, facing, top);
                    // Reset after his marks, so the next soldier drawn as boxes still gets his
                    // plate.
                    _toolInHand = false;
                }
                else if (detailed && _crowd != null)
                {
                    // A soldier at a window: the figure set back and sunk, so only the upper body shows
                    // over the sill.
                    var (motion, tool) = FigureSheet.Motion(soldier.Kind, SettlerTask.Garrisoned, false, false,
                        _shooting.ContainsKey(soldier.Id));
                    // Pushes the window figure back along its facing by the post's height less a
                    // fixed amount.
                    var head = at + facing.Z * (spot.Height - 8.95584f); // behind the sill
                    var shown = _crowd.Add(head, yaw, 19.2f, motion,
                        _guardSeconds + soldier.Id * 0.37f, flag, tool == FigureTool.Bow,
                        _crowd.Sheet.Look(building.Faction, soldier.Kind, soldier.Id),
                        detailed ? 0.54f : 0);
                    // Only a bow is drawn at a window; other tools would sit below the sill.
                    if (tool == FigureTool.Bow) DrawTool(tool, shown, 1.12f);
                }
                else
                {
                    var spread = at + facing.Z * 0.9f;
                    _figures!.Add(facing, spread + Up(2.2f), new Vector3(5.2f, 4.4f, 1.8f), flag);
                    _figures.Add(facing, spread + Up(6.2f), new Vector3(3.6f, 3.6f, 2.4f), Skin);
                    _figures.Add(facing, spread + Up(8.6f), // hat in his faction's style
                        building.Faction == Faction.Steppe ? new Vector3(4.8f, 1.4f, 3.2f) : new Vector3(2.8f, 1.8f, 2.4f),
                        building.Faction == Faction.Steppe ? new Color(0.8f, 0.68f, 0.48f) : new Color(0.2f, 0.42f, 0.2f));
                    if (soldier.Kind == SettlerKind.Swordsman)
                        _figures.Add(facing, spread + Up(4.5f) - facing.X * 3.6f + facing.Z * 0.8f,
                            new Vector3(0.6f, 8, 0.6f), new Color(0.55f, 0.35f, 0.15f));
                }
            }
        }
    }

    /// <summary>Every window post of a building: a dark opening and a lighter sill below it.</summary>
    private void DrawWindows(ClientBuilding building, Vector3 door,
        Func<Color, Color> seen)
    {
        foreach (var post in GameData.Base.Posts(building.Type, building.Faction))
        {
            if (!post.Window) continue;
            var yaw = Mathf.DegToRad(post.Facing) - building.Turn * Mathf.Pi / 3;
            var turn = new Basis(Vector3.Up, yaw);
            var seat = door + Turned(building.Turn) * new Vector3(post.X, post.Height, post.Z);
            var dark = seen(new Color(0.1f, 0.09f, 0.09f));
            var light = seen(new Color(0.6f, 0.58f, 0.55f));
            // The opening is centred 5.2 above the post's seat and pushed 0.1 outward along its
            // facing.
            _buildings!.Add(turn, seat + Up(5.2f) + turn.Z * 0.1f, new Vector3(8, 10.4f, 0.5f), dark);
            _buildings.Add(turn, seat - Up(0.6f) + turn.Z * 0.9f, new Vector3(9.4f, 1.2f, 2.2f), light);
        }
    }
}
