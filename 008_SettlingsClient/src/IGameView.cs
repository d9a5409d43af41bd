/*
 * Declares the contract for a game view. Callers push hover, placement, highlight, route and
 * selection state in through write-only properties, then ask the view to render a ClientWorld at a
 * fractional render tick. It also converts between screen points and hex tiles or buildings and
 * steers the camera by dragging, moving, turning, zooming and circling. Read-only properties
 * report the zoom, the number of settlers drawn and timings back.
 */
using System;
using System.Collections.Generic;
using Godot;
using Settlings.Client.Core;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client;

public interface IGameView
{
    HexCoord? Hovered { set; }
    IReadOnlyList<HexCoord> HoverFootprint { set; }
    Color HoverColor { set; }
    PlacementMap Placement { set; }
    HexCoord? HoverFront { set; }
    (BuildingType, Faction, int)? HoverBuilding { set; }
    Good? Highlight { set; }
    int RouteOf { set; }
    (HexCoord, int)? WorkArea { get; set; }
    bool ShowFishWaters { set; }
    Rect2? SelectionBox { set; }
    int SettlersDrawn { get; }
    double[] Timings { get; }
    float Zoom { get; }

    void Render(ClientWorld world, float renderTick);
    HexCoord TileAt(ClientWorld world, Vector2 screen);
    ClientBuilding? BuildingAt(ClientWorld world, Vector2 screen);
    Vector2 ScreenOf(ClientWorld world, HexCoord tile);
    /// <summary>
    /// Returns a function the caller applies to each settler; its result is nullable, so a settler
    /// can come back with no position.
    /// </summary>
    Func<ClientSettler, (float, float)?> Placer(ClientWorld world, float renderTick);
    Rect2 GroundInView(ClientWorld world);
    Vector2[] Outline(ClientWorld world);
    void LookAt(ClientWorld world, Vector2 flat);
    void ZoomAt(ClientWorld world, Vector2 screen, float factor);
    void Drag(Vector2 pixels);
    void Move(Vector2 direction, float seconds);
    void Turn(float yaw, float pitch);
    void ResetTurn();
    void Circle(ClientWorld world, HexCoord round, float speed, float seconds);
}
