namespace Settlings.Client;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Godot;
using Settlings.Client.Core;
using Settlings.Hosting;
using Settlings.Protocol;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Transport;
using Settlings.Transport.Nat;

/// <summary>
/// One session's view: the map with clicks, and the HUD over it. Switching
/// between the 2D and 3D views changes nothing about the session underneath,
/// because both draw from the same <see cref="GameClient"/>.
/// </summary>
public partial class GameScreen : Node2D
{
  private static readonly string[] Facings = ["south", "south-west", "north-west", "north", "north-east", "south-east"];
  private readonly Session _session;
  private readonly IReadOnlyDictionary<string, string> _options;
  private IGameView _view;
  private Hud _hud;
  private bool _centred;
  private int _hostEpoch;
  private bool _autoStarted;
  private int _rejoins;
  private int _lastTick;
  private double _sinceTick;
  private long _bytesAtSecond;
  private double _secondClock;
  private double _kbps;
  private bool _dragging;
  private float _rightTravel;
  private Vector2? _boxStart;
  private readonly UnitSelection _selection = new();
  private readonly PlacementMap _placement = new();
  private const int PlacementBudget = 1500;
  private float _renderTick;
  private readonly float _volume;
  private double _renderMs;
  private double _pausedSpeed;
  private bool _movingWorkArea;
  private bool _choosingLanding;
  private bool _choosingPatrol;
  private Benchmark _benchmark;
  private long _processStarted;
  private string _lanAddresses;
  private int _selectedBuilding = -1;
  private HexCoord? _openWhenPlaced;
  private double _sinceProblems;
  private LobbyPanel _lobby;
  private int _standingVersion = -1;
  private ClientWorld _standingWorld;
  private string _outcome;
  private ConfirmationDialog _leave;
  private int _turn;
  private int _hintedTool = -1;
  private bool _turning;

  /// <summary>
  /// Set once a double click has taken what it asked for, so its
  /// second release is not also read as a selection drag and empties
  /// the selection behind it.
  /// </summary>
  private bool _doubleClicked;

  /// <summary>
  /// Fires when this session should end and the app should tear itself
  /// down. Host and replay both link to the game when they start, so a
  /// quit that only hid the node left them running in the background.
  /// </summary>
  public event Action ExitRequested;

  /// <summary>Fires when a requested benchmark has run its course.</summary>
  public event Action BenchmarkFinished;

  public GameScreen(Session session, IReadOnlyDictionary<string, string> options)
  {
    _session = session;
    _options = options;
    // The volume the M key turns the sound back up to.
    _volume = Sounds.Shared?.Volume ?? 0;
  }

  private GameScreen() : this(null, new Dictionary<string, string>())
  {
  }

  public override void _Ready()
  {
    // The benchmark draws what a player would see: the textured ground and the art. These are
    // the defaults the client starts with; a real choice from the menu comes in through the
    // options, and a contradicting one loses.
    bool textured = !_options.ContainsKey("flat-ground") && (!_options.ContainsKey("screenshot") || _options.ContainsKey("textured-ground"));

    CultureInfo r = CultureInfo.InvariantCulture;
    float zoom = float.Parse(Option("zoom", "1"), r);

    if (_options.ContainsKey("2d"))
    {
      _view = new FlatView(this, new WorldView { Selection = _selection, CarrierArt = Option("settler-art", "") is { Length: > 0 } art ? RenderedSprites.TryLoad(Main.UserPath(art)) : null, TexturedGround = textured }, zoom);
    }
    else
    {
      WorldView3D view3D = new(zoom, _options.TryGetValue("yaw", out string yawRaw) ? float.Parse(yawRaw, r) : null, _options.TryGetValue("pitch", out string pitchRaw) ? float.Parse(pitchRaw, r) : null, !_options.ContainsKey("no-shadows")) { Selection = _selection, TexturedGround = textured, GroundRelief = _options.TryGetValue("ground-relief", out string relief) ? (float?)float.Parse(relief, r) : null, GroundDetail = _options.TryGetValue("ground-detail", out string detail) ? float.Parse(detail, r) : 0.5f, FigureModel = _options.ContainsKey("no-figures") ? null : Option("figure-model", "") is { Length: > 0 } figures ? Main.UserPath(figures) : "res://art/figure", Scatter = !_options.ContainsKey("no-scatter"), BuildingModels = !_options.ContainsKey("no-building-models"), WatchFelling = _options.ContainsKey("watch-felling"), Weather = !_options.ContainsKey("no-weather"), FloraArt = _options.ContainsKey("no-flora") ? null : Option("flora-art", "") is { Length: > 0 } flora ? Main.UserPath(flora) : "res://art/flora", FigureCrowdSize = int.Parse(Option("figure-crowd", "0")), FigureParade = Option("figure-parade", "").Split(',') is [string px, string py] ? (HexCoord?)new HexCoord(int.Parse(px), int.Parse(py)) : null };
      AddChild(view3D);
      _view = view3D;
    }

    _hud = new Hud();
    AddChild(_hud);
    if (_options.ContainsKey("no-hud"))
    {
      // Scripted captures need the city, not the controls that read as one. Input still
      // goes through, so a script such as tile=N keeps placing on a plain world.
      _hud.Visible = false;
    }

    _leave = new ConfirmationDialog
    {
      Title = "Leave the game?",
      DialogText = LeaveText(),
      OkButtonText = "Leave",
      CancelButtonText = "Stay",
    };
    _leave.Confirmed += () => ExitRequested?.Invoke();
    AddChild(_leave);

    if (_options.TryGetValue("benchmark", out string sample))
    {
      _benchmark = new Benchmark(3, double.Parse(sample));
    }

    _session.Local.CommandResolved += (command, outcome) =>
    {
      _hud.SetMessage(outcome == CommandOutcome.Accepted
        ? ""
        : $"{command.Kind} at {command.Tile}: {outcome}");
      if (outcome != CommandOutcome.Accepted)
      {
        Sounds.Shared?.Play("refused", 1);
      }
    };
    _session.Local.CommandsLost += lost => _hud.SetMessage($"Connection lost with {lost.Count} order(s) unanswered; they may not have arrived.");

    if (_session.ListenPort is not null)
    {
      _lanAddresses = string.Join(", ", LanAddresses());
    }

    _hud.BuildingPanelClosed += () => _selectedBuilding = -1;
    if (_session.Migration is Migration migration)
    {
      _hud.ContinueAsHostPressed += migration.ContinueAsHost;
      migration.HostChanged += () => _hud.SetMessage(migration.Server is not null ? "You're hosting the game now." : $"{migration.HostName} is hosting the game now.");
    }
    _hud.MenuPressed += () => AskToLeave(false);
    _hud.AttackRequested += count =>
    {
      ClientWorld world = _session.Local.World;
      if (world is not null && world.Buildings.TryGetValue(_selectedBuilding, out ClientBuilding building) && AttackForce.CanAttack(world, building))
      {
        IReadOnlyList<int> chosen = AttackForce.Available(world, building);
        if (chosen is not null && chosen.Count > 0)
        {
          // The count is the player's own choice, capped at the soldiers available.
          _session.Local.AttackBuilding([.. chosen.Take(count)], building.Tile);
          _hud.SetMessage($"Sending {Math.Min(count, chosen.Count)} soldiers against the {Name(building.Type)}.");
        }
      }
    };
    _hud.DemolishPressed += () =>
    {
      if (SelectedTile() is { } tile) _session.Local.Demolish(tile);
    };
    _hud.PriorityToggled += on =>
    {
      if (SelectedTile() is { } tile) _session.Local.SetPriority(tile, on);
    };
    _hud.ActiveToggled += active =>
    {
      if (SelectedTile() is { } tile) _session.Local.SetActive(tile, active);
    };
    _hud.DiplomacyPicked += (player, action) => DiplomacyView.Do(_session.Local, player, action);
    _hud.ExpeditionPressed += () => { _choosingLanding = true; _hud.SetMessage("Click the shore where the expedition should land."); };
    _hud.WorkAreaPressed += move =>
    {
      if (SelectedTile() is not { } tile)
      {
        return;
      }
      if (move)
      {
        _movingWorkArea = true;
        _hud.SetMessage("Click where its worker should work.");
      }
      else
      {
        _session.Local.SetWorkArea(tile, null);
      }
    };
    _hud.SelectionKindPicked += (kind, drop) =>
    {
      ClientWorld world = _session.Local.World;
      if (world is not null)
      {
        _selection.Narrow(world, kind, drop);
      }
    };
    _hud.SelectionStopped += () =>
    {
      ClientWorld world = _session.Local.World;
      if (world is not null)
      {
        foreach ((int soldier, HexCoord stop) in _selection.Stops(world))
        {
          _session.Local.MoveSoldiers([soldier], stop);
        }
      }
    };
    _hud.FerryLoaded += load =>
    {
      ClientWorld world = _session.Local.World;
      if (world is null)
      {
        return;
      }
      foreach (int ferry in _selection.OfKind(world, SettlerKind.Ferry).Concat(_selection.OfKind(world, SettlerKind.Warship)))
      {
        if (load)
        {
          _session.Local.LoadFerry(ferry);
        }
        else
        {
          _session.Local.UnloadFerry(ferry);
        }
      }
    };
    _hud.PatrolPressed += () => { _choosingPatrol = true; _hud.SetMessage("Click the water the warships should patrol to."); };
    _hud.PioneersDismissed += () =>
    {
      ClientWorld world = _session.Local.World;
      if (world is not null)
      {
        _session.Local.DismissPioneers(_selection.OfKind(world, SettlerKind.Pioneer));
      }
    };
    _hud.OfferRequested += form => TradeView.Offer(_session.Local, form.Receiver, form.Good, form.Amount, form.Repeat, form.KeepAbove, form.IntervalSeconds, form.ReturnGood, form.ReturnAmount);
    _hud.TradeActed += (id, action) => TradeView.Do(_session.Local, id, action);
    _hud.GuardsChanged += delta =>
    {
      ClientWorld world = _session.Local.World;
      if (world is not null && world.Buildings.TryGetValue(_selectedBuilding, out ClientBuilding post))
      {
        TradeView.SetGuards(_session.Local, post, post.GuardsWanted + delta);
      }
    };
    _hud.ExpandRequested += type =>
    {
      ClientWorld world = _session.Local.World;
      if (world is not null && world.Buildings.TryGetValue(_selectedBuilding, out ClientBuilding post))
      {
        TradeView.Expand(_session.Local, post, type);
      }
    };
    _hud.ProblemPicked += id =>
    {
      ClientWorld world = _session.Local.World;
      if (world?.Buildings.TryGetValue(id, out ClientBuilding b) == true)
      {
        _selectedBuilding = id;
        _view.LookAt(world, WorldView.ToVector(HexLayout.Center(b.Tile)));
      }
    };
    _hud.OverlayChanged += good => _view.Highlight = good;
    _hud.Minimap.Jump += point =>
    {
      ClientWorld world = _session.Local.World;
      if (world is not null)
      {
        _view.LookAt(world, point);
      }
    };
    _hud.GarrisonChanged += (swords, bows) =>
    {
      ClientWorld world = _session.Local.World;
      if (world is not null && world.Buildings.TryGetValue(_selectedBuilding, out ClientBuilding tower) && MilitaryRules.IsMilitary(tower.Type))
      {
        (int Swordsmen, int Bowmen) cap = MilitaryRules.Garrison(tower.Type);
        // Each count is clamped to 0 and the tower's capacity; an order that would leave the tower
        // with nobody is not sent.
        int swordsmen = Math.Clamp(tower.GarrisonTarget.Item1 + swords, 0, cap.Swordsmen), bowmen = Math.Clamp(tower.GarrisonTarget.Item2 + bows, 0, cap.Bowmen);
        if (swordsmen + bowmen >= 1)
        {
          _session.Local.SetGarrison(tower.Tile, swordsmen, bowmen);
        }
      }
    };
    _hud.BoatOrdered += kind =>
    {
      if (SelectedTile() is { } tile) _session.Local.BuildBoat(tile, kind);
    };
    _hud.RankChosen += rank =>
    {
      if (SelectedTile() is { } tile) _session.Local.SetRecruitRank(tile, rank);
    };
    _hud.OrderQueued += good =>
    {
      if (SelectedType() is { } type) _session.Local.QueueOrder(type, good);
    };
    _hud.OrderModeToggled += auto =>
    {
      if (SelectedType() is { } type) _session.Local.SetOrderMode(type, auto);
    };
    _hud.LastOrderRemoved += () =>
    {
      ClientWorld world = _session.Local.World;
      if (world is not null && SelectedType() is { } type)
      {
        // Item1 holds the pending orders; the last is cancelled by its index, count minus one, and
        // nothing is sent when none are pending.
        int pending = world.Orders(world.PlayerId, type).Item1.Count;
        if (pending > 0)
        {
          _session.Local.CancelOrder(type, pending - 1);
        }
      }
    };
  }

