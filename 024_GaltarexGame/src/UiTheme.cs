using Talnodor.TopDown.Talnodor.UI;
using SFML.Graphics;

namespace Galtarex.Game;

/// <summary>The desktop theme: dark cool surfaces, light text and a muted slate action color.</summary>
internal static class UiTheme
{
    internal static readonly Color Background = new(8, 12, 20);
    internal static readonly Color Surface = new(11, 18, 30, 238);
    internal static readonly Color SurfaceRaised = new(18, 29, 46, 244);
    internal static readonly Color Outline = new(62, 92, 122, 220);
    internal static readonly Color Text = new(232, 240, 250);
    internal static readonly Color TextMuted = new(145, 166, 192);
    internal static readonly Color Accent = new(126, 166, 200);
    internal static readonly Color Attention = new(255, 192, 96);
    internal static readonly Color Invalid = new(255, 92, 104);
    internal static readonly Color ButtonFill = new(22, 34, 52, 246);
    internal static readonly Color ButtonHover = new(32, 50, 74, 250);
    internal static readonly Color ButtonPrimary = new(20, 52, 48, 248);
    internal static readonly Color ButtonPrimaryHover = new(26, 68, 62, 250);
    internal static readonly Color ButtonDisabled = new(13, 19, 29, 220);
    internal static readonly Color TextDisabled = new(92, 106, 126);
    internal static readonly Color Success = new(110, 231, 160);
    internal static readonly Color Info = new(110, 168, 254);

    /// <summary>
    /// Builds a new theme on each access.
    /// </summary>
    internal static WidgetTheme Widgets => new(
        Accent,
        Surface,
        SurfaceRaised,
        Text,
        TextMuted,
        Outline,
        true);

    /// <summary>Header affordance colors keyed by the server-bounded page state.</summary>
    internal static (Color Fill, Color Outline) StatePill(string state) => state switch
    {
        "lobby" => (new Color(18, 46, 34, 240), Success),
        "running" => (new Color(18, 34, 58, 240), Info),
        "spawning" => (new Color(48, 38, 16, 240), Attention),
        "dead" => (new Color(52, 20, 24, 240), Invalid),
        _ => (new Color(26, 30, 40, 240), TextMuted),
    };

    /// <summary>Compact margin for corner badges and keyboard help.</summary>
    internal const float Margin = 12f;
    /// <summary>Baseline rhythm on a 2-pixel grid.</summary>
    internal const float Gap = 12f;
    /// <summary>Minimum comfortable touch target before device scaling.</summary>
    internal const float Target = 44f;
}
