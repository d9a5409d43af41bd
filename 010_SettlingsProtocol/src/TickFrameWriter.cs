/*
 * Encodes and decodes the simulation events carried inside a tick frame, one packet per event,
 * each starting with its WireEventKind byte. Begin opens a frame with the tick number. The
 * per-event writers (or Write, which dispatches a WireEvent to them) fill it, and End closes it
 * with a marker byte. Read expects the kind byte already consumed and pulls the fields back in
 * exactly the order the matching writer put them, throwing ProtocolException when a range check
 * fails. Building packets share one stock block written by WriteStock and read by ReadStock, and
 * several kinds reuse small helpers with identical layouts; nothing on the wire names a field, so
 * writer and reader must change together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Protocol;

/// <summary>The encoding of <see cref="WireEvent" /> events inside tick frames.</summary>
public static class TickFrameWriter
{
  /// <summary>Start a tick frame — packets that follow's effects happen in its simulation.</summary>
  public static void Begin(ProtocolWriter w, int tick)
  {
    // The message type byte marks the frame, and the tick follows as an unsigned varint.
    w.WriteByte((byte)MessageType.TickFrame);
    w.WriteVarUInt(tick);
  }

  /// <summary>End the current tick frame: no further packets are its.</summary>
  public static void End(ProtocolWriter w) => w.WriteByte((byte)WireEventKind.EndOfFrame);

  /// <summary>
  /// Placed and snapshot packets come out of WriteBuilding with the same layout and differ only in
  /// the kind byte, so Read decodes both in one case.
  /// </summary>
  public static void BuildingPlaced(ProtocolWriter w, int id, int player, BuildingType type, Faction faction, HexCoord tile, BuildingStage stage, int progress, bool priority, bool demolishing, bool waitingForTool, bool stopped, WorkProblem problem, int levelTarget, int recruitRank, ReadOnlySpan<int> inputs, int output, PostExpansions expansions = PostExpansions.None, int guards = 0, HexCoord? workCenter = null, int garrison = 0, int boats = 0, int turn = 0)
      => WriteBuilding(w, WireEventKind.BuildingPlaced, id, player, type, faction, tile, stage, progress, priority, demolishing, waitingForTool, stopped, problem, levelTarget, recruitRank, inputs, output, expansions, guards, workCenter, garrison, boats, turn);

  /// <summary>
  /// A stock update carries only the id ahead of the shared stock block, so on its own it does not
  /// say which player, type, faction or tile the building has.
  /// </summary>
  public static void BuildingStock(ProtocolWriter w, int id, BuildingStage stage, int progress, bool priority, bool demolishing, bool waitingForTool, bool stopped, WorkProblem problem, int levelTarget, int recruitRank, ReadOnlySpan<int> inputs, int output, PostExpansions expansions = PostExpansions.None, int guards = 0, HexCoord? workCenter = null, int garrison = 0, int boats = 0)
  {
    w.WriteByte((byte)WireEventKind.BuildingStock);
    w.WriteVarUInt(id);
    WriteStock(w, stage, progress, priority, demolishing, waitingForTool, stopped, problem, levelTarget, recruitRank, inputs, output, expansions, guards, workCenter, garrison, boats);
  }

  public static void BuildingSnapshot(ProtocolWriter w, int id, int player, BuildingType type, Faction faction, HexCoord tile, BuildingStage stage, int progress, bool priority, bool demolishing, bool waitingForTool, bool stopped, WorkProblem problem, int levelTarget, int recruitRank, ReadOnlySpan<int> inputs, int output, PostExpansions expansions = PostExpansions.None, int guards = 0, HexCoord? workCenter = null, int garrison = 0, int boats = 0, int turn = 0)
      => WriteBuilding(w, WireEventKind.BuildingSnapshot, id, player, type, faction, tile, stage, progress, priority, demolishing, waitingForTool, stopped, problem, levelTarget, recruitRank, inputs, output, expansions, guards, workCenter, garrison, boats, turn);

  /// <summary>
  /// Home goes out as a signed varint because −1 means no home, while ids use the unsigned form;
  /// the rank byte is checked by ReadRank on the way back.
  /// </summary>
  public static void SettlerAssigned(ProtocolWriter w, int id, SettlerKind kind, int home, int rank = 0)
  {
    w.WriteByte((byte)WireEventKind.SettlerAssigned);
    w.WriteVarUInt(id);
    w.WriteByte((byte)kind);
    w.WriteVarInt(home);
    w.WriteByte((byte)rank);
  }

  /// <summary>
  /// Writes the identity fields as kind, id, player, type, faction, turn and tile, then the stock
  /// block. Read decodes the six fields after the kind in a tuple whose reads run left to right, so
  /// its order has to match this one.
  /// </summary>
  private static void WriteBuilding(ProtocolWriter w, WireEventKind kind, int id, int player, BuildingType type, Faction faction, HexCoord tile, BuildingStage stage, int progress, bool priority, bool demolishing, bool waitingForTool, bool stopped, WorkProblem problem, int levelTarget, int recruitRank, ReadOnlySpan<int> inputs, int output, PostExpansions expansions = PostExpansions.None, int guards = 0, HexCoord? workCenter = null, int garrison = 0, int boats = 0, int turn = 0)
  {
    w.WriteByte((byte)kind);
    w.WriteVarUInt(id);
    w.WriteVarUInt(player);
    w.WriteByte((byte)type);
    w.WriteByte((byte)faction);
    // Turn travels as one byte, so only values 0 to 255 come back unchanged, and the reader takes
    // it without a range check.
    w.WriteByte((byte)turn);
    w.WriteTile(tile);
    WriteStock(w, stage, progress, priority, demolishing, waitingForTool, stopped, problem, levelTarget, recruitRank, inputs, output, expansions, guards, workCenter, garrison, boats);
  }

  /// <summary>
  /// Same fields as SettlerAssigned plus the owning player and the spawn tile, with the tile placed
  /// between home and rank; the reader's initializer follows this order.
  /// </summary>
  public static void SettlerSpawned(ProtocolWriter w, int id, int player, SettlerKind kind, int home, HexCoord tile, int rank = 0)
  {
    w.WriteByte((byte)WireEventKind.SettlerSpawned);
    w.WriteVarUInt(id);
    w.WriteVarUInt(player);
    w.WriteByte((byte)kind);
    w.WriteVarInt(home);
    w.WriteTile(tile);
    w.WriteByte((byte)rank);
  }

  /// <summary>
  /// The task shares its byte with the walking pace, and the path follows the starting tile through
  /// WritePath.
  /// </summary>
  public static void Walk(ProtocolWriter w, int id, SettlerTask task, HexCoord tile, ReadOnlySpan<HexDirection> path, WalkPace pace = WalkPace.Normal)
  {
    w.WriteByte((byte)WireEventKind.Walk);
    w.WriteVarUInt(id);
    w.WriteByte(TaskByte(task, pace));
    w.WriteTile(tile);
    w.WritePath(path);
  }

  /// <summary>
  /// Packs the task into the low six bits and the pace into the top two. For task 5 at pace 1 this
  /// gives 5 | 1 &lt;&lt; 6 = 69, and ReadTask recovers 69 &amp; 0x3F = 5 and 69 &gt;&gt; 6 = 1. A
  /// task value above 63 would spill into the pace bits.
  /// </summary>
  private static byte TaskByte(SettlerTask task, WalkPace pace) => (byte)((int)task | (int)pace << 6);

  /// <summary>
  /// The task half is checked against its enum and an undefined value throws ProtocolException; the
  /// top two bits become the pace.
  /// </summary>
  private static (SettlerTask Task, WalkPace Pace) ReadTask(ref ProtocolReader r)
  {
    var b = r.ReadByte();
    var task = (SettlerTask)(b & 0x3F);
    if (!Enum.IsDefined(task)) throw new ProtocolException($"Unknown settler task {b & 0x3F}.");
    return (task, (WalkPace)(b >> 6));
  }

  /// <summary>
  /// Unlike Walk, this writes the task as a plain byte with no pace bits, and the reader decodes it
  /// with ReadEnum rather than ReadTask.
  /// </summary>
  public static void Work(ProtocolWriter w, int id, SettlerTask task, int duration)
  {
    w.WriteByte((byte)WireEventKind.Work);
    w.WriteVarUInt(id);
    w.WriteByte((byte)task);
    w.WriteVarUInt(duration);
  }

  /// <summary>
  /// PickUp and Drop share one layout (kind, settler id, good byte) and one case in Read.
  /// </summary>
  public static void PickUp(ProtocolWriter w, int id, Good good) => WriteSettlerGood(w, WireEventKind.PickUp, id, good);
  public static void Drop(ProtocolWriter w, int id, Good good) => WriteSettlerGood(w, WireEventKind.Drop, id, good);

  /// <summary>
  /// Trees and crops use the same layout, a tile and then a tick; Read decodes both into AtTick.
  /// </summary>
  public static void TreePlanted(ProtocolWriter w, HexCoord tile, int matureTick)
  {
    w.WriteByte((byte)WireEventKind.TreePlanted);
    w.WriteTile(tile);
    w.WriteVarUInt(matureTick);
  }

  /// <summary>Write a rock counter. At zero only the tile and the amount are written;
  /// the size and the original amount follow only while the rock remains.</summary>
  public static void RockChanged(ProtocolWriter w, HexCoord tile, int amount, RockSize size = RockSize.Small, int initial = 0)
  {
    w.WriteByte((byte)WireEventKind.RockChanged);
    w.WriteTile(tile);
    w.WriteVarUInt(amount);
    // An exhausted rock ends the packet here, so the reader has to look at the amount before
    // deciding whether more follows.
    if (amount == 0) return;
    w.WriteByte((byte)size);
    // The original amount is never sent below the current one: initial 0 with amount 12 sends 12,
    // initial 20 with amount 12 sends 20.
    w.WriteVarUInt(Math.Max(initial, amount));
  }

  /// <summary>Send a whole sector's ownership as runs of owners. The owners come offset
  /// by one because −1 (the void) is how a tile belongs to no player.</summary>
  public static void SectorTerritory(ProtocolWriter w, int sectorX, int sectorY, ReadOnlySpan<short> owners)
  {
    w.WriteByte((byte)WireEventKind.SectorTerritory);
    w.WriteVarUInt(sectorX);
    w.WriteVarUInt(sectorY);
    // A first pass counts the runs so the count can precede them; a run starts at index 0 and
    // wherever a value differs from its predecessor. Owners 1,1,1,3,3 give 2 runs, and an empty
    // span gives 0 with no pairs after it.
    var runs = 0;
    for (var i = 0; i < owners.Length; i++) if (i == 0 || owners[i] != owners[i - 1]) runs++;
    w.WriteVarUInt(runs);
    // Each run is written as its owner and its length, found by moving j past equal values; the
    // example above becomes (1, 3) then (3, 2).
    for (var i = 0; i < owners.Length;)
    {
      var j = i + 1;
      while (j < owners.Length && owners[j] == owners[i]) j++;
      // ReadSectorTerritory accepts at most 256 tiles in total and no zero-length run, so the span
      // handed in here has to stay within 256 owners to be read back.
      w.WriteVarUInt(owners[i]);
      w.WriteVarUInt(j - i);
      i = j;
    }
  }

  public static void CropPlanted(ProtocolWriter w, HexCoord tile, int ripeTick)
  {
    w.WriteByte((byte)WireEventKind.CropPlanted);
    w.WriteTile(tile);
    w.WriteVarUInt(ripeTick);
  }

  /// <summary>A ground marker and how many goods it still holds.</summary>
  public static void Marker(ProtocolWriter w, HexCoord tile, Resource deposit, int amount)
  {
    w.WriteByte((byte)WireEventKind.Marker);
    w.WriteTile(tile);
    w.WriteByte((byte)deposit);
    w.WriteVarUInt(amount);
  }

  /// <summary>
  /// Auto is one byte, 1 or 0, and each order is one byte; the reader treats any nonzero auto byte
  /// as true.
  /// </summary>
  public static void WorkshopOrders(ProtocolWriter w, int player, BuildingType workshop, bool auto, IReadOnlyList<Good> orders)
  {
    w.WriteByte((byte)WireEventKind.WorkshopOrders);
    w.WriteVarUInt(player);
    w.WriteByte((byte)workshop);
    w.WriteByte(auto ? (byte)1 : (byte)0);
    w.WriteVarUInt(orders.Count);
    for (var i = 0; i < orders.Count; i++) w.WriteByte((byte)orders[i]);
  }

  public static void SettlerHit(ProtocolWriter w, int id, int hp)
  {
    w.WriteByte((byte)WireEventKind.SettlerHit);
    w.WriteVarUInt(id);
    w.WriteVarUInt(hp);
  }

  /// <summary>
  /// SettlerDied shares WriteId with the two forget packets, and Read decodes all three in one
  /// case.
  /// </summary>
  public static void SettlerDied(ProtocolWriter w, int id) => WriteId(w, WireEventKind.SettlerDied, id);

  /// <summary>The altitude a tile now has.</summary>
  public static void AltitudeChanged(ProtocolWriter w, HexCoord tile, int altitude)
  {
    w.WriteByte((byte)WireEventKind.AltitudeChanged);
    w.WriteTile(tile);
    // Altitude goes out as a single byte, so only 0 to 255 survive; the reader stores it in Amount
    // unchecked.
    w.WriteByte((byte)altitude);
  }

  /// <summary>A shot of the given kind at a tile.</summary>
  public static void Shot(ProtocolWriter w, int id, HexCoord at, int kind)
  {
    w.WriteByte((byte)WireEventKind.Shot);
    w.WriteVarUInt(id);
    w.WriteTile(at);
    // The shot kind is one byte, returned by Read in Amount.
    w.WriteByte((byte)kind);
  }

  /// <summary>
  /// Shots and bowmen each take one byte; Read returns them in Amount and Initial.
  /// </summary>
  public static void BoatLoad(ProtocolWriter w, int id, int shots, int bowmen)
  {
    w.WriteByte((byte)WireEventKind.BoatLoad);
    w.WriteVarUInt(id);
    w.WriteByte((byte)shots);
    w.WriteByte((byte)bowmen);
  }

  /// <summary>What wear a tile now has — its whole state.</summary>
  public static void WearChanged(ProtocolWriter w, HexCoord tile, Wear wear)
  {
    // Wear and terrain go out as their enum byte; Write takes them from the event's Amount and
    // Read puts them back there after checking the enum.
    w.WriteByte((byte)WireEventKind.WearChanged);
    w.WriteTile(tile);
    w.WriteByte((byte)wear);
  }

  /// <summary>The <see cref="Terrain" /> a tile is now drawn with.</summary>
  public static void TerrainChanged(ProtocolWriter w, HexCoord tile, Terrain drawn)
  {
    w.WriteByte((byte)WireEventKind.TerrainChanged);
    w.WriteTile(tile);
    w.WriteByte((byte)drawn);
  }

  /// <summary>
  /// Crop and tree removals carry only the tile and share one case in Read.
  /// </summary>
  public static void CropRemoved(ProtocolWriter w, HexCoord tile)
  {
    w.WriteByte((byte)WireEventKind.CropRemoved);
    w.WriteTile(tile);
  }

  public static void TreeRemoved(ProtocolWriter w, HexCoord tile)
  {
    w.WriteByte((byte)WireEventKind.TreeRemoved);
    w.WriteTile(tile);
  }

  /// <summary>Full settler state: where it stands and, if walking, its remaining path
  /// with one cost per step. State selects the tail:
  /// <see cref="SettlerState.Walking" /> writes the path, <see cref="SettlerState.Working" />
  /// the tick the current activity ends.</summary>
  public static void SettlerSnapshot(ProtocolWriter w, int id, int player, SettlerKind kind, int home, HexCoord tile, SettlerState state, SettlerTask task, Good? carrying, int atTick, ReadOnlySpan<HexDirection> remainingPath, ReadOnlySpan<byte> stepCosts, int rank = 0, int hp = 0, WalkPace pace = WalkPace.Normal)
  {
    // The check runs before anything is written, so a rejected snapshot leaves the writer
    // untouched. Step costs go out with no count of their own because the reader sizes them from
    // the path.
    if (state == SettlerState.Walking && stepCosts.Length != remainingPath.Length)
      throw new ArgumentException("A walking settler's snapshot needs a cost for every step left.", nameof(stepCosts));
    w.WriteByte((byte)WireEventKind.SettlerSnapshot);
    w.WriteVarUInt(id);
    w.WriteVarUInt(player);
    w.WriteByte((byte)kind);
    w.WriteVarInt(home);
    w.WriteTile(tile);
    w.WriteByte((byte)state);
    w.WriteByte(TaskByte(task, pace));
    // The carried good travels shifted up by one so 0 can mean empty hands; good 0 is written as
    // 1, and ReadSettlerSnapshot subtracts one and checks the result against the enum.
    w.WriteByte(carrying is null ? (byte)0 : (byte)((int)carrying + 1));
    w.WriteByte((byte)rank);
    // Hit points are present only for a nonzero rank or a kind MilitaryRules.CanBeHurt accepts.
    // ReadSettlerSnapshot applies the same test to the decoded rank and kind, so the two
    // conditions must stay identical or every later field is misread.
    if (rank > 0 || MilitaryRules.CanBeHurt(kind)) w.WriteVarUInt(hp);
    // Walking writes the tick, the path and one cost byte per step; working writes only the tick;
    // any other state ends the packet after the hit points. The reader rejects a cost of zero.
    if (state == SettlerState.Walking)
    {
      w.WriteVarUInt(atTick);
      w.WritePath(remainingPath);
      foreach (var cost in stepCosts) w.WriteByte(cost);
    }
    else if (state == SettlerState.Working)
    {
      w.WriteVarUInt(atTick);
    }
  }

  public static void ForgetSettler(ProtocolWriter w, int id) => WriteId(w, WireEventKind.ForgetSettler, id);

  public static void ForgetBuilding(ProtocolWriter w, int id) => WriteId(w, WireEventKind.ForgetBuilding, id);

  /// <summary>
  /// Shown and hidden share WriteSector's layout of kind and two coordinates; the reader bounds
  /// each coordinate through ReadCount(4096).
  /// </summary>
  public static void SectorShown(ProtocolWriter w, int sectorX, int sectorY) => WriteSector(w, WireEventKind.SectorShown, sectorX, sectorY);
  public static void SectorHidden(ProtocolWriter w, int sectorX, int sectorY) => WriteSector(w, WireEventKind.SectorHidden, sectorX, sectorY);

  public static void BuildingCaptured(ProtocolWriter w, int id, int player)
  {
    w.WriteByte((byte)WireEventKind.BuildingCaptured);
    w.WriteVarUInt(id);
    w.WriteVarUInt(player);
  }

  /// <summary>Write the world's war picture: the pair grid, the unread notices and the
  /// unanswered proposals.</summary>
  public static void Diplomacy(ProtocolWriter w, int players, ReadOnlySpan<Relation> relations, IReadOnlyList<DiplomacyNotice> notices, IReadOnlyList<DiplomacyProposal> proposals)
  {
    // Only the upper triangle is sent: for each a, the pairs with b greater than a, taken from the
    // row-major grid at a * players + b. With 3 players that is indices 1, 2 and 5, three bytes in
    // all; the reader mirrors each into the lower half and sets the diagonal itself.
    w.WriteByte((byte)WireEventKind.Diplomacy);
    w.WriteVarUInt(players);
    for (var a = 0; a < players; a++)
    {
      for (var b = a + 1; b < players; b++) w.WriteByte((byte)relations[a * players + b]);
    }
    w.WriteVarUInt(notices.Count);
    // Each notice is written as A, B, the relation in To, then the tick; the reader checks A and B
    // against the player count.
    foreach (var n in notices)
    {
      w.WriteVarUInt(n.A);
      w.WriteVarUInt(n.B);
      w.WriteByte((byte)n.To);
      w.WriteVarUInt(n.Tick);
    }
    w.WriteVarUInt(proposals.Count);
    // Proposals carry From, To and the relation, with From and To bounded by the player count on
    // reading too.
    foreach (var p in proposals)
    {
      w.WriteVarUInt(p.From);
      w.WriteVarUInt(p.To);
      w.WriteByte((byte)p.Relation);
    }
  }

  /// <summary>A player's status and the progress toward it.</summary>
  public static void PlayerStatus(ProtocolWriter w, int player, PlayerStatus status, int progress)
  {
    w.WriteByte((byte)WireEventKind.PlayerStatus);
    w.WriteVarUInt(player);
    w.WriteByte((byte)status);
    w.WriteVarUInt(progress);
  }

  /// <summary>Write their mana and its seven prices.</summary>
  public static void Mana(ProtocolWriter w, int player, int mana, ReadOnlySpan<int> costs)
  {
    w.WriteByte((byte)WireEventKind.Mana);
    w.WriteVarUInt(player);
    w.WriteVarUInt(mana);
    // The loop runs SpellRules.Count times whatever costs.Length is, with no count written; a
    // shorter span throws on access, and the reader reads back exactly SpellRules.Count values.
    for (var i = 0; i < SpellRules.Count; i++) w.WriteVarUInt(costs[i]);
  }

  /// <summary>A spell cast on a tile, with how long it lasts.</summary>
  public static void SpellCast(ProtocolWriter w, int player, Spell spell, HexCoord tile, int duration)
  {
    w.WriteByte((byte)WireEventKind.SpellCast);
    w.WriteVarUInt(player);
    w.WriteByte((byte)spell);
    w.WriteTile(tile);
    w.WriteVarUInt(duration);
  }

  /// <summary>Write the standing trade agreements.</summary>
  public static void Agreements(ProtocolWriter w, IReadOnlyList<TradeAgreement> agreements)
  {
    w.WriteByte((byte)WireEventKind.Agreements);
    w.WriteVarUInt(agreements.Count);
    // Fields go out in the argument order of the reader's TradeAgreement constructor call, so
    // adding or moving one means changing that call as well.
    foreach (var x in agreements)
    {
      w.WriteVarUInt(x.Id);
      w.WriteVarUInt(x.Giver);
      // AnyPlayer goes out as 0 and every other receiver as its index plus one, so receiver 2 is
      // sent as 3.
      w.WriteVarUInt(x.Receiver == TradeRules.AnyPlayer ? 0 : x.Receiver + 1);
      w.WriteByte((byte)x.Good);
      w.WriteVarUInt(x.Amount);
      w.WriteVarUInt(x.Batches);
      w.WriteVarUInt(x.Sent);
      w.WriteVarUInt(x.KeepAbove);
      w.WriteVarUInt(x.IntervalTicks);
      w.WriteVarUInt(x.NextTick);
      w.WriteByte((byte)x.ReturnGood);
      w.WriteVarUInt(x.ReturnAmount);
      w.WriteByte(x.Open ? (byte)1 : (byte)0);
      w.WriteVarUInt(x.Missed);
    }
  }

  /// <summary>An enemy building seen at a tile.</summary>
  public static void EnemySighted(ProtocolWriter w, int player, int building, HexCoord tile)
  {
    // The building goes out before the tile; Read returns it in Id and Write takes it from there.
    w.WriteByte((byte)WireEventKind.EnemySighted);
    w.WriteVarUInt(player);
    w.WriteVarUInt(building);
    w.WriteTile(tile);
  }

  public static void ScoutReady(ProtocolWriter w, int player, int tick)
  {
    w.WriteByte((byte)WireEventKind.ScoutReady);
    w.WriteVarUInt(player);
    w.WriteVarUInt(tick);
  }

  public static void Strength(ProtocolWriter w, int player, int percent)
  {
    w.WriteByte((byte)WireEventKind.Strength);
    w.WriteVarUInt(player);
    w.WriteVarUInt(percent);
  }

  /// <summary>Write one event as its packet.</summary>
  public static void Write(ProtocolWriter w, in WireEvent e)
  {
    // Several kinds store kind-specific values in shared fields, and Read fills them the same way:
    // Amount holds altitude, terrain, wear, shot kind, shots, hit points, strength, player count,
    // status progress, mana, marker amount or rock amount, and Initial holds bowmen or the rock's
    // original amount. Kinds without a case, EndOfFrame among them, throw ArgumentException.
    switch (e.Kind)
    {
      case WireEventKind.BuildingPlaced:
        // A null LevelTarget becomes −1 here, which WriteStock sends as 255 and WithStock turns
        // back into null.
        BuildingPlaced(w, e.Id, e.Player, e.BuildingType, e.Faction, e.Tile, e.Stage, e.Progress, e.Priority, e.Demolishing, e.WaitingForTool, e.Stopped, e.Problem, e.LevelTarget ?? -1, e.RecruitRank, e.Inputs, e.Output, e.Expansions, e.Guards, e.WorkCenter, e.Garrison, e.Boats, e.Turn);
        break;
      case WireEventKind.BuildingStock:
        BuildingStock(w, e.Id, e.Stage, e.Progress, e.Priority, e.Demolishing, e.WaitingForTool, e.Stopped, e.Problem, e.LevelTarget ?? -1, e.RecruitRank, e.Inputs, e.Output, e.Expansions, e.Guards, e.WorkCenter, e.Garrison, e.Boats);
        break;
      case WireEventKind.BuildingSnapshot:
        BuildingSnapshot(w, e.Id, e.Player, e.BuildingType, e.Faction, e.Tile, e.Stage, e.Progress, e.Priority, e.Demolishing, e.WaitingForTool, e.Stopped, e.Problem, e.LevelTarget ?? -1, e.RecruitRank, e.Inputs, e.Output, e.Expansions, e.Guards, e.WorkCenter, e.Garrison, e.Boats, e.Turn);
        break;
      case WireEventKind.SettlerAssigned:
        SettlerAssigned(w, e.Id, e.SettlerKind, e.Home, e.Rank);
        break;
      case WireEventKind.SettlerSpawned:
        SettlerSpawned(w, e.Id, e.Player, e.SettlerKind, e.Home, e.Tile, e.Rank);
        break;
      case WireEventKind.Walk:
        Walk(w, e.Id, e.Task, e.Tile, e.Path, e.Pace);
        break;
      case WireEventKind.Work:
        Work(w, e.Id, e.Task, e.Duration);
        break;
      case WireEventKind.PickUp:
        PickUp(w, e.Id, e.Good);
        break;
      case WireEventKind.Drop:
        Drop(w, e.Id, e.Good);
        break;
      case WireEventKind.TreePlanted:
        TreePlanted(w, e.Tile, e.AtTick);
        break;
      case WireEventKind.TreeRemoved:
        TreeRemoved(w, e.Tile);
        break;
      case WireEventKind.CropPlanted:
        CropPlanted(w, e.Tile, e.AtTick);
        break;
      case WireEventKind.CropRemoved:
        CropRemoved(w, e.Tile);
        break;
      case WireEventKind.Marker:
        Marker(w, e.Tile, e.Deposit, e.Amount);
        break;
      case WireEventKind.WorkshopOrders:
        WorkshopOrders(w, e.Player, e.BuildingType, e.Auto, e.Orders);
        break;
      case WireEventKind.AltitudeChanged:
        AltitudeChanged(w, e.Tile, e.Amount);
        break;
      case WireEventKind.TerrainChanged:
        // Casting through byte keeps only the low eight bits of Amount before the enum conversion.
        TerrainChanged(w, e.Tile, (Terrain)(byte)e.Amount);
        break;
      case WireEventKind.WearChanged:
        WearChanged(w, e.Tile, (Wear)(byte)e.Amount);
        break;
      case WireEventKind.Shot:
        Shot(w, e.Id, e.Tile, e.Amount);
        break;
      case WireEventKind.BoatLoad:
        BoatLoad(w, e.Id, e.Amount, e.Initial);
        break;
      case WireEventKind.SettlerHit:
        SettlerHit(w, e.Id, e.Amount);
        break;
      case WireEventKind.SettlerDied:
        SettlerDied(w, e.Id);
        break;
      case WireEventKind.Strength:
        Strength(w, e.Player, e.Amount);
        break;
      case WireEventKind.ScoutReady:
        ScoutReady(w, e.Player, e.AtTick);
        break;
      case WireEventKind.EnemySighted:
        EnemySighted(w, e.Player, e.Id, e.Tile);
        break;
      case WireEventKind.Agreements:
        Agreements(w, e.Agreements);
        break;
      case WireEventKind.Diplomacy:
        Diplomacy(w, e.Amount, e.Relations, e.Notices, e.Proposals);
        break;
      case WireEventKind.PlayerStatus:
        PlayerStatus(w, e.Player, e.Status, e.Amount);
        break;
      case WireEventKind.Mana:
        Mana(w, e.Player, e.Amount, e.Costs);
        break;
      case WireEventKind.SpellCast:
        SpellCast(w, e.Player, e.Spell, e.Tile, e.Duration);
        break;
      case WireEventKind.BuildingCaptured:
        BuildingCaptured(w, e.Id, e.Player);
        break;
      case WireEventKind.RockChanged:
        RockChanged(w, e.Tile, e.Amount, e.Rock, e.Initial);
        break;
      case WireEventKind.SectorTerritory:
        // Owners travel offset by one so −1 (the void) fits.
        var owners = new short[e.Owners.Length];
        // A new array is filled, so the event's own Owners keep their unshifted values.
        for (var i = 0; i < owners.Length; i++) owners[i] = (short)(e.Owners[i] + 1);
        SectorTerritory(w, e.SectorX, e.SectorY, owners);
        break;
      case WireEventKind.SettlerSnapshot:
        // The snapshot's hit points come from Amount, and the reader returns them there.
        SettlerSnapshot(w, e.Id, e.Player, e.SettlerKind, e.Home, e.Tile, e.State, e.Task, e.Carrying, e.AtTick, e.Path, e.StepCosts, e.Rank, e.Amount, e.Pace);
        break;
      case WireEventKind.ForgetSettler:
        ForgetSettler(w, e.Id);
        break;
      case WireEventKind.ForgetBuilding:
        ForgetBuilding(w, e.Id);
        break;
      case WireEventKind.SectorShown:
        SectorShown(w, e.SectorX, e.SectorY);
        break;
      case WireEventKind.SectorHidden:
        SectorHidden(w, e.SectorX, e.SectorY);
        break;
      default:
        throw new ArgumentException($"Can't write event kind {e.Kind}.", nameof(e));
    }
  }

  /// <summary>Read one event whose kind byte <see cref="Write" /> wrote, the mirror of its writer.</summary>
  public static WireEvent Read(ref ProtocolReader r, WireEventKind kind)
  {
    // Each case reads through initializers, tuples or argument lists, whose expressions run in
    // source order; that order is what keeps every case aligned with its writer's byte order.
    switch (kind)
    {
      case WireEventKind.BuildingPlaced:
      case WireEventKind.BuildingSnapshot:
      {
        // Turn is read as a raw byte, ahead of the tile, matching WriteBuilding.
        var (id, player, type, faction, turn, tile) = (r.ReadNonNegative(), r.ReadNonNegative(), r.ReadEnum<BuildingType>(), r.ReadEnum<Faction>(), (int)r.ReadByte(), r.ReadTile());
        return WithStock(new WireEvent { Kind = kind, Id = id, Player = player, BuildingType = type, Faction = faction, Turn = turn, Tile = tile }, ref r);
      }
      case WireEventKind.BuildingStock:
        return WithStock(new WireEvent { Kind = kind, Id = r.ReadNonNegative() }, ref r);
      case WireEventKind.SettlerAssigned:
        // Initializer assignments run top to bottom, so ReadHome runs before ReadRank just as the
        // writer put home before rank.
        return new WireEvent { Kind = kind, Id = r.ReadNonNegative(), SettlerKind = r.ReadEnum<SettlerKind>(), Home = ReadHome(ref r), Rank = ReadRank(ref r) };
      case WireEventKind.SettlerSpawned:
        return new WireEvent { Kind = kind, Id = r.ReadNonNegative(), Player = r.ReadNonNegative(), SettlerKind = r.ReadEnum<SettlerKind>(), Home = ReadHome(ref r), Tile = r.ReadTile(), Rank = ReadRank(ref r) };
      case WireEventKind.Walk:
      {
        var id = r.ReadNonNegative();
        var (task, pace) = ReadTask(ref r);
        // Task and pace come from one byte through ReadTask, read into locals before the tile and
        // path.
        return new WireEvent { Kind = kind, Id = id, Task = task, Pace = pace, Tile = r.ReadTile(), Path = r.ReadPath() };
      }
      case WireEventKind.Work:
        // Work's task byte carries no pace bits, so it is checked as a whole enum value.
        return new WireEvent { Kind = kind, Id = r.ReadNonNegative(), Task = r.ReadEnum<SettlerTask>(), Duration = r.ReadNonNegative() };
      case WireEventKind.PickUp:
      case WireEventKind.Drop:
        return new WireEvent { Kind = kind, Id = r.ReadNonNegative(), Good = r.ReadEnum<Good>() };
      case WireEventKind.TreePlanted:
      case WireEventKind.CropPlanted:
        return new WireEvent { Kind = kind, Tile = r.ReadTile(), AtTick = r.ReadNonNegative() };
      case WireEventKind.TreeRemoved:
      case WireEventKind.CropRemoved:
        return new WireEvent { Kind = kind, Tile = r.ReadTile() };
      case WireEventKind.Marker:
        return new WireEvent { Kind = kind, Tile = r.ReadTile(), Deposit = r.ReadEnum<Resource>(), Amount = r.ReadNonNegative() };
      case WireEventKind.WorkshopOrders:
      {
        var e = new WireEvent { Kind = kind, Player = r.ReadNonNegative(), BuildingType = r.ReadEnum<BuildingType>(), Auto = r.ReadByte() != 0 };
        // The count is capped through ReadCount at the bytes remaining, as each order needs one
        // byte.
        var orders = new Good[r.ReadCount(r.Remaining)];
        for (var i = 0; i < orders.Length; i++) orders[i] = r.ReadEnum<Good>();
        return e with { Orders = orders };
      }
      case WireEventKind.AltitudeChanged:
        // Altitude comes back as the raw byte, 0 to 255.
        return new WireEvent { Kind = kind, Tile = r.ReadTile(), Amount = r.ReadByte() };
      case WireEventKind.TerrainChanged:
        return new WireEvent { Kind = kind, Tile = r.ReadTile(), Amount = (int)r.ReadEnum<Terrain>() };
      case WireEventKind.WearChanged:
        return new WireEvent { Kind = kind, Tile = r.ReadTile(), Amount = (int)r.ReadEnum<Wear>() };
      case WireEventKind.Shot:
        return new WireEvent { Kind = kind, Id = r.ReadNonNegative(), Tile = r.ReadTile(), Amount = r.ReadByte() };
      case WireEventKind.BoatLoad:
        return new WireEvent { Kind = kind, Id = r.ReadNonNegative(), Amount = r.ReadByte(), Initial = r.ReadByte() };
      case WireEventKind.SettlerHit:
        return new WireEvent { Kind = kind, Id = r.ReadNonNegative(), Amount = r.ReadNonNegative() };
      case WireEventKind.SettlerDied:
      case WireEventKind.ForgetSettler:
      case WireEventKind.ForgetBuilding:
        return new WireEvent { Kind = kind, Id = r.ReadNonNegative() };
      case WireEventKind.Strength:
        return new WireEvent { Kind = kind, Player = r.ReadNonNegative(), Amount = r.ReadNonNegative() };
      case WireEventKind.ScoutReady:
        return new WireEvent { Kind = kind, Player = r.ReadNonNegative(), AtTick = r.ReadNonNegative() };
      case WireEventKind.EnemySighted:
        return new WireEvent { Kind = kind, Player = r.ReadNonNegative(), Id = r.ReadNonNegative(), Tile = r.ReadTile() };
      case WireEventKind.PlayerStatus:
        return new WireEvent { Kind = kind, Player = r.ReadNonNegative(), Status = r.ReadEnum<PlayerStatus>(), Amount = r.ReadNonNegative() };
      case WireEventKind.Mana:
      {
        var e = new WireEvent { Kind = kind, Player = r.ReadNonNegative(), Amount = r.ReadNonNegative() };
        // Seven prices, one per spell, with no count on the wire.
        var costs = new int[SpellRules.Count];
        for (var i = 0; i < costs.Length; i++) costs[i] = r.ReadNonNegative();
        return e with { Costs = costs };
      }
      case WireEventKind.SpellCast:
        return new WireEvent { Kind = kind, Player = r.ReadNonNegative(), Spell = r.ReadEnum<Spell>(), Tile = r.ReadTile(), Duration = r.ReadNonNegative() };
      case WireEventKind.BuildingCaptured:
        return new WireEvent { Kind = kind, Id = r.ReadNonNegative(), Player = r.ReadNonNegative() };
      case WireEventKind.Diplomacy:
      {
        // The player count is bounded by ProtocolLimits.MaxPlayers before the grid of players ×
        // players is allocated.
        var players = r.ReadCount(ProtocolLimits.MaxPlayers);
        // Only pairs with a < b travel; each fills both halves of the n×n grid, and everyone is
        // allied with themself.
        var relations = new Relation[players * players];
        for (var a = 0; a < players; a++)
        {
          relations[a * players + a] = Relation.Alliance;
          for (var b = a + 1; b < players; b++) relations[a * players + b] = relations[b * players + a] = r.ReadEnum<Relation>();
        }
        var notices = new DiplomacyNotice[r.ReadCount(r.Remaining)];
        // Arguments run left to right, so the reads follow the writer's A, B, To, Tick. ReadParty
        // throws when there are no players, so a zero-player packet can only carry empty notice
        // and proposal lists.
        for (var i = 0; i < notices.Length; i++) notices[i] = new DiplomacyNotice(ReadParty(ref r, players), ReadParty(ref r, players), r.ReadEnum<Relation>(), r.ReadNonNegative());
        var proposals = new DiplomacyProposal[r.ReadCount(r.Remaining)];
        for (var i = 0; i < proposals.Length; i++) proposals[i] = new DiplomacyProposal(ReadParty(ref r, players), ReadParty(ref r, players), r.ReadEnum<Relation>());
        // Amount carries the player count, as on the writing side.
        return new WireEvent { Kind = kind, Amount = players, Relations = relations, Notices = notices, Proposals = proposals };
      }
      case WireEventKind.Agreements:
      {
        // The agreement count is capped at the bytes remaining before the array is allocated.
        var agreements = new TradeAgreement[r.ReadCount(r.Remaining)];
        for (var i = 0; i < agreements.Length; i++)
        {
          var (id, giver, receiver) = (r.ReadNonNegative(), r.ReadNonNegative(), r.ReadNonNegative());
          // Receiver 0 stands for 255 (an open post); the others come shifted up by one.
          agreements[i] = new TradeAgreement(id, giver, receiver == 0 ? TradeRules.AnyPlayer : receiver - 1, r.ReadEnum<Good>(), r.ReadNonNegative(), r.ReadNonNegative(), r.ReadNonNegative(),
            r.ReadNonNegative(), r.ReadNonNegative(), r.ReadNonNegative(), r.ReadEnum<Good>(), r.ReadNonNegative(), r.ReadByte() != 0, r.ReadNonNegative());
        }
        return new WireEvent { Kind = kind, Agreements = agreements };
      }
      case WireEventKind.RockChanged:
      {
        // For an exhausted rock, Rock and Initial keep their default values.
        var e = new WireEvent { Kind = kind, Tile = r.ReadTile(), Amount = r.ReadNonNegative() };
        // An exhausted rock ends after its amount.
        return e.Amount == 0 ? e : e with { Rock = r.ReadEnum<RockSize>(), Initial = r.ReadNonNegative() };
      }
      case WireEventKind.SectorTerritory:
        return ReadSectorTerritory(ref r);
      case WireEventKind.SettlerSnapshot:
        return ReadSettlerSnapshot(ref r);
      case WireEventKind.SectorShown:
      case WireEventKind.SectorHidden:
        // Sector coordinates are bounded through ReadCount(4096), as in ReadSectorTerritory.
        return new WireEvent { Kind = kind, SectorX = r.ReadCount(4096), SectorY = r.ReadCount(4096) };
      default:
        // Unknown kinds, EndOfFrame included, throw ProtocolException.
        throw new ProtocolException($"Unknown event kind {(byte)kind}.");
    }
  }

  /// <summary>
  /// Decodes the stock block and copies it onto an event that already holds the identity fields;
  /// those have to be read first because the stock follows them on the wire.
  /// </summary>
  private static WireEvent WithStock(WireEvent e, ref ProtocolReader r)
  {
    var (stage, progress, priority, demolishing, waitingForTool, stopped, problem, levelTarget, recruitRank, inputs, output, expansions, guards, workCenter, garrison, boats) = ReadStock(ref r);
    // 255 on the wire (−1 from ReadStock) is no target.
    return e with { Stage = stage, Progress = progress, Priority = priority, Demolishing = demolishing, WaitingForTool = waitingForTool, Stopped = stopped, Problem = problem, LevelTarget = levelTarget < 0 ? null : levelTarget, RecruitRank = recruitRank, Inputs = inputs, Output = output, Expansions = expansions, Guards = guards, WorkCenter = workCenter, Garrison = garrison, Boats = boats };
  }

  /// <summary>A player index; there must be at least one player.</summary>
  private static int ReadParty(ref ProtocolReader r, int players)
  {
    // With no players, players − 1 would be −1, so this case is rejected before ReadCount is asked
    // for a bound.
    if (players == 0) throw new ProtocolException("A party with no players.");
    return r.ReadCount(players - 1);
  }

  private static WireEvent ReadSectorTerritory(ref ProtocolReader r)
  {
    // Coordinates first, then the run count, capped at the 256 tiles a sector holds here.
    var x = r.ReadCount(4096);
    var y = r.ReadCount(4096);
    const int n = 256;
    var runs = r.ReadCount(n);
    var owners = new List<int>(n);
    for (var i = 0; i < runs; i++)
    {
      // The owner is bounded by MaxPlayers and shifted back down, so wire value 0 becomes −1, the
      // void.
      var owner = r.ReadCount(ProtocolLimits.MaxPlayers) - 1; var length = r.ReadCount(n);
      // A zero-length run, or one that pushes the total past 256, is rejected; a total under 256
      // is accepted. Runs (1, 3) and (3, 2) yield owners 0, 0, 0, 2, 2.
      if (length == 0 || owners.Count + length > n) throw new ProtocolException("Invalid territory run length.");
      for (var k = 0; k < length; k++) owners.Add(owner);
    }
    return new WireEvent { Kind = WireEventKind.SectorTerritory, SectorX = x, SectorY = y, Owners = owners.ToArray() };
  }

  private static WireEvent ReadSettlerSnapshot(ref ProtocolReader r)
  {
    var id = r.ReadNonNegative();
    var player = r.ReadNonNegative();
    var kind = r.ReadEnum<SettlerKind>();
    var home = ReadHome(ref r);
    var tile = r.ReadTile();
    var state = r.ReadEnum<SettlerState>();
    var (task, pace) = ReadTask(ref r);
    // A carried byte of 0 leaves carrying null; any other value is shifted down by one and checked
    // against the Good enum.
    var carried = r.ReadByte();
    Good? carrying = null;
    if (carried != 0)
    {
      var good = (Good)(carried - 1);
      if (!Enum.IsDefined(good)) throw new ProtocolException($"Unknown carried good {carried}.");
      carrying = good;
    }
    var rank = ReadRank(ref r);
    // Hit points are bounded by ProtocolLimits.MaxHitPoints and read only under the writer's
    // condition; otherwise they stay 0.
    var hp = rank > 0 || MilitaryRules.CanBeHurt(kind) ? r.ReadCount(ProtocolLimits.MaxHitPoints) : 0;
    var atTick = 0;
    HexDirection[]? path = null;
    byte[]? costs = null;
    if (state == SettlerState.Walking)
    {
      atTick = r.ReadNonNegative();
      path = r.ReadPath();
      // The cost array is sized from the path, since no count precedes the costs.
      costs = new byte[path.Length];
      for (var i = 0; i < costs.Length; i++)
        if ((costs[i] = r.ReadByte()) == 0) throw new ProtocolException("A step takes no time.");
    }
    else if (state == SettlerState.Working)
    {
      atTick = r.ReadNonNegative();
    }
    // Hit points go into Amount; Path and StepCosts stay null unless the settler is walking.
    return new WireEvent { Kind = WireEventKind.SettlerSnapshot, Id = id, Player = player, SettlerKind = kind, Home = home, Tile = tile, State = state, Task = task, Carrying = carrying, AtTick = atTick, Path = path, StepCosts = costs, Rank = rank, Amount = hp, Pace = pace };
  }

  private static int ReadRank(ref ProtocolReader r)
  {
    var rank = r.ReadByte();
    // Accepted ranks are 0 to 7 except 4, and MilitaryRules.Level of the rank must not exceed
    // MilitaryRules.MaxRank.
    if (MilitaryRules.Level(rank) > MilitaryRules.MaxRank || rank > 7 || rank == 4) throw new ProtocolException($"Invalid rank {rank}.");
    return rank;
  }

  /// <summary>Home is a building id, or −1 for a pre-placed settler with none.</summary>
  private static int ReadHome(ref ProtocolReader r)
  {
    // Signed varint, with anything below −1 rejected, so −1 is the only negative home that gets
    // through.
    var home = r.ReadVarInt();
    if (home < -1) throw new ProtocolException($"Invalid home building {home}.");
    return home;
  }

  private static void WriteStock(ProtocolWriter w, BuildingStage stage, int progress, bool priority, bool demolishing, bool waitingForTool, bool stopped, WorkProblem problem, int levelTarget, int recruitRank, ReadOnlySpan<int> inputs, int output, PostExpansions expansions = PostExpansions.None, int guards = 0, HexCoord? workCenter = null, int garrison = 0, int boats = 0)
  {
    w.WriteByte((byte)stage);
    w.WriteVarUInt(progress);
    // Bits 0 to 3 hold priority, demolishing, waitingForTool and stopped; bits 4 and 5 hold
    // expansions and bits 6 and 7 guards. Priority, stopped, expansions 1 and guards 2 give 1 | 8
    // | 16 | 128 = 153. The reader takes two bits each for expansions and guards, so larger values
    // don't come back.
    w.WriteByte((byte)((priority ? 1 : 0) | (demolishing ? 2 : 0) | (waitingForTool ? 4 : 0) | (stopped ? 8 : 0) | ((int)expansions << 4) | guards << 6));
    w.WriteByte((byte)problem);
    // A negative target goes out as 255; the reader accepts 255 or a value up to
    // HexMap.MaxAltitude.
    w.WriteByte(levelTarget < 0 ? (byte)255 : (byte)levelTarget);
    w.WriteByte((byte)recruitRank);
    // Output comes before the inputs, which carry their own count prefix.
    w.WriteVarUInt(output);
    w.WriteVarUInt(inputs.Length);
    foreach (var held in inputs) w.WriteVarUInt(held);
    // A presence byte, 0 or 1, precedes the optional work-area tile; the reader rejects any other
    // value.
    w.WriteByte(workCenter is null ? (byte)0 : (byte)1);
    if (workCenter is { } where) w.WriteTile(where);
    // Garrison is one byte, and the reader checks its high and low four bits separately against
    // MilitaryRules.MaxGarrison.
    w.WriteByte((byte)garrison);
    // Boat orders are checked with DockRules.IsValid on reading.
    w.WriteVarUInt(boats);
  }

  /// <summary>Read everything <see cref="WriteStock" /> wrote.</summary>
  private static (BuildingStage, int, bool, bool, bool, bool, WorkProblem, int levelTarget, int recruitRank, int[] inputs, int output, PostExpansions expansions, int guards, HexCoord? workCenter, int garrison, int boats) ReadStock(ref ProtocolReader r)
  {
    // Reads follow WriteStock's order field by field.
    var stage = r.ReadEnum<BuildingStage>();
    var progress = r.ReadNonNegative();
    var flags = r.ReadByte();
    if (flags >> 6 > 3) throw new ProtocolException($"Unknown building flags {flags}.");
    var problem = r.ReadEnum<WorkProblem>();
    var levelByte = r.ReadByte();
    if (levelByte is not 255 and > HexMap.MaxAltitude) throw new ProtocolException($"Invalid level target {levelByte}.");
    var levelTarget = levelByte == 255 ? -1 : levelByte;
    var recruitRank = r.ReadByte();
    if (recruitRank > MilitaryRules.MaxRank) throw new ProtocolException($"Invalid recruit rank {recruitRank}.");
    var output = r.ReadNonNegative();
    // The input count is bounded by ProtocolLimits.MaxGoods.
    var inputCount = r.ReadCount(ProtocolLimits.MaxGoods);
    var inputs = new int[inputCount];
    for (var i = 0; i < inputCount; i++) inputs[i] = r.ReadNonNegative();
    // Only 0 (no work area) and 1 (a tile follows) are accepted.
    HexCoord? workCenter = r.ReadByte() switch
    {
      0 => null,
      1 => r.ReadTile(),
      var flag => throw new ProtocolException($"Invalid work area flag {flag}."),
    };
    var targets = r.ReadByte();
    if (targets >> 4 > MilitaryRules.MaxGarrison || (targets & 0xF) > MilitaryRules.MaxGarrison) throw new ProtocolException($"Invalid garrison target {targets}.");
    var boats = r.ReadNonNegative();
    if (!DockRules.IsValid(boats)) throw new ProtocolException($"Invalid boat orders {boats}.");
    // Bits 0 to 3 become the four booleans, (flags >> 4) & 3 the expansions and flags >> 6 the
    // guards; the garrison byte is returned whole, both halves included.
    return (stage, progress, (flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, (flags & 8) != 0, problem, levelTarget, recruitRank, inputs, output, (PostExpansions)(byte)((flags >> 4) & 3), flags >> 6,
      workCenter, targets, boats);
  }

  /// <summary>
  /// Layout shared by PickUp and Drop: kind, settler id, good byte.
  /// </summary>
  private static void WriteSettlerGood(ProtocolWriter w, WireEventKind kind, int id, Good good)
  {
    w.WriteByte((byte)kind);
    w.WriteVarUInt(id);
    w.WriteByte((byte)good);
  }

  /// <summary>
  /// Layout shared by SettlerDied, ForgetSettler and ForgetBuilding: kind and id only.
  /// </summary>
  private static void WriteId(ProtocolWriter w, WireEventKind kind, int id)
  {
    w.WriteByte((byte)kind);
    w.WriteVarUInt(id);
  }

  /// <summary>
  /// Layout shared by SectorShown and SectorHidden: kind and the two sector coordinates.
  /// </summary>
  private static void WriteSector(ProtocolWriter w, WireEventKind kind, int sectorX, int sectorY)
  {
    w.WriteByte((byte)kind);
    w.WriteVarUInt(sectorX);
    w.WriteVarUInt(sectorY);
  }
}