  public override void _ExitTree() => _session.Dispose();

  /// <summary>
  /// One frame of the game: what has arrived from the server, the lobby
  /// while there is one, then the world drawn part way to its next tick,
  /// the HUD, the sounds and the scripted input.
  /// </summary>
  public override void _Process(double delta)
  {
    _processStarted = System.Diagnostics.Stopwatch.GetTimestamp();
    _session.Update();
    GameClient local = _session.Local;
    ShowHostNotice();
    if (local.Lobby is { } lobby)
    {
      if (_lobby is null)
      {
        _lobby = new LobbyPanel(local, () => HostStatus().TrimStart());
        _lobby.LeaveRequested += () => ExitRequested?.Invoke();
        AddChild(_lobby);
      }
      // A scripted run has nobody to press Start: its host starts the game as soon as it may.
      if (!_autoStarted && local.IsHost && (_options.ContainsKey("screenshot") || _options.ContainsKey("benchmark")) && LobbyChoices.CanStart(lobby))
      {
        _autoStarted = true;
        local.StartGame();
      }
      // A start the server turned down (someone sat down meanwhile, not ready) goes again once all are ready.
      else if (!LobbyChoices.CanStart(lobby))
      {
        _autoStarted = false;
      }
    }
    else if (_lobby is not null)
    {
      _lobby.QueueFree();
      _lobby = null;
    }
    if (local.Rejoins != _rejoins)
    {
      _rejoins = local.Rejoins;
      _hud.SetMessage("Reconnected to the game.");
    }

    ClientWorld world = local.World;
    // How the game ended: the match decided, or the connection gone for good (a migrating game
    // says so through its host notice). Turned away before any world, the player leaves.
    string ending = _session.Migration is null && local.Stopped
      ? local.Rejected is { } rejected ? $"The game turned you away: {rejected}" : local.ProtocolError ?? "The connection to the game was lost."
      : world is null ? null : Standings.Outcome(world);
    if (ending != _outcome)
    {
      _outcome = ending;
      if (ending is not null && world is null)
      {
        GD.PrintErr(ending);
        ExitRequested?.Invoke();
        return;
      }
      _hud.ShowBanner(ending);
    }
    if (world is null)
    {
      _hud.SetStatus(local.Reconnecting ? "Connection lost: reconnecting..." : local.Lobby is null ? "Joining the game..." : "");
      return;
    }

    if (!_centred)
    {
      _centred = true;
      _view.LookAt(world, WorldView.ToVector(HexLayout.Center(world.StartTile)));
      ApplyScriptedInput(world);
    }
    PlayScriptedDrag();
    PanWithKeys((float)delta);
    AnnounceOffers(world);

    // Between ticks the world is drawn part way to the next one, at 14 ticks a second times the
    // game's speed.
    if (world.Tick != _lastTick)
    {
      _lastTick = world.Tick;
      _sinceTick = 0;
    }
    else
    {
      _sinceTick += delta;
    }
    _renderTick = world.Tick + (float)Math.Min(0.999, _sinceTick * 14 * (_session.IsEmbedded ? _session.Speed : 1));

    ShowHover(world);
    ShowSelection(world);
    long drawn = System.Diagnostics.Stopwatch.GetTimestamp();
    _view.Render(world, _renderTick);
    _renderMs = System.Diagnostics.Stopwatch.GetElapsedTime(drawn).TotalMilliseconds;
    _hud.Minimap.Refresh(world, _view.Outline(world), delta);
    Sounds.Shared?.Listen(world, _renderTick, _view.TileAt(world, GetViewportRect().Size / 2), (int)(_view.GroundInView(world).Size.X / HexLayout.TileWidth / 2), _view.Zoom);

    // The data rate from the server, counted over each second.
    _secondClock += delta;
    if (_secondClock >= 1)
    {
      _kbps = (local.BytesReceived - _bytesAtSecond) * 8 / 1000.0 / _secondClock;
      _bytesAtSecond = local.BytesReceived;
      _secondClock = 0;
    }
    ShowHud(world, delta);

    if (_benchmark is not null && _benchmark.Sample(delta, _renderMs))
    {
      GD.Print(_benchmark.Report(_view.SettlersDrawn));
      _benchmark = null;
      BenchmarkFinished?.Invoke();
    }
  }

