using System;
using System.Collections.Generic;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core;

/// <summary>One settler as the render sees it: his current walk with a task for
/// why, and his current work with a task for why, so a frame can ask where he is
/// at any tick of them.</summary>
public sealed class ClientSettler
{
    // The current walk: where and when it began, and its steps.
    HexCoord _start;
    int _startTick;
    HexDirection[] _path = Array.Empty<HexDirection>();
    /// <summary>
    /// Reset whenever a walk starts or the settler is placed, since a cursor from an older walk
    /// would point into the wrong path.
    /// </summary>
    WalkCursor _cursor; // the last step looked up, since frames ask onwards

    /// <summary>How the current walk is paced.</summary>
    public WalkPace Pace { get; private set; }
    public bool Swift => (Pace & WalkPace.Swift) != 0;
    SettlerTask _walkTask;
    /// <summary>
    /// Sum of the step costs from the start tick; ticks at or past it mean the walk is over.
    /// </summary>
    int _arrivalTick; // the tick the walk ends
    byte[] _costs = Array.Empty<byte>(); // the ticks each step of the walk takes
    HexCoord _end;
    SettlerTask _workTask;
    /// <summary>
    /// -1 means no work, so any tick counts as past the work's end.
    /// </summary>
    int _workEndTick = -1;
    int _workStartTick;

    internal ClientSettler(int id, int player, SettlerKind kind, int home, HexCoord tile)
    {
        Id = id;
        Player = player;
        Kind = kind;
        Home = home;
        _start = tile;
        _end = tile;
        _cursor = WalkCursor.At(tile, 0);
    }

    public int Id { get; }
    public int Player { get; }
    public SettlerKind Kind { get; internal set; }
    public int Home { get; internal set; }
    public int Rank { get; internal set; }
    public int Hp { get; internal set; }
    public int Ammunition { get; internal set; }
    public int Bowmen { get; internal set; }
    public Good? Carrying { get; internal set; }

    /// <summary>The number of steps in the current walk.</summary>
    public int PathLength => _path.Length;

    /// <summary>Where the settler is at <paramref name="tick"/>: between two tiles
    /// while walking, or standing at the end of his walk.</summary>
    public WalkPosition PositionAt(HexMap map, int tick)
    {
        // Past the end the settler stands on the last tile; the cursor is not touched then.
        if (tick >= _arrivalTick)
            return new WalkPosition(_end, _end, _arrivalTick, _arrivalTick);
        return WalkTiming.PositionAt(_start, _startTick, _path, _costs, tick, ref _cursor);
    }

    public HexCoord TileAt(HexMap map, int tick) => PositionAt(map, tick).Tile;

    /// <summary>Every tile the current walk passes, the one it starts from first.</summary>
    public IEnumerable<HexCoord> WalkTiles()
    {
        var tile = _start;
        yield return tile;
        foreach (var direction in _path)
            yield return tile = tile.Neighbor(direction);
    }

    /// <summary>The current work's start and end tick; the end is -1 when there is
    /// no work.</summary>
    public (int Start, int End) WorkTicks => (_workStartTick, _workEndTick);

    public SettlerState StateAt(int tick)
    {
        if (tick < _arrivalTick) return SettlerState.Walking;
        // Walking wins over working: work started during a walk only counts once the walk has
        // ended.
        return tick < _workEndTick ? SettlerState.Working : SettlerState.Idle;
    }

    /// <summary>Why the settler is walking or working at <paramref name="tick"/>;
    /// a standing settler's task follows from his kind and whether he has a home.</summary>
    public SettlerTask TaskAt(int tick)
    {
        switch (StateAt(tick))
        {
            case SettlerState.Working: return _workTask;
            case SettlerState.Walking: return _walkTask;
        }

        // A standing soldier with a home is on duty, and a boat crosser with a home is on a
        // voyage; everyone else without a walk or work is idle.
        if (MilitaryRules.IsSoldier(Kind) && Home >= 0) return SettlerTask.Garrisoned;
        return Boats.Crosses(Kind) && Home >= 0 ? SettlerTask.Sail : SettlerTask.None;
    }

    internal void StartWalk(HexMap map, HexCoord tile, int tick, HexDirection[] path, SettlerTask task, WalkPace pace = default,
        byte[]? costs = null)
    {
        _start = tile;
        _startTick = tick;
        _path = path;
        _cursor = WalkCursor.At(tile, tick);
        _walkTask = task;
        Pace = pace;
        // Costs given by the caller are kept as they are; only when none are given are they worked
        // out from the map, the pace and the settler's way of moving.
        if (costs == null)
        {
            costs = new byte[path.Length];
            WalkTiming.StepCosts(map, tile, path, pace, costs, Boats.MoverOf(Kind));
        }
        _costs = costs;
        _arrivalTick = tick;
        foreach (var cost in costs) _arrivalTick += cost;
        _end = tile;
        // The end tile is found once here, so position queries after arrival need no path walk.
        foreach (var direction in path)
            _end = _end.Neighbor(direction);
        // A new walk ends any work in progress.
        _workEndTick = -1;
    }

    internal void StartWork(HexMap map, int tick, int endTick, SettlerTask task)
    {
        // Work pins the settler where he is at that tick, dropping any walk left; StandAt clears
        // the work end, so the work fields are set after it.
        StandAt(TileAt(map, tick));
        _workTask = task;
        _workStartTick = tick;
        _workEndTick = endTick;
    }

    internal void StandAt(HexCoord tile)
    {
        _start = _end = tile;
        // Start and arrival at 0 mean every tick from 0 on finds him standing.
        _startTick = 0;
        _path = Array.Empty<HexDirection>();
        _costs = Array.Empty<byte>();
        _cursor = WalkCursor.At(tile, 0);
        _arrivalTick = 0;
        _workEndTick = -1;
    }
}
