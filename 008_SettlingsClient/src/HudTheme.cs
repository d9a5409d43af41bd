/*
 * Builds the HUD's single Theme from a four-colour palette and three helpers. Create registers
 * each named style as a type variation of PanelContainer, Button or Label, so a control takes a
 * style by setting its theme type variation to one of the string constants below. Box makes every
 * flat style box with the same 3-pixel corner radius, and ButtonStyle maps the normal and pressed
 * boxes onto all of a button's states. Each call to Create returns a new Theme.
 */
using Godot;

namespace Settlings.Client;

/// <summary>The HUD's one <see cref="Theme"/>: a wood-and-paper look with
/// a warm gilded accent. Each panel is a named type variation:
/// `HudColumn` (the stacked side panels), `HudBar` (top and bottom
/// strips), `MinimapFrame`, `MenuTab` (and its pressed look). Anything
/// not named keeps the default metrics.</summary>
public static class HudTheme
{
    public const float ColumnWidth = 264f;
    public const float BarHeight = 128f;

    /// <summary>
    /// These values are the type variation names that controls must match exactly; note that
    /// Floating's value is "HudPanel", not "Floating".
    /// </summary>
    public const string Column = "HudColumn";
    public const string Bar = "HudBar";
    public const string MinimapFrame = "MinimapFrame";
    public const string MenuTab = "MenuTab";
    public const string BuildButton = "BuildButton";
    public const string BarButton = "BarButton";
    public const string Floating = "HudPanel";

    public const string StockLabel = "StockLabel";
    public const string StandingsLabel = "StandingsLabel";
    public const string MessageLabel = "MessageLabel";
    public const string StatusLabel = "StatusLabel";
    public const string DebugLabel = "DebugLabel";

    /// <summary>Build-menu entry: the building's name.</summary>
    public const string EntryName = "EntryName";
    /// <summary>Build-menu entry: its cost.</summary>
    public const string CostLabel = "CostLabel";

    /// <summary>
    /// Wood's alpha of 0.94 leaves panels slightly see-through. Edge and Gold are opaque.
    /// </summary>
    static readonly Color Wood = new(0.16f, 0.13f, 0.1f, 0.94f);
    static readonly Color WoodLight = new(0.27f, 0.22f, 0.16f, 1f);
    static readonly Color Edge = new(0.55f, 0.45f, 0.3f, 1f);
    static readonly Color Gold = new(0.95f, 0.8f, 0.45f, 1f);

    public static Theme Create()
    {
        Theme theme = new();
        Panel(theme, Column, Box(Wood, Edge, border: 2, margin: 8));
        Panel(theme, Bar, Box(Wood, Edge, border: 2, margin: 6));
        Panel(theme, MinimapFrame, Box(Colors.Black, Edge, border: 2, margin: 3));
        Panel(theme, Floating, Box(Wood, Edge, border: 1, margin: 8));

        ButtonStyle(theme, MenuTab,
            normal: Box(WoodLight, Edge, border: 1, margin: 4),
            pressed: Box(new Color(0.4f, 0.32f, 0.2f, 1f), Gold, border: 2, margin: 4));
        ButtonStyle(theme, BuildButton,
            normal: Box(WoodLight, Edge, border: 1, margin: 5),
            pressed: Box(new Color(0.2f, 0.15f, 0.09f, 1f), Gold, border: 2, margin: 5));
        ButtonStyle(theme, BarButton,
            normal: Box(WoodLight, Edge, border: 1, margin: 4),
            pressed: Box(new Color(0.4f, 0.32f, 0.2f, 1f), Gold, border: 2, margin: 4));
        // Godot's Button constant icon_max_width caps build-button icons at 28 pixels wide,
        // whatever the texture's size.
        theme.SetConstant("icon_max_width", BuildButton, 28);

        LabelStyle(theme, StockLabel, new Color(0.80f, 0.95f, 1f));
        theme.SetFontSize("font_size", StockLabel, 13);
        LabelStyle(theme, StandingsLabel, new Color(1f, 0.85f, 0.95f));
        LabelStyle(theme, MessageLabel, new Color(1f, 0.9f, 0.6f));
        LabelStyle(theme, StatusLabel, new Color(0.8f, 0.8f, 0.8f));
        theme.SetFontSize("font_size", StatusLabel, 14);
        LabelStyle(theme, DebugLabel, new Color(0.85f, 0.85f, 0.85f));
        theme.SetFontSize("font_size", DebugLabel, 13);

        LabelStyle(theme, EntryName, new Color(0.95f, 0.92f, 0.85f));
        LabelStyle(theme, CostLabel, new Color(0.8f, 0.75f, 0.62f));
        theme.SetFontSize("font_size", CostLabel, 13);
        // Godot draws nothing with "unaffordable", since it is not a built-in Button colour; it
        // only takes effect where code looks it up by this name on BuildButton.
        theme.SetColor("unaffordable", BuildButton, new Color(0.62f, 0.6f, 0.56f));
        return theme;
    }

    /// <summary>
    /// Border and margin apply to all four sides: Box(Wood, Edge, border: 2, margin: 8) gives a
    /// 2-pixel edge and insets content by 8 pixels on each side.
    /// </summary>
    static StyleBoxFlat Box(Color fill, Color edge, int border = 0, int margin = 0)
    {
        StyleBoxFlat box = new()
        {
            BgColor = fill,
            BorderColor = edge,
        };
        box.SetBorderWidthAll(border);
        box.SetCornerRadiusAll(3);
        box.SetContentMarginAll(margin);
        return box;
    }

    static void Panel(Theme theme, string name, StyleBox box)
    {
        // The variation inherits every PanelContainer default, and "panel" is the only style box
        // PanelContainer draws.
        theme.SetTypeVariation(name, "PanelContainer");
        theme.SetStylebox("panel", name, box);
    }

    static void ButtonStyle(Theme theme, string name, StyleBox normal, StyleBox pressed)
    {
        theme.SetTypeVariation(name, "Button");
        theme.SetStylebox("normal", name, normal);
        // Hover reuses the normal box, so hovering shows no highlight. Hover-pressed reuses the
        // pressed box, so a pressed toggle keeps its look under the mouse.
        theme.SetStylebox("hover", name, normal);
        theme.SetStylebox("pressed", name, pressed);
        theme.SetStylebox("hover_pressed", name, pressed);
        theme.SetStylebox("disabled", name, normal);
        // An empty focus box hides the keyboard-focus outline.
        theme.SetStylebox("focus", name, new StyleBoxEmpty());
        // Gold text marks the pressed state, both with and without hover.
        theme.SetColor("font_pressed_color", name, Gold);
        theme.SetColor("font_hover_pressed_color", name, Gold);
    }

    static void LabelStyle(Theme theme, string name, Color colour)
    {
        theme.SetTypeVariation(name, "Label");
        theme.SetColor("font_color", name, colour);
    }
}