  /// <summary>
  /// What the pointer is over: the tile, and with a building in hand its
  /// footprint, coloured by whether it may go there, and the places in
  /// view where it could.
  /// </summary>
  private void ShowHover(ClientWorld world)
  {
    HexCoord tile = _view.TileAt(world, Mouse);
    _view.Hovered = world.Map.Contains(tile) ? tile : null;
    if (_hud.SelectedTool != _hintedTool)
    {
      // A building newly taken in hand says how to turn it.
      _hintedTool = _hud.SelectedTool;
      if (HoldsBuilding)
      {
        _hud.SetMessage(TurnHint());
      }
    }
    bool usable = _hud.SelectedTool >= 0 && !world.IsSpectator && CanUse(world, Hud.Tools[_hud.SelectedTool], tile);
    _view.HoverColor = _hud.SelectedTool < 0 ? new Color(1f, 1f, 1f, 0.35f) : usable ? new Color(0.3f, 1f, 0.3f, 0.45f) : new Color(1f, 0.3f, 0.25f, 0.45f);
    if (HoldsBuilding && !world.IsSpectator && world.Map.Contains(tile))
    {
      BuildingType type = Builds(world, Hud.Tools[_hud.SelectedTool]);
      _view.HoverFootprint = [.. BuildingRules.Footprint(type, world.Faction, tile, _turn)];
      _view.HoverFront = tile.Neighbor(WorkAreas.Front(type, world.Faction, _turn));
      _view.HoverBuilding = (type, world.Faction, _turn);
      Rect2 ground = _view.GroundInView(world);
      _placement.Update(world, type, ground.Position.X, ground.Position.Y, ground.End.X, ground.End.Y, PlacementBudget, _turn);
    }
    else
    {
      _view.HoverFootprint = [];
      _view.HoverFront = null;
      _view.HoverBuilding = null;
      _placement.Clear();
    }
    _view.Placement = _placement;
  }

  /// <summary>
  /// The selected settlers and the open building: the selection bar, the
  /// route of a lone settler, and the building's panel with its work area.
  /// </summary>
  private void ShowSelection(ClientWorld world)
  {
    _selection.Prune(world);
    _hud.SetSelection(_selection.Groups(world), _selection.WarshipLoad(world));
    _view.RouteOf = _selection.Selected.Count == 1 ? _selection.Selected[0] : -1;

    // A building placed by a scripted click opens its panel once it stands.
    if (_openWhenPlaced is { } placed && world.BuildingAt(placed) is { } standing)
    {
      _selectedBuilding = standing.Id;
      _openWhenPlaced = null;
    }
    if (!world.Buildings.TryGetValue(_selectedBuilding, out ClientBuilding building) || !world.Shows(building))
    {
      _hud.ShowBuilding(null);
      _view.WorkArea = null;
      _view.ShowFishWaters = false;
      return;
    }
    bool own = building.Player == world.PlayerId && !world.IsSpectator;
    bool finished = own && !building.IsSite;
    BuildingType type = building.Type;
    int radius = WorkAreas.Radius(type);
    _view.WorkArea = own && radius > 0 ? (building.WorkAreaCenter, radius) : null;
    _view.ShowFishWaters = type == BuildingType.Fisher;
    (IReadOnlyList<Good> Steps, bool Auto) orders = world.Orders(world.PlayerId, type);
    _hud.ShowBuilding(DescribeBuilding(world, building),
      canDemolish: own && !building.Demolishing && BuildingRules.IsDemolishable(type),
      priority: own && building.IsSite ? building.Priority : null,
      active: own && (building.IsSite || BuildingRules.CanBeStopped(type)) ? !building.Stopped : null,
      orders: finished && ProductionRules.For(type)?.OutputChoices is not null ? (type, orders.Steps, orders.Auto) : null,
      recruitRank: finished && type == BuildingType.Barracks ? building.RecruitRank : null,
      attackers: AttackForce.CanAttack(world, building) ? AttackForce.Available(world, building).Count : null,
      trade: finished && type == BuildingType.TradePost
        ? (TradeView.Expansions(world, building), TradeView.Guards(world, building), TradeView.Rows(world), TradeView.Board(world), TradeView.Partners(world))
        : null,
      workArea: finished && WorkAreas.Movable(type) ? building.WorkCenter.HasValue : null,
      garrison: finished && MilitaryRules.IsMilitary(type) ? building.GarrisonTarget : null,
      dock: own && type == BuildingType.Dock ? !building.IsSite : null,
      expeditionFree: finished && type == BuildingType.Dock && building.Expedition == ExpeditionPhase.None,
      site: building.IsSite);
  }

  /// <summary>
  /// The HUD's texts and lists: the status line with the time, alarm,
  /// speed and hosting, the stock, prices and spells, the standings, and
  /// once a second what stands still and what others propose.
  /// </summary>
  private void ShowHud(ClientWorld world, double delta)
  {
    _hud.Faction = world.Faction;
    _hud.ShowBuildBar(!world.IsSpectator, world.Sandbox, world.Faction);
    int seconds = world.Tick / 14;
    string status = $"{AlarmText(world)}{seconds / 60}:{seconds % 60:00}"
      + (world.IsSpectator ? "   watching" : $"   scout {ScoutText(world)}")
      + SpeedStatus()
      + (_session.Fault is { } fault ? $"\nThe game stopped: {fault}" : "")
      + HostStatus();
    double frameMs = System.Diagnostics.Stopwatch.GetElapsedTime(_processStarted).TotalMilliseconds;
    string debug = string.Create(CultureInfo.InvariantCulture,
      $"{Engine.GetFramesPerSecond():F0} fps   frame {frameMs:F1} ms   render {_renderMs:F1} ms ({string.Join(" / ", _view.Timings.Select(t => t.ToString("F1", CultureInfo.InvariantCulture)))})   "
      + $"server tick {_session.LastServerMs:F1} ms   {_view.SettlersDrawn} settlers drawn   {_kbps:F0} kbit/s   {_placement.Checks} placement checks");
    _hud.SetStatus(status, debug);

    if (!ReferenceEquals(world, _standingWorld) || world.StandingVersion != _standingVersion)
    {
      _standingWorld = world;
      _standingVersion = world.StandingVersion;
      _hud.SetStandings(Standings.Describe(world));
    }
    if (world.IsSpectator)
    {
      return;
    }
    _hud.SetStock(DescribeStock(world));
    int[] stock = BuildMenu.Stock(world);
    _hud.SetCosts(type =>
    {
      (BuildingType _, BuildingCost cost, bool affordable) = BuildMenu.Entry(world, type, stock);
      return (cost, affordable);
    });
    bool idlePriest = SpellCasting.NearestIdlePriest(world, world.StartTile) is not null;
    int mana = world.Mana(world.PlayerId);
    _hud.SetSpells([.. SpellCasting.Spells(world).Where(s => s.Learnt)
        .Select(s => (s.Spell, mana / Math.Max(1, world.SpellCost(s.Spell)), idlePriest && mana >= world.SpellCost(s.Spell)))],
      world.Settlers.Values.Any(s => s.Player == world.PlayerId && s.Kind == SettlerKind.Priest));

    _sinceProblems += delta;
    if (_sinceProblems >= 1)
    {
      _sinceProblems = 0;
      _hud.SetProblems([.. Bottlenecks.Find(world).Select(b => (b.Building.Id, $"{Name(b.Building.Type)}: {b.Detail}"))]);
      _hud.SetDiplomacy(DiplomacyView.Rows(world));
    }
  }

  /// <summary>
  /// Puts the game's state on the host notice. The message that caused it
  /// appears once, when it happens, and the panel keeps saying the thing
  /// that matters: whether the game is paused, and where it stands.
  /// </summary>
  private void ShowHostNotice()
  {
    if (_session.Migration is not Migration migration)
    {
      return;
    }
    // Each new epoch is announced once; epoch 0 is the game's first host and gets no message.
    if (migration.Epoch != _hostEpoch && migration.State is MigrationState.Following or MigrationState.Hosting && migration.HostName is { } host)
    {
      _hostEpoch = migration.Epoch;
      if (migration.Epoch > 0)
      {
        // A game that began with you in charge needs no announcement.
        _hud.SetMessage($"{host} is hosting the game now.");
      }
    }
    switch (migration.State)
    {
      case MigrationState.Electing:
        _hud.ShowHostNotice($"Lost the host ({migration.HostName}). Choosing a new host...", null);
        break;
      case MigrationState.Stranded:
        _hud.ShowHostNotice(migration.CanContinueAsHost
            ? "Can't reach the host or the other players. If they're gone, carry on as host;\nif it's your own connection, you'll be playing on your own copy of the game."
            : "Can't reach the host or the other players. Waiting for them...",
            migration.CanContinueAsHost ? "Continue as host" : null);
        break;
      case MigrationState.Isolated:
        _hud.ShowHostNotice(migration.CanContinueAsHost
            ? "Lost most of the players: the game is paused. They may be choosing a new host;\ncarry on and the game splits in two."
            : "Lost most of the players: the game is paused while they come back...",
            migration.CanContinueAsHost ? "Continue without them" : null);
        break;
      default:
        _hud.ShowHostNotice(null, null);
        break;
    }
  }

  /// <summary>Whether the tool in hand places a building.</summary>
  private bool HoldsBuilding => _hud.SelectedTool >= 0 && Hud.Tools[_hud.SelectedTool].Action == Hud.ToolAction.Build;

