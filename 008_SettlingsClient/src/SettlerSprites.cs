/*
 * Paints every colonist, deer and boat frame into one strip of mask pixels, and supplies the
 * shader and the per-instance vector that pick and recolour a frame when drawing. CreateAtlas
 * steps through the frame indices, and DrawFrame sends each index by range to the settler, deer or
 * boat painting. Every painting draws with Fill and FillEllipse, which both go through Set's
 * clipping, and ends with Outline. At draw time the vertex shader reads the frame number from
 * Custom's x to find the cell, so FrameCount, the ranges in DrawFrame and the material's frames
 * uniform must change together.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Settlings.Client;

/// <summary>
/// The colonist atlas draws itself once into a mask image. The shader tints the red
/// channel with the player's colour and keeps the skin colour where red is absent;
/// green sets the brightness.
/// </summary>
public static class SettlerSprites
{
    /// <summary>
    /// Settler frames: 0 stands, 1 to 4 walk and 5 to 6 swing a tool. DrawFrame treats every index
    /// below DeerIdle as a settler.
    /// </summary>
    public const int Idle = 0;
    public const int WalkFirst = 1;
    public const int WalkFrames = 4;
    public const int WorkFirst = 5;
    public const int WorkFrames = 2;
    /// <summary>
    /// A deer standing, a deer walking from frame <see cref="DeerWalkFirst"/> and a deer
    /// grazing from frame <see cref="DeerGrazeFirst"/>; after them a ferry, a cargo boat
    /// and a warship, two bobbing frames each.
    /// </summary>
    public const int DeerIdle = 7;
    public const int DeerWalkFirst = 8;
    public const int DeerGrazeFirst = 12;
    public const int FerryFirst = 14;
    public const int CargoBoatFirst = 16;
    public const int WarshipFirst = 18;

    /// <summary>
    /// One past the last warship frame. It sets the atlas width, and CreateMaterial passes it to
    /// the shader to split UV into cells.
    /// </summary>
    public const int FrameCount = 20;
    private const int FrameWidth = 24;
    private const int FrameHeight = 32;
    private const int Padding = 4;
    /// <summary>
    /// A cell is 32 pixels: 24 drawn columns with 4 empty columns on each side, so the atlas is 20
    /// × 32 = 640 pixels wide.
    /// </summary>
    private const int CellWidth = FrameWidth + 2 * Padding;

    /// <summary>
    /// The vertex stage mirrors u inside the cell when custom y is above 0.5, then adds the frame
    /// number and divides by frames. For frame 3, u 0.5 lands at 3.5 / 20 = 0.175 across the atlas.
    /// Each quad therefore shows a whole cell, padding included.
    /// </summary>
    private const string ShaderCode = """
        shader_type canvas_item;

        uniform float frames;
        uniform vec3 skin = vec3(0.93, 0.78, 0.62);

        varying vec4 tint;

        void vertex() {
            tint = COLOR;
            float u = INSTANCE_CUSTOM.y > 0.5 ? 1.0 - UV.x : UV.x;
            UV = vec2((u + INSTANCE_CUSTOM.x) / frames, UV.y);
        }

        void fragment() {
            vec4 mask = texture(TEXTURE, UV);
            vec3 colour = mix(skin, tint.rgb, mask.r) * mask.g;
            COLOR = vec4(colour, mask.a * tint.a);
        }
        """;

    public static Godot.Texture2D CreateAtlas()
    {
        var image = Godot.Image.CreateEmpty(FrameCount * CellWidth, FrameHeight, false, Godot.Image.Format.Rgba8);
        // Frame n starts at column n × 32 + 4, so the padding columns of each cell stay
        // transparent.
        for (int frame = 0; frame < FrameCount; frame++)
            DrawFrame(image, frame * CellWidth + Padding, frame);
        // This runs after every frame and its outline are painted, so the mipmaps are built from
        // the finished mask.
        image.GenerateMipmaps();
        return Godot.ImageTexture.CreateFromImage(image);
    }

    public static ShaderMaterial CreateMaterial()
    {
        var material = new ShaderMaterial { Shader = new Shader { Code = ShaderCode } };
        // The vertex shader divides by this value, so it has to match the number of cells
        // CreateAtlas lays out.
        material.SetShaderParameter("frames", (float)FrameCount);
        return material;
    }

    public static readonly Vector2 Size = new Vector2(12f, 12f);

    /// <summary>
    /// x is the frame index and y is 1 to mirror the sprite. The shader does not read z or w.
    /// </summary>
    public static Vector4 Custom(int frame, bool faceLeft) => new Vector4(frame, faceLeft ? 1 : 0, 0, 0);

    private static void DrawFrame(Godot.Image image, int left, int frame)
    {
        // Indices are tested from the top down. 14 and up are boats: 16 to 17 are cargo, 18 to 19
        // the warship, and (frame − 14) % 2 shifts the picture 0 or 1 pixel down. Frames 7 to 13
        // are deer.
        if (frame >= FerryFirst)
            DrawBoat(image, left, frame >= CargoBoatFirst && frame < WarshipFirst, (frame - FerryFirst) % 2, frame >= WarshipFirst);
        else if (frame >= DeerIdle) DrawDeer(image, left, frame);
        else
        {
            // Red 1 takes the player colour, red 0 keeps skin, and green scales the brightness.
            // Yellow is therefore full tint, orange tint at 55 %, green full skin and dark green
            // shaded skin.
            var yellow = new Godot.Color(1, 1, 0);
            var orange = new Godot.Color(1, 0.55f, 0);
            var green = new Godot.Color(0, 1, 0);
            var darkGreen = new Godot.Color(0, 0.35f, 0);

            // A walking figure swings its legs and bobs on every other frame.
            float pace = frame is >= WalkFirst and < 5
                ? MathF.Sin((frame - WalkFirst) * MathF.PI / 2) * 3.5f
                : 0;
            // On frames 1 to 4, pace runs 0, 3.5, about 0 and −3.5. Frames 2 and 4 raise the body
            // by one pixel.
            float lift = frame is 2 or 4 ? -1 : 0;
            // The leg grows by as much as its top rises, so its bottom stays at 31 and the foot
            // stays on the ground. With lift −1 the leg spans rows 20 to 30.
            Fill(image, left, Rect(10 + pace, 21 + lift, 3, 10 - lift), orange);
            // The second leg is placed with −pace, so it moves opposite to the first.
            Fill(image, left, Rect(12 - pace, 21 + lift, 3, 10 - lift), orange.Darkened(0.2f));
            FillEllipse(image, left, 12, 16.5f + lift, 5, 6, yellow);
            FillEllipse(image, left, 12, 7.5f + lift, 4.2f, 4.2f, green);
            Fill(image, left, Rect(8, 3 + lift, 8, 2.5f), new Godot.Color(1, 0.4f, 0));
            Fill(image, left, Rect(15, 4 + lift, 3, 1.5f), new Godot.Color(1, 0.4f, 0));

            if (frame is >= WorkFirst and < WorkFirst + WorkFrames)
            {
                // Frame 5 holds the tool up overhead, and frame 6 holds it out low.
                bool raised = (frame - WorkFirst) % 2 == 0;
                Fill(image, left, raised ? Rect(15, 9, 2.5f, 6) : Rect(15, 15, 5, 2.5f), green);
                Fill(image, left, raised ? Rect(16, 1, 2, 9) : Rect(19, 12, 2, 10), darkGreen);
            }
            else
            {
                // The free arm swings against the first leg, at 80 % of its stride.
                Fill(image, left, Rect(11 - pace * 0.8f, 13 + lift, 2.5f, 7), green);
            }
            // The outline comes last so it rims every shape drawn above.
            Outline(image, left);
        }
    }

    /// <summary>
    /// Deer walk on the settler's timing with a shorter stride. On frames 8 to 11, pace is 0, 2,
    /// about 0 and −2, and frames 9 and 11 rise half a pixel.
    /// </summary>
    private static void DrawDeer(Godot.Image image, int left, int frame)
    {
        var body = new Godot.Color(1, 1, 0);
        var skin = new Godot.Color(1, 0.75f, 0);
        var fur = new Godot.Color(0.15f, 1, 0);
        var hide = new Godot.Color(1, 0.55f, 0);
        bool walking = frame is >= DeerWalkFirst and < DeerGrazeFirst;
        bool grazing = frame >= DeerGrazeFirst;
        float pace = walking ? MathF.Sin((frame - DeerWalkFirst) * MathF.PI / 2) * 2 : 0;
        float lift = walking && (frame - DeerWalkFirst) % 2 == 1 ? -0.5f : 0;
        // Four legs under the body, the two on each side striding in turn while it walks.
        Fill(image, left, Rect(6 - pace, 21 + lift, 1.6f, 9 - lift), hide.Darkened(0.25f));
        Fill(image, left, Rect(15 + pace, 21 + lift, 1.6f, 9 - lift), hide.Darkened(0.25f));
        Fill(image, left, Rect(7.5f + pace, 21 + lift, 1.6f, 9 - lift), hide);
        Fill(image, left, Rect(16.5f - pace, 21 + lift, 1.6f, 9 - lift), hide);
        // A full-tint body with a skin-coloured belly band under it, followed by the tail.
        FillEllipse(image, left, 11.5f, 18.5f + lift, 7.5f, 3.8f, body);
        FillEllipse(image, left, 11.5f, 20.5f + lift, 5.5f, 1.4f, fur);
        Fill(image, left, Rect(3, 15.5f + lift, 2, 2.5f), fur);
        if (grazing)
        {
            // Head lowers to the grass.
            float nod = frame == DeerGrazeFirst ? 0 : 1;
            // lift is only set while walking, so the grazing frames never bob. Frame 13 drops the
            // neck and head one pixel lower than frame 12.
            Fill(image, left, Rect(16.5f, 17 + lift, 2.5f, 6 + nod), skin);
            FillEllipse(image, left, 19.5f, 24 + nod, 2.6f, 1.8f, body);
            Fill(image, left, Rect(17, 21 + nod, 1.5f, 2), skin);
        }
        else
        {
            Fill(image, left, Rect(16, 10.5f + lift, 2.6f, 8), skin);
            FillEllipse(image, left, 19, 10.5f + lift, 3, 2, body);
            Fill(image, left, Rect(15.5f, 7 + lift, 1.5f, 2.5f), skin);
            // A near-black skin pixel with no tint marks the eye.
            Fill(image, left, Rect(21.5f, 10.5f + lift, 1, 1), new Godot.Color(0, 0.15f, 0));
        }
        Outline(image, left);
    }

    private static void DrawBoat(Godot.Image image, int left, bool cargo, int bob, bool warship = false)
    {
        if (warship)
        {
            var deck = new Godot.Color(0, 0.42f, 0);
            var deckEdge = new Godot.Color(0, 0.26f, 0);
            // Each row moves in 1.1 pixels per side, tapering the hull from 23 pixels wide at the
            // top to 7.6 at row 7. Row 0 takes the darker edge colour.
            for (int row = 0; row < 8; row++)
            {
                float inset = row * 1.1f;
                Fill(image, left, Rect(0.5f + inset, 20 + row + bob, 23 - inset * 2, 1),
                    row == 0 ? deckEdge : deck);
            }
            Fill(image, left, Rect(0, 17 + bob, 3, 3), deck);
            Fill(image, left, Rect(21, 16 + bob, 3, 4), deck);
            // Four tinted squares sit along the deck at x 4, 8, 12 and 16.
            for (int step = 4; step < 20; step += 4)
            {
                Fill(image, left, Rect(step, 19 + bob, 2.5f, 2), new Godot.Color(1, 1, 0));
            }
            Fill(image, left, Rect(8.5f, 2 + bob, 1.5f, 18), deckEdge);
            Fill(image, left, Rect(3, 4 + bob, 12, 9), new Godot.Color(1, 1, 0));
            Fill(image, left, Rect(3, 8 + bob, 12, 1), new Godot.Color(1, 0.55f, 0));
            // Six squares step up and right from (15, 17) to (20, 12), making a slanted line that
            // meets the block drawn at (20, 10).
            for (int leg = 0; leg < 6; leg++)
            {
                Fill(image, left, Rect(15 + leg, 17 - leg + bob, 1.5f, 1.5f), deckEdge);
            }
            Fill(image, left, Rect(20, 10 + bob, 3, 3), new Godot.Color(0, 0.75f, 0));
            Outline(image, left);
            // Returning here keeps the ferry and cargo hull from being drawn over the warship.
            return;
        }
        var green = new Godot.Color(0, 0.5f, 0);
        var darkGreen = new Godot.Color(0, 0.32f, 0);
        // The sail takes the player colour on the ferry and stays skin-coloured on the cargo boat.
        var hull = cargo ? new Godot.Color(0, 1, 0) : new Godot.Color(1, 1, 0);
        // Each row's left edge moves in 1.2 while the width shrinks 2.2, so the right edge moves
        // in only 1.0. The hull tapers more on the left.
        for (int row = 0; row < 6; row++)
        {
            float inset = row * 1.2f;
            Fill(image, left, Rect(1 + inset, 22 + row + bob, 22 - row * 2.2f, 1),
                row == 0 ? darkGreen : green);
        }
        Fill(image, left, Rect(20, 20 + bob, 3, 2), green);
        Fill(image, left, Rect(11, 3 + bob, 1.5f, 19), darkGreen);
        // The sail starts right of the mast and widens 0.55 pixels per row, from 1 to 8.7 pixels
        // across 15 rows.
        for (int tier = 0; tier < 15; tier++)
        {
            Fill(image, left, Rect(12.5f, 4 + tier + bob, 1 + tier * 0.55f, 1), hull);
        }
        if (cargo)
        {
            Fill(image, left, Rect(3, 18 + bob, 4, 4), new Godot.Color(0, 0.7f, 0));
            Fill(image, left, Rect(15, 19 + bob, 4, 3), new Godot.Color(0, 0.62f, 0));
        }
        Outline(image, left);
    }

    private static Godot.Rect2 Rect(float x, float y, float width, float height)
        => new Godot.Rect2(x, y, width, height);

    /// <summary>
    /// The start is rounded down and the end up, so every pixel the rectangle touches is filled.
    /// Rect(13.5, 20, 3, 11) covers columns 13 to 16 and rows 20 to 30.
    /// </summary>
    private static void Fill(Godot.Image image, int left, Godot.Rect2 rect, Godot.Color color)
    {
        for (int y = (int)MathF.Floor(rect.Position.Y); y < (int)MathF.Ceiling(rect.End.Y); y++)
            for (int x = (int)MathF.Floor(rect.Position.X); x < (int)MathF.Ceiling(rect.End.X); x++)
                Set(image, left, x, y, color);
    }

    /// <summary>
    /// Each pixel's centre is tested against the normalised ellipse. For the settler's head (cx 12,
    /// rx 4.2), columns 7 to 16 are tried, and column 7 fails because its centre is 4.5 away.
    /// </summary>
    private static void FillEllipse(Godot.Image image, int left, float cx, float cy, float rx, float ry, Godot.Color color)
    {
        for (int y = (int)(cy - ry); y <= (int)(cy + ry); y++)
            for (int x = (int)(cx - rx); x <= (int)(cx + rx); x++)
            {
                float dx = (x + 0.5f - cx) / rx;
                float dy = (y + 0.5f - cy) / ry;
                if (dx * dx + dy * dy <= 1) Set(image, left, x, y, color);
            }
    }

    /// <summary>
    /// Clipping to the 24 by 32 drawn area keeps any shape from spilling into the padding or a
    /// neighbouring cell.
    /// </summary>
    private static void Set(Godot.Image image, int left, int x, int y, Godot.Color color)
    {
        if (x < 0 || x >= FrameWidth || y < 0 || y >= FrameHeight) return;
        image.SetPixel(left + x, y, color);
    }

    /// <summary>
    /// Every silhouette gets a dark rim where it meets the transparent ground.
    /// </summary>
    private static void Outline(Godot.Image image, int left)
    {
        // Red 0 and green 0.12 give a near-black skin shade that the player colour never reaches.
        var rim = new Godot.Color(0, 0.12f, 0);
        // Edge pixels are gathered first and painted afterwards. Painting during the scan would
        // make fresh rim pixels count as ink, and the rim would spread across the empty pixels.
        var edge = new List<(int X, int Y)>();
        for (int y = 0; y < FrameHeight; y++)
            for (int x = 0; x < FrameWidth; x++)
            {
                // Only pixels with zero alpha can become rim, so drawn pixels keep their colour.
                if (image.GetPixel(left + x, y).A > 0) continue;
                bool nearInk = false;
                for (int dy = -1; dy <= 1 && !nearInk; dy++)
                    for (int dx = -1; dx <= 1 && !nearInk; dx++)
                    {
                        int nx = x + dx, ny = y + dy;
                        // Neighbours outside the frame's own box count as empty, so the rim never
                        // depends on padding or nearby cells.
                        nearInk = nx >= 0 && nx < FrameWidth && ny >= 0 && ny < FrameHeight
                                  && image.GetPixel(left + nx, ny).A > 0;
                    }
                if (nearInk) edge.Add((x, y));
            }
        foreach (var (x, y) in edge)
            image.SetPixel(left + x, y, rim);
    }
}