  /// <summary>
  /// Turns the pieces the way a door turns: a campfire's built-in door
  /// swings as it goes up, and a house or tower shows its face toward
  /// the camera with a door in it, so which way it points is what tells
  /// two of them apart.
  /// </summary>
  private void TurnBuilding(int steps)
  {
    if (!HoldsBuilding)
    {
      return;
    }
    // Wraps into 0..5 either way; C# % keeps the sign, so -1 % 6 is -1, and the +6 and second %
    // turn it into 5, the last of the six Facings.
    _turn = ((_turn + steps) % 6 + 6) % 6;
    _hud.SetMessage(TurnHint());
  }

  private string TurnHint() => $"Door to the {Facings[_turn]}. Turn: , and . keys";

  private string LeaveText() => !_session.IsReplay
    ? _session.IsEmbedded ? "Leave this game and go back to the menu? The game ends: it isn't saved." : "Leave this game and go back to the menu?"
    : "Stop watching this replay and go back to the menu?";

  /// <summary>
  /// Leaving from the keyboard is the same as the Menu button, never an
  /// immediate tear-down; escape first puts away whatever was in hand, so
  /// reaching for the game's most obvious key twice is what's needed to
  /// leave.
  /// </summary>
  private void AskToLeave(bool putAway)
  {
    // With no world yet there is nothing to lose, so leaving skips the confirmation.
    if (_session.Local.World is null)
    {
      ExitRequested?.Invoke();
      return;
    }
    // Escape with a tool, building or selection in hand only puts it away; only a second Escape
    // with nothing held asks to leave.
    if (putAway && (_hud.SelectedTool >= 0 || _selectedBuilding >= 0 || _selection.Selected.Count > 0))
    {
      _hud.Select(-1);
      _selectedBuilding = -1;
      _selection.Clear();
      return;
    }
    if (!_leave.Visible)
    {
      _leave.PopupCentered();
    }
  }

  public override void _UnhandledInput(InputEvent @event)
  {
    if (@event is InputEventKey key)
    {
      if (!key.Pressed)
      {
        return;
      }
      switch (key.Keycode)
      {
        case Key.Escape:
          AskToLeave(true);
          return;
        // The speed keys only act on an embedded game (a local host or a replay); in a joined game
        // they fall through to the tool and panel keys below.
        case Key.Space when _session.IsEmbedded:
          (_session.Speed, _pausedSpeed) = _session.Speed > 0 ? (0, _session.Speed) : (_pausedSpeed, _pausedSpeed);
          return;
        case Key.Plus or Key.Equal or Key.KpAdd when _session.IsEmbedded:
          // Doubling is clamped to 0.25..32, and the Max also lifts a paused speed of zero to
          // 0.25, so + resumes a paused game at a quarter speed.
          _session.Speed = Math.Min(32, Math.Max(0.25, _session.Speed * 2));
          return;
        case Key.Minus or Key.KpSubtract when _session.IsEmbedded:
          // Halving stops at 0.25, so - slows down but never pauses; only Space reaches zero.
          _session.Speed = Math.Max(0.25, _session.Speed / 2);
          return;
      }
      // Ctrl with a digit saves the selection as a squad; Alt with one calls it back.
      if (key.CtrlPressed && SquadNumber(key.Keycode) is { } saved && _session.Local.World is { } world)
      {
        _selection.SaveSquad(saved);
        _hud.SetMessage($"Squad {saved}: {_selection.Describe(world)} (Alt+{saved} to select them)");
        return;
      }
      if (key.AltPressed && SquadNumber(key.Keycode) is { } recalled)
      {
        _selection.RecallSquad(recalled);
        return;
      }
      if (_hud.ToolForKey(key.Keycode) is { } tool)
      {
        _hud.Select(tool);
        return;
      }
      if (key.Keycode == Key.Tab)
      {
        _hud.NextCategory();
      }
      else if (key.Keycode == Key.X)
      {
        _hud.Select(-1);
      }
      else if (key.Keycode == Key.Period)
      {
        TurnBuilding(1);
      }
      else if (key.Keycode == Key.Comma)
      {
        TurnBuilding(-1);
      }
      else if (key.Keycode == Key.F3)
      {
        _hud.ToggleDebug();
      }
      else if (key.Keycode == Key.P)
      {
        _hud.ToggleDiplomacy();
      }
      else if (key.Keycode == Key.B)
      {
        _hud.ToggleProblems();
      }
      else if (key.Keycode == Key.M && !key.Echo)
      {
        if (Sounds.Shared is { } sounds)
        {
          sounds.Volume = sounds.Volume > 0 ? 0 : _volume;
          _hud.SetMessage(sounds.Volume > 0 ? "Sound on" : "Sound off (M)");
        }
      }
      else if (key.Keycode == Key.N)
      {
        // N looks where a watchtower last saw the enemy coming.
        if (_session.Local.World is { } nearWorld && nearWorld.LastAlarm is { } alarm)
        {
          _view.LookAt(nearWorld, WorldView.ToVector(HexLayout.Center(alarm.Tile)));
        }
      }
      else if (key.Keycode == Key.Home)
      {
        _view.ResetTurn();
      }
      return;
    }

    if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left } press)
    {
      if (press.Pressed)
      {
        if (_session.Local.World is { } world && _hud.SelectedSpell is { } spell)
        {
          Cast(world, spell, _view.TileAt(world, Mouse));
        }
        else if (press.DoubleClick && _session.Local.World is { } selectKind && _hud.SelectedTool < 0)
        {
          SelectKindOnScreen(selectKind, Mouse, press.ShiftPressed);
        }
        else
        {
          // A press starts a box; the release decides whether it was a click or a sweep.
          _boxStart = Mouse;
          // A new press clears the flag a double click set, so only the release that follows the
          // double click itself is ignored.
          _doubleClicked = false;
        }
      }
      else if (_boxStart is { } start)
      {
        ReleaseLeft(start, Mouse, press.ShiftPressed);
      }
      return;
    }

    if (@event is InputEventMouseMotion && _boxStart is { } origin)
    {
      // Rect2 with zero size expanded to the mouse gives a box with a positive size whichever way
      // the drag goes.
      _view.SelectionBox = new Rect2(origin, Vector2.Zero).Expand(Mouse);
      return;
    }

    if (@event is InputEventMouseButton { ButtonIndex: MouseButton.WheelUp } wheelIn)
    {
      if (!wheelIn.Pressed)
      {
        return;
      }
      if (wheelIn.ShiftPressed && HoldsBuilding)
      {
        // Shift and the wheel turn the building in hand instead of zooming.
        TurnBuilding(1);
      }
      else if (_session.Local.World is { } world)
      {
        _view.ZoomAt(world, wheelIn.Position, 1.15f);
      }
      return;
    }
    if (@event is InputEventMouseButton { ButtonIndex: MouseButton.WheelDown } wheelOut)
    {
      if (!wheelOut.Pressed)
      {
        return;
      }
      if (wheelOut.ShiftPressed && HoldsBuilding)
      {
        TurnBuilding(-1);
      }
      else if (_session.Local.World is { } world)
      {
        _view.ZoomAt(world, wheelOut.Position, 1 / 1.15f);
      }
      return;
    }
    if (@event is InputEventMouseButton right && right.ButtonIndex == MouseButton.Right)
    {
      if (right.Pressed)
      {
        // A right click is told from a drag by how far the mouse travels while held.
        _rightTravel = 0;
      }
      else if (_rightTravel < 6 && _hud.SelectedTool >= 0)
      {
        // A tool or a spell in hand is put away before anything is ordered.
        _hud.Select(-1);
      }
      else if (_rightTravel < 6 && _hud.SelectedSpell is not null)
      {
        _hud.SelectSpell(null);
      }
      else if (_rightTravel < 6)
      {
        OrderSelection(Mouse);
      }
      // Set after the branches so a release both ends the pan and is still judged by the travel
      // collected while held.
      _dragging = right.Pressed;
      return;
    }
    if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Middle } turn)
    {
      _turning = turn.Pressed;
      return;
    }
    if (_dragging && @event is InputEventMouseMotion pan)
    {
      _view.Drag(pan.Relative);
      // A click with the right button is distinguished from a drag by how far the
      // mouse travelled; an accumulator, so a slow drag is not read as a click.
      _rightTravel += pan.Relative.Length();
      return;
    }
    if (_turning && @event is InputEventMouseMotion swing)
    {
      _view.Turn(-swing.Relative.X * 0.006f, swing.Relative.Y * 0.005f);
    }
  }

  private Vector2 Mouse => GetViewport().GetMousePosition();

  /// <summary>How far from a figure a click still picks it: at least twelve pixels, growing with the zoom.</summary>
  private float PickReach => Math.Max(12, 13 * _view.Zoom);

  /// <summary>The squad a digit key names: 1 to 9.</summary>
  private static int? SquadNumber(Key key) => key >= Key.Key1 && key <= Key.Key9 ? (int)(key - Key.Key1) + 1 : null;

  /// <summary>
  /// An answer to the button coming back up. A sweep wider than a click
  /// picks the settlers in its box; with a tool in hand a click uses it;
  /// a click near one settler takes it; a click on empty ground clears
  /// the selection unless shift is holding it; and one already spent on
  /// the double click's second press changes nothing.
  /// </summary>
  private void ReleaseLeft(Vector2 start, Vector2 end, bool add)
  {
    _boxStart = null;
    _view.SelectionBox = null;
    ClientWorld world = _session.Local.World;
    // The release of a double click arrives with _doubleClicked set; returning here keeps it from
    // clearing what SelectKindOnScreen just selected.
    if (world is null || _doubleClicked)
    {
      return;
    }
    // Six pixels separates a sweep from a click, the same threshold the right button uses for a
    // click against a pan.
    if (start.DistanceTo(end) > 6)
    {
      // A lasso over the field takes the settlers in it, not merely whoever is
      // nearest the cursor at the end.
      List<int> in_box = [.. UnitSelection.InBox(world, _view.Placer(world, _renderTick), start.X, start.Y, end.X, end.Y)];
      _selection.Select(in_box, add);
      if (in_box.Count > 0)
      {
        _hud.SetMessage($"Selected {_selection.Describe(world)}. Right-click to send them.");
      }
      else if (GarrisonInBox(world, start, end))
      {
        // A tower's men only answer from its panel; say so rather than reporting an empty sweep.
        _hud.SetMessage("Soldiers inside a tower are sent from its panel: click the tower.");
      }
      else
      {
        _hud.SetMessage("Nothing to select there: drag over your soldiers, priests or scouts.");
      }
      return;
    }
    if (_hud.SelectedTool >= 0)
    {
      // With a tool in hand, a click uses the tool rather than selecting.
      Click(_view.TileAt(world, end), null);
      return;
    }
    // The settler nearest the click, or failing that the ground and building under it.
    if (UnitSelection.Nearest(world, _view.Placer(world, _renderTick), end.X, end.Y, PickReach) is { } settlerId)
    {
      _selection.Select([settlerId], add);
      _hud.SetMessage($"Selected {_selection.Describe(world)}. Double-click selects all of a kind on screen.");
    }
    else
    {
      if (!add)
      {
        _selection.Clear();
      }
      Click(_view.TileAt(world, end), _view.BuildingAt(world, end));
    }
  }

  /// <summary>
  /// Double click on a settler: every settler of that kind whose drawn position
  /// is on screen, not merely the one nearest the click.
  /// </summary>
  private void SelectKindOnScreen(ClientWorld world, Vector2 point, bool add)
  {
    _doubleClicked = true;
    _boxStart = null;
    // A double click away from any settler selects nothing, but _doubleClicked is already set so
    // the second release is still ignored.
    if (UnitSelection.Nearest(world, _view.Placer(world, _renderTick), point.X, point.Y, PickReach) is not int id)
    {
      return;
    }
    SettlerKind kind = world.Settlers[id].Kind;
    Vector2 screen = GetViewportRect().Size;
    // The whole viewport is the box, from 0,0 to its size, so only settlers drawn on screen are
    // taken, not every settler of the kind on the map.
    _selection.Select(UnitSelection.InBox(world, _view.Placer(world, _renderTick), 0, 0, screen.X, screen.Y)
      .Where(other => world.Settlers[other].Kind == kind), add);
    _hud.SetMessage($"Selected {_selection.Describe(world)}.");
  }

  /// <summary>Whether a sweep ended on a tower holding your men, rather than on nothing.</summary>
  private bool GarrisonInBox(ClientWorld world, Vector2 start, Vector2 end)
  {
    // Built the same way as the drawn box, so dragging up or left still covers the tower.
    Rect2 box = new Rect2(start, Vector2.Zero).Expand(end);
    return world.Buildings.Values.Any(b => b.Player == world.PlayerId && MilitaryRules.IsMilitary(b.Type)
      && box.HasPoint(_view.ScreenOf(world, b.Tile))
      && world.Settlers.Values.Any(s => s.Home == b.Id && MilitaryRules.IsSoldier(s.Kind)));
  }

  /// <summary>
  /// A right click with settlers selected moves them to the clicked tile,
  /// or sends them against the rival ship or building there.
  /// </summary>
  private void OrderSelection(Vector2 point)
  {
    ClientWorld world = _session.Local.World;
    if (world is null || _selection.Selected.Count == 0)
    {
      return;
    }
    HexCoord tile = _view.TileAt(world, point);
    IReadOnlyList<int> fighters = _selection.Soldiers(world);
    IReadOnlyList<int> warships = _selection.OfKind(world, SettlerKind.Warship);
    // Any right-click order cancels a pending patrol choice, so the next left click is read
    // normally again.
    _choosingPatrol = false;
    // Warships take precedence: a rival ship within 1.25 times the pick reach is attacked before
    // any building or move is considered.
    if (warships.Count > 0 && UnitSelection.NearestRival(world, _view.Placer(world, _renderTick), point.X, point.Y, PickReach * 1.25f) is int ship)
    {
      // Warships look a little further for a rival to attack.
      _session.Local.AttackUnit(warships, ship);
    }
    else if (_view.BuildingAt(world, point) is { } building && AttackForce.CanAttack(world, building) && fighters.Count + warships.Count > 0)
    {
      _session.Local.AttackBuilding([.. fighters, .. warships], building.Tile);
    }
    else
    {
      _session.Local.MoveSoldiers(_selection.Selected, tile);
    }
  }

  /// <summary>
  /// Says who has offered what, once per change: the agreements of this
  /// map's players, so a stranger's unanswered trade arrives on its own
  /// rather than surfacing when the depot is next opened.
  /// </summary>
  private void AnnounceOffers(ClientWorld world)
  {
    // AgreementsVersion changes whenever agreements do; an unchanged version skips the scan
    // entirely.
    if (world.AgreementsVersion == _offersVersion)
    {
      return;
    }
    _offersVersion = world.AgreementsVersion;
    foreach (TradeRow offer in TradeView.Board(world))
    {
      // _offersSeen keeps each offer announced once, even across later version changes, as long as
      // it still asks for an answer.
      if (offer.Actions.Any(a => a.Action is TradeAction.TurnDown or TradeAction.Accept) && _offersSeen.Add(offer.Id))
      {
        _hud.SetMessage($"{offer.Text}. Answer at your trade post.");
      }
    }
  }

  private readonly HashSet<int> _offersSeen = [];
  private int _offersVersion = -1;

  /// <summary>
  /// A programmatic left-button drag; Godot's parser replays them as a held
  /// button and a moving cursor, which a warp and a motion event alone are not.
  /// </summary>
  private int _dragFrame;

  private void PlayScriptedDrag()
  {
    if (!_options.TryGetValue("drag", out string drag) || drag.Split(',') is not [string x1, string y1, string x2, string y2, ..])
    {
      return;
    }
    Vector2 from = new(float.Parse(x1), float.Parse(y1));
    Vector2 to = new(float.Parse(x2), float.Parse(y2));
    // A fifth field of exactly "shift" holds shift on both the press and the release, so the sweep
    // adds to the selection.
    bool shift = drag.Split(',').Length > 4 && drag.Split(',')[4] == "shift";
    _dragFrame++;
    // Frame 5 presses, frames 6 to 9 move in four equal steps, frame 10 releases; for 6 the cursor
    // is a quarter of the way, for 9 it is at the end.
    if (_dragFrame == 5)
    {
      Input.WarpMouse(from);
      Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = from, GlobalPosition = from, ShiftPressed = shift });
    }
    else if (_dragFrame is > 5 and <= 9)
    {
      Vector2 step = from.Lerp(to, (_dragFrame - 5) / 4f);
      Input.WarpMouse(step);
      Input.ParseInputEvent(new InputEventMouseMotion { Position = step, GlobalPosition = step, ButtonMask = MouseButtonMask.Left });
    }
    else if (_dragFrame == 10)
    {
      Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = to, GlobalPosition = to, ShiftPressed = shift });
    }
  }

  private void ApplyScriptedInput(ClientWorld world)
  {
    if (_options.TryGetValue("wheel", out string wheel) && wheel.Split(',') is [string mx, string my, string count])
    {
      // The sign of count picks the direction and its size the number of wheel steps; -3 zooms out
      // three times by 1/1.15.
      for (int step = 0; step < Math.Abs(int.Parse(count)); step++)
      {
        _view.ZoomAt(world, new Vector2(float.Parse(mx), float.Parse(my)), int.Parse(count) > 0 ? 1.15f : 1 / 1.15f);
      }
    }
    if (_options.TryGetValue("tool", out string tool))
    {
      // The option counts tools from 1 while the HUD counts from 0, so tool=1 selects index 0.
      _hud.Select(int.Parse(tool) - 1);
    }
    if (_options.TryGetValue("turn", out string turn))
    {
      // Unlike TurnBuilding this does not wrap negatives, so the value should be 0 or more to
      // index Facings.
      _turn = int.Parse(turn) % 6;
    }
    if (_options.ContainsKey("soldiers"))
    {
      // Everyone selectable is selected, so a scripted capture shows the selection.
      _selection.Select(world.Settlers.Keys.Where(id => UnitSelection.Selectable(world, id)), false);
    }
    if (_options.TryGetValue("overlay", out string overlay))
    {
      _hud.SetOverlay(Enum.Parse<Good>(overlay, true));
    }
    if (_options.ContainsKey("problems"))
    {
      _hud.ToggleProblems();
    }
    if (_options.ContainsKey("diplomacy"))
    {
      _hud.SetDiplomacy(DiplomacyView.Rows(world));
      _hud.ToggleDiplomacy();
    }
    if (!_options.TryGetValue("point", out string at))
    {
      return;
    }
    string[] bits = at.Split(',');
    // The point is an offset from the player's start tile, not a map coordinate.
    HexCoord tile = world.StartTile + new HexCoord(int.Parse(bits[0]), int.Parse(bits[1]));
    // Deferred to the end of the frame so the view has been laid out before ScreenOf and the warp
    // read it.
    Callable.From(() =>
    {
      GetViewport().WarpMouse(_view.ScreenOf(world, tile));
      if (_hud.SelectedTool >= 0 && _options.ContainsKey("place"))
      {
        PlaceSelected(tile);
        _hud.Select(-1);
        _openWhenPlaced = tile;
      }
      else if (_hud.SelectedTool < 0)
      {
        Click(tile);
      }
    }).CallDeferred();
  }

  /// <summary>
  /// Casts a spell with a priest: the idle selected priest nearest the
  /// tile, or failing that the nearest idle priest at all.
  /// </summary>
  private void Cast(ClientWorld world, Spell spell, HexCoord tile)
  {
    // A selected idle priest nearest the tile is preferred; Cast<int?> makes an empty list give
    // null so the fallback search runs.
    int? priest = _selection.Selected
      .Where(id => world.Settlers.TryGetValue(id, out ClientSettler s) && s.Kind == SettlerKind.Priest && s.StateAt(world.Tick) == SettlerState.Idle)
      .OrderBy(id => HexCoord.Distance(world.Settlers[id].TileAt(world.Map, world.Tick), tile))
      .Cast<int?>()
      .FirstOrDefault() ?? SpellCasting.NearestIdlePriest(world, tile);
    if (priest is int id)
    {
      _session.Local.CastSpell(id, spell, tile);
      _hud.SetMessage($"A priest goes to cast {SpellRules.Name(spell)}.");
    }
    else
    {
      _hud.SetMessage("No priest is free to cast.");
    }
    // The spell is put away whether or not a priest was found, so a failed cast does not keep the
    // cursor armed.
    _hud.SelectSpell(null);
  }

  private void Click(HexCoord tile, ClientBuilding under = null)
  {
    // Pending choices are checked in this order and each is consumed by one click, so a click
    // answers at most one of them.
    if (_choosingPatrol)
    {
      _choosingPatrol = false;
      if (_session.Local.World is { } world && _selection.OfKind(world, SettlerKind.Warship) is { Count: > 0 } ships)
      {
        _session.Local.Patrol(ships, tile);
        _hud.SetMessage("On patrol. A move order ends it.");
      }
      return;
    }
    if (_choosingLanding && SelectedTile() is { } port)
    {
      _choosingLanding = false;
      _session.Local.StartExpedition(port, tile);
      _hud.SetMessage("Expedition: gathering its goods and people.");
      return;
    }
    if (_movingWorkArea && SelectedTile() is { } worksite)
    {
      _movingWorkArea = false;
      _session.Local.SetWorkArea(worksite, tile);
      return;
    }
    // Scout and spy skip the building check below, so a click on a building still sends them
    // rather than opening its panel.
    if (_hud.SelectedTool >= 0
      ? Hud.Tools[_hud.SelectedTool].Action is Hud.ToolAction.Scout or Hud.ToolAction.Spy
      : false)
    {
      // A scout or spy goes wherever it is sent, building there or not.
      PlaceSelected(tile);
      return;
    }
    // The building the view found under the cursor, else the one covering the tile.
    ClientBuilding building = under ?? _session.Local.World?.BuildingCovering(tile);
    // A building under the click wins over placing, so a tool in hand opens an existing building
    // rather than building on top of it.
    if (building is not null)
    {
      _selectedBuilding = building.Id;
    }
    else if (_hud.SelectedTool >= 0)
    {
      PlaceSelected(tile);
    }
    else
    {
      _selectedBuilding = -1;
    }
  }

  private void PlaceSelected(HexCoord tile)
  {
    // A spectator's tools do nothing; returning here keeps orders from being sent for a player it
    // does not have.
    if (_session.Local.IsSpectator)
    {
      return;
    }
    Hud.Tool tool = Hud.Tools[_hud.SelectedTool];
    switch (tool.Action)
    {
      case Hud.ToolAction.Build:
        if (_session.Local.World is { } world)
        {
          _session.Local.PlaceBuilding(Builds(world, tool), tile, _turn);
        }
        break;
      case Hud.ToolAction.Survey:
        _session.Local.Survey(tile);
        break;
      case Hud.ToolAction.SpawnCarriers:
        _session.Local.SpawnCarriers(tile, 4);
        break;
      case Hud.ToolAction.Scout:
        _session.Local.SendScout(tile);
        break;
      case Hud.ToolAction.Spy:
        _session.Local.SendScout(tile, outpost: true);
        break;
      case Hud.ToolAction.Pioneers:
        // Shift while placing makes five pioneers at once instead of one.
        _session.Local.MakePioneers(tile, Input.IsKeyPressed(Key.Shift) ? 5 : 1);
        _hud.SetMessage("Pioneers fetch shovels; select them and right-click past your border to stake land.");
        break;
    }
  }

  /// <summary>
  /// The same rules the simulation applies when the order resolves, so
  /// the cursor and the picker match what a click will actually do.
  /// </summary>
  private bool CanUse(ClientWorld world, Hud.Tool tool, HexCoord tile) => tool.Action switch
  {
    Hud.ToolAction.Build => world.CanBuildAt(tile, Builds(world, tool), _turn),
    Hud.ToolAction.Survey => world.Map.Contains(tile) && world.Map[tile] == Terrain.Mountain,
    Hud.ToolAction.Scout or Hud.ToolAction.Spy =>
        world.Tick >= world.ScoutReadyTick(world.PlayerId) && world.Map.Contains(tile) && TerrainRules.IsPassable(world.Map[tile]),
    Hud.ToolAction.Pioneers => world.Map.Contains(tile) && OwnStock(world, Good.Shovel) > 0,
    _ => world.Map.Contains(tile) && TerrainRules.IsPassable(world.Map[tile]),
  };

  private void PanWithKeys(float delta)
  {
    Vector2 direction = Vector2.Zero;
    if (Input.IsKeyPressed(Key.W) || Input.IsKeyPressed(Key.Up)) direction.Y -= 1;
    if (Input.IsKeyPressed(Key.S) || Input.IsKeyPressed(Key.Down)) direction.Y += 1;
    if (Input.IsKeyPressed(Key.A) || Input.IsKeyPressed(Key.Left)) direction.X -= 1;
    if (Input.IsKeyPressed(Key.D) || Input.IsKeyPressed(Key.Right)) direction.X += 1;
    if (direction != Vector2.Zero) _view.Move(direction, delta);
    float spin = (Input.IsKeyPressed(Key.Q) ? 1 : 0) - (Input.IsKeyPressed(Key.E) ? 1 : 0);
    float tilt = (Input.IsKeyPressed(Key.R) ? 1 : 0) - (Input.IsKeyPressed(Key.F) ? 1 : 0);
    // Q and E cancel each other, as do R and F; holding both gives zero and no turn.
    if (spin != 0 || tilt != 0) _view.Turn(spin * 1.6f * delta, tilt * 0.9f * delta);
  }

  private string SpeedStatus()
  {
    if (!_session.IsEmbedded)
    {
      return "";
    }
    string state = _session.ReplayFinished ? "replay ended" : _session.Speed == 0 ? "paused" : $"speed {_session.Speed:0.##}x";
    return $"   {(_session.IsReplay ? "REPLAY " : "")}{state} (Space, +/-)";
  }

  /// <summary>The type behind the open note, or none when nothing is open any more.</summary>
  private BuildingType? SelectedType()
  {
    ClientWorld world = _session.Local.World;
    // A building that has since gone from the world yields null, so the actions that use this do
    // nothing.
    return world is not null && world.Buildings.TryGetValue(_selectedBuilding, out ClientBuilding b) ? b.Type : null;
  }

  /// <summary>The tile behind the open note, for the gestures that act on whole buildings rather than single orders.</summary>
  private HexCoord? SelectedTile()
  {
    ClientWorld world = _session.Local.World;
    return world is not null && world.Buildings.TryGetValue(_selectedBuilding, out ClientBuilding b) ? b.Tile : null;
  }

  private static string DescribeBuilding(ClientWorld world, ClientBuilding building)
  {
    StringBuilder text = new();
    text.AppendLine($"{Name(building.Type)}   (player {building.Player})");
    if (world.LooksRemembered(building))
    {
      // It is a stored memory of what the watchtower saw, and nothing guards it.
      text.AppendLine("Out of sight: as last seen, and it may have changed or gone since");
    }
    if (building.Demolishing)
    {
      text.AppendLine("Being demolished: finishing jobs in progress, then a pile is left");
    }
    if (building.Stopped)
    {
      text.AppendLine("STOPPED: no new work, no deliveries");
    }
    else if (building.Player == world.PlayerId && Bottlenecks.Find(world).FirstOrDefault(b => b.Building.Id == building.Id) is { Building: not null } bottleneck)
    {
      text.AppendLine($"Standing still: {bottleneck.Detail}");
    }
    if (building.Type == BuildingType.Pile)
    {
      text.AppendLine("Goods on the ground, waiting to be carried away:");
      foreach (Good good in Goods.All)
      {
        if (building.Input(good) > 0)
        {
          text.AppendLine($"  {good}: {building.Input(good)}");
        }
      }
      return text.ToString().TrimEnd();
    }
    if (building.IsSite)
    {
      BuildingCost cost = building.Cost;
      if (building.LevelTarget >= 0)
      {
        text.AppendLine($"Levelling: {Levelling.StepsLeft(world.Map, building.Type, building.Faction, building.Tile, building.LevelTarget, building.Turn)} steps of digging left" + (building.Priority ? "   PRIORITY" : "") + (building.Stopped ? "   PAUSED" : ""));
      }
      else
      {
        text.AppendLine($"Under construction: {building.Progress} of {cost.Total} materials in place" + (building.Priority ? "   PRIORITY" : "") + (building.Stopped ? "   PAUSED" : ""));
      }
      foreach (Good good in BuildingRules.Materials)
      {
        if (cost.Of(good) > 0)
        {
          text.AppendLine($"  {good}: {building.Input(good)} waiting, {cost.Of(good)} needed in all");
        }
      }
      if (building.Type == BuildingType.Fisher)
      {
        text.AppendLine(DescribeFishWaters(world.Map, building.WorkAreaCenter));
      }
      if (building.Type == BuildingType.HunterHut)
      {
        text.AppendLine(Hunting.Describe(world, building.WorkAreaCenter));
      }
      if (DescribeGrazing(world.Map, building) is { } grazing)
      {
        text.AppendLine(grazing);
      }
      return text.ToString().TrimEnd();
    }
    if (building.Type == BuildingType.Storehouse)
    {
      text.AppendLine("Stored:");
      foreach (Good good in Goods.All)
      {
        text.AppendLine($"  {good}: {building.Input(good)}");
      }
    }
    else
    {
      // What has arrived, which can outnumber what the next round needs.
      foreach (Good good in Goods.All)
      {
        if (building.Input(good) > 0)
        {
          text.AppendLine($"Holding {building.Input(good)} {good}");
        }
      }
      if (building.Output > 0)
      {
        text.AppendLine($"Waiting for pickup: {building.Output}");
      }
    }
    if (ProductionRules.For(building.Type) is { } recipe)
    {
      text.AppendLine(DescribeRecipe(recipe));
    }
    if (DescribeGrazing(world.Map, building) is { } animalsAround)
    {
      text.AppendLine(animalsAround);
    }
    if (building.Type == BuildingType.Fisher)
    {
      text.AppendLine(DescribeFishWaters(world.Map, building.WorkAreaCenter));
    }
    if (building.Type == BuildingType.HunterHut)
    {
      text.AppendLine(Hunting.Describe(world, building.WorkAreaCenter));
    }
    if (building.Type == BuildingType.TradePost)
    {
      text.AppendLine("Trades by caravan with other players' posts");
    }
    if (MilitaryRules.IsMilitary(building.Type))
    {
      (int Swordsmen, int Bowmen) capacity = building.GarrisonTarget;
      List<ClientSettler> men = [.. world.Settlers.Values.Where(s => s.Home == building.Id && MilitaryRules.IsSoldier(s.Kind))];
      // Every soldier that is not a bowman counts as a swordsman here.
      int bowmen = men.Count(s => s.Kind == SettlerKind.Bowman), swordsmen = men.Count - bowmen;
      // An empty garrison is called out because it claims no land.
      text.AppendLine($"Garrison: {swordsmen} of {capacity.Swordsmen} swordsmen, {bowmen} of {capacity.Bowmen} bowmen{(men.Count == 0 ? " (empty: it claims no land)" : "")}");
      return text.ToString().TrimEnd();
    }
    if (building.Type == BuildingType.Dock && !building.IsSite)
    {
      text.AppendLine("Builds boats from planks (a warship takes iron too); an idle carrier crews each one");
      string describe(SettlerKind b) => b switch { SettlerKind.Ferry => "ferry", SettlerKind.Warship => "warship", _ => "cargo boat" };
      if (building.BoatOrders.Length == 0)
      {
        text.AppendLine("No boats ordered");
      }
      else
      {
        SettlerKind job = building.BoatOrders[0];
        int iron = DockRules.Cost(job, Good.Iron);
        text.AppendLine(building.BoatProgress switch
        {
          DockRules.WaitingForPlanks => $"Waiting for {DockRules.Planks(job)} planks{(iron is > 0 ? $" and {iron} iron" : "")} for a {describe(job)}",
          >= 100 => $"A {describe(job)} is ready: waiting for a carrier to crew it",
          var pct => $"Building a {describe(job)}: {pct}%",
        });
        if (building.BoatOrders.Length > 1)
        {
          text.AppendLine($"Then: {string.Join(", ", building.BoatOrders.Skip(1).Select(describe))}");
        }
      }
      int afloat = world.Settlers.Values.Count(s => Boats.IsBoat(s.Kind) && s.Player == building.Player);
      text.AppendLine($"Boats: {afloat}");
      text.AppendLine(building.Expedition switch
      {
        ExpeditionPhase.Gathering => "Expedition: gathering its goods and people",
        ExpeditionPhase.Ready => "Expedition: ready, waiting for a ferry",
        ExpeditionPhase.Afloat => "Expedition: under way",
        _ => "No expedition",
      });
    }
    if (building.Type == BuildingType.Barracks)
    {
      text.AppendLine("Arms idle carriers with swords and bows; higher ranks cost gold");
      Faction faction = world.FactionOf(building.Player);
      text.AppendLine(MilitaryRules.SpecialTakesBow(faction)
        ? $"A bow and a {MilitaryRules.SpecialGood(faction)} make a {MilitaryRules.SpecialUnit(faction)}"
        : $"A {MilitaryRules.SpecialGood(faction)} makes a {MilitaryRules.SpecialUnit(faction)}");
      if (MilitaryRules.ArmourEnabled)
      {
        text.AppendLine("2 hides armour a recruit: the hit points of the rank above");
      }
    }
    int residents = BuildingRules.Residents(building.Type);
    if (residents > 0)
    {
      text.AppendLine($"Housed {residents} settlers");
    }
    else if (building.Type != BuildingType.Storehouse)
    {
      // Guards living in the building are not counted as its worker.
      if (world.Settlers.Values.FirstOrDefault(s => s.Home == building.Id && !MilitaryRules.IsGuard(s.Kind)) is { } worker)
      {
        text.AppendLine($"Worker: {worker.Kind} #{worker.Id}");
      }
      else if (!building.WaitingForTool)
      {
        text.AppendLine($"No worker yet: waiting for a free carrier");
      }
      else
      {
        text.AppendLine($"No worker: needs a {ProductionRules.For(building.Type)?.Tool} and there's none in stock");
      }
    }
    return text.ToString().TrimEnd();
  }

  /// <summary>
  /// The grazing a recipe asks with, worked out here rather than stored on the
  /// building: only a few production buildings ask at all, so data kept for all
  /// of them, for something the map already says, would have to be remembered
  /// and applied everywhere even though it matters in only a handful of places.
  /// </summary>
  private static string DescribeGrazing(HexMap map, ClientBuilding building)
  {
    if (ProductionRules.For(building.Type) is not { Grazes: > 0 and var radius })
    {
      return null;
    }
    int percent = ProductionRules.GrazingPercent(building.Type, map, building.Tile);
    // Zero or less reads as no meadow in reach.
    return percent <= 0
      ? $"No meadow within {radius} (meadow would make it work faster)"
      : $"Meadow within {radius}: works {percent}% faster";
  }

  private static string DescribeRecipe(Recipe recipe)
  {
    string inputs = string.Join(" + ", recipe.Inputs.Select(i => i.Item2 > 1 ? $"{i.Item2} {i.Item1}" : $"{i.Item1}"));
    string resource = recipe.Resource.ToString().ToLowerInvariant();
    string work = recipe.Style switch
    {
      WorkStyle.Workshop when recipe.Mana > 0 => $"Offers {inputs} for {recipe.Mana} mana each",
      WorkStyle.Workshop => $"Makes {recipe.Output?.ToString() ?? (recipe.OutputChoices == ProductionRules.Weapons ? "a weapon" : "a tool")} from {inputs}{(recipe.Byproduct is { } also ? $", and {also} besides" : "")}",
      WorkStyle.Gather => $"Gathers {recipe.Output} from {resource}s within {recipe.Radius} tiles",
      WorkStyle.Plant => $"Plants {resource}s within {recipe.Radius} tiles",
      WorkStyle.Farm => $"Sows and harvests {resource} within {recipe.Radius} tiles",
      WorkStyle.Draw => $"Draws {recipe.Output} from {resource} within {recipe.Radius} tiles",
      WorkStyle.Mine => $"Mines {recipe.Output} within {recipe.Radius} tiles; eats {inputs} (likes {recipe.FavouriteFood})",
      WorkStyle.Hunt => $"Hunts wild game within {recipe.Radius} tiles for {recipe.Output} and {recipe.Byproduct}",
      _ => "",
    };
    string tool = recipe.Tool is Good gripped ? $". Worker needs a {gripped}" : "";
    return $"{work}{tool}";
  }

  /// <summary>
  /// What the player has on hand of one good: the finished stock in its
  /// warehouses and worksheds.
  /// </summary>
  private static int OwnStock(ClientWorld world, Good good) => world.Buildings.Values
    .Where(b => b.Player == world.PlayerId && !b.IsSite && b.Type is BuildingType.Storehouse or BuildingType.Pile)
    .Sum(b => b.Input(good));

  private static string DescribeStock(ClientWorld world)
  {
    if (world.IsSpectator)
    {
      return "";
    }
    int[] totals = BuildMenu.Stock(world);
    // The non-breaking spaces keep each good and its count together when the HUD line wraps.
    string goods = string.Join("   ", Goods.All.Where(g => totals[(int)g] > 0).Select(g => $"{g}\u00A0{totals[(int)g]}"));
    int carriers = 0, workers = 0, builders = 0, diggers = 0, soldiers = 0, guards = 0, pioneers = 0;
    foreach (ClientSettler s in world.Settlers.Values.Where(s => s.Player == world.PlayerId))
    {
      if (s.Kind == SettlerKind.Carrier)
      {
        carriers++;
      }
      else if (s.Kind == SettlerKind.Builder)
      {
        builders++;
      }
      else if (s.Kind == SettlerKind.Digger)
      {
        diggers++;
      }
      else if (MilitaryRules.IsSoldier(s.Kind))
      {
        soldiers++;
      }
      else if (MilitaryRules.IsGuard(s.Kind))
      {
        guards++;
      }
      else if (s.Kind == SettlerKind.Pioneer)
      {
        pioneers++;
      }
      else
      {
        workers++;
      }
    }
    string people = $"{carriers}\u00A0carriers, {builders}\u00A0builders, {diggers}\u00A0diggers, {workers}\u00A0workers, {soldiers}\u00A0soldiers{(guards > 0 ? $", {guards}\u00A0caravan\u00A0guards" : "")}{(pioneers > 0 ? $", {pioneers}\u00A0pioneers" : "")}";
    return $"Stock: {(goods.Length > 0 ? goods : "nothing")}      Settlers: {people}      Strength\u00A0abroad:\u00A0{world.StrengthAbroad(world.PlayerId)}%   Mana:\u00A0{world.Mana(world.PlayerId)}";
  }

  private static string AlarmText(ClientWorld world)
  {
    // An alarm is shown for 280 ticks after it was raised, then the text goes blank.
    if (world.LastAlarm is not { } alarm || world.Tick - alarm.Tick >= 280)
    {
      return "";
    }
    return $"ENEMY SIGHTED from a watchtower, at {alarm.Tile.X}, {alarm.Tile.Y} (N looks there)   ";
  }

  private static string ScoutText(ClientWorld world)
  {
    // Ticks become seconds at 14 per second, so 1000 ticks left is 71 seconds, shown as 1:11.
    int seconds = (world.ScoutReadyTick(world.PlayerId) - world.Tick) / 14;
    return seconds <= 0 ? "ready" : $"in {seconds / 60}:{seconds % 60:00}";
  }

  /// <summary>How much water the fish waters in a hut's reach hold: a hut itself says only that it catches fish.</summary>
  private static string DescribeFishWaters(HexMap map, HexCoord center)
  {
    (int tiles, int fish) = WorkAreas.FishInReach(map, center, WorkAreas.Radius(BuildingType.Fisher));
    return tiles is 0 ? "No fish waters in reach" : $"Fish waters in reach: {tiles} tiles holding {fish} fish";
  }

  private static string Name(BuildingType type) => Names.Building(type);

  private static BuildingType Builds(ClientWorld world, Hud.Tool tool) => FactionRules.Own(tool.Building!.Value, world.Faction);

  /// <summary>
  /// What others need to join this host, shown while the game runs so the
  /// host can read it out: the join code, the port and this computer's
  /// addresses, and whether the router opened the port.
  /// </summary>
  private string HostStatus()
  {
    if (_session.ListenPort is not int port)
    {
      return "";
    }
    // A player who takes over as host had no port at the start, so the addresses are read here.
    _lanAddresses ??= string.Join(", ", LanAddresses());
    return $"\nHosting: {CodeStatus()}others join on UDP port {port}" + (_lanAddresses.Length > 0 ? " at " + _lanAddresses : "") + ". " + RouterStatus(port);
  }

  private string RouterStatus(int port)
  {
    if (_session.Router is not PortForward router)
    {
      return "";
    }
    switch (router.State)
    {
      case PortState.Trying:
        return "Asking the router to open the port…";
      case PortState.Failed:
        return $"The router didn't open the port ({router.Problem?.TrimEnd('.')}): for players outside your network, forward UDP port {port} yourself.";
    }
    // The public port is only named when the router mapped a different one from the local port.
    string at = (router.PublicAddress is { } publicAddress ? $" at {publicAddress}" : "") + (router.PublicPort != port ? $", port {router.PublicPort}" : "");
    // The port counts as shared when the router says so, or when the public address differs from
    // the one the join code was registered with.
    bool shared = router.SharedAddress || (router.PublicAddress is { } public_ && _session.CodeAddress is { } known && IPAddress.TryParse(known, out IPAddress knownAddress) && !knownAddress.Equals(public_));
    return !shared
        ? $"The router opened the port for players outside your network ({router.Method}){at}."
        : $"The router opened the port ({router.Method}){at}, but your internet provider shares that address: players outside your network probably can't reach this game.";
  }

  private string CodeStatus()
  {
    if (_session.JoinCode is null)
    {
      return _session.SharesCode
        ? _session.CodeProblem is null ? "Asking for a join code… " : $"No join code ({_session.CodeProblem}) "
        : "";
    }
    return $"Join code {_session.JoinCode}. ";
  }

  private static IEnumerable<string> LanAddresses()
  {
    // Not up, loopback, or IPv6: a wrong address reads as the right game
    // not answering, which is the failure the host can't tell apart from
    // a firewall.
    try
    {
      // Only interfaces that are up, not loopback, with IPv4 addresses are listed; a
      // NetworkInformationException gives an empty list, and HostStatus then leaves the addresses
      // out.
      return NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
        .Select(a => a.Address.ToString())
        .ToList();
    }
    catch (NetworkInformationException)
    {
      return [];
    }
  }

  private string Option(string name, string fallback) => _options.TryGetValue(name, out string value) ? value : fallback;

  /// <summary>
  /// The frame-time sampler behind --benchmark: the first frames are let
  /// pass while the world loads, then every frame is timed for the given
  /// seconds.
  /// </summary>
  private sealed class Benchmark(int warmup, double seconds)
  {
    private readonly List<double> _frames = [];
    private readonly List<double> _renders = [];
    private int _skipped;
    private double _elapsed;

    /// <summary>Takes one frame's time; true once the run is over.</summary>
    public bool Sample(double frameSeconds, double renderMs)
    {
      if (_skipped < warmup)
      {
        _skipped++;
        return false;
      }
      _frames.Add(frameSeconds * 1000);
      _renders.Add(renderMs);
      _elapsed += frameSeconds;
      return _elapsed >= seconds;
    }

    public string Report(int settlers)
    {
      List<double> sorted = [.. _frames.Order()];
      double At(double share) => sorted[Math.Min(sorted.Count - 1, (int)(share * sorted.Count))];
      return string.Create(CultureInfo.InvariantCulture,
        $"Benchmark: {sorted.Count} frames in {_elapsed:F1} s, {sorted.Count / _elapsed:F1} fps; frame ms mean {_frames.Average():F2}, median {At(0.5):F2}, 95% {At(0.95):F2}, 99% {At(0.99):F2}, worst {sorted[^1]:F2}; render ms mean {_renders.Average():F2}; {settlers} settlers drawn");
    }
  }
}
