using Talnodor.TopDown.Talnodor.UI;
using SFML.Graphics;

namespace Galtarex.Game;

/// <summary>
/// One palette, one rhythm, every panel — the engine's theme pack
/// (Talnodor.TopDown.Talnodor.UI) supplies the derived colours; this keeps
/// the named values the HUD code already reads.
/// </summary>
internal static class UiTheme
{
  private static WidgetTheme? _widgets;
  /// <summary>
  /// Built on first read and then cached. By then the static colour fields below are already
  /// initialised.
  /// </summary>
  internal static WidgetTheme Widgets => _widgets ??= new WidgetTheme(
      Accent, Surface, SurfaceRaised, Text, TextMuted, Outline, rounded: true)
  {
    Radius = Margin,
    WindowRadius = Margin + 6f,
    TooltipRadius = Gap + 2f,
    BadgeRadius = Gap - 3f,
    // No ruled accent lines, and a near-black shadow.
    AccentLine = false,
    Shadow = new Color(6, 9, 11),
    WindowAlpha = 247,
    Well = Well,
    Attention = Attention,
    Success = Success,
    Danger = Invalid,
    ButtonRest = new Color(68, 80, 77, 240),
    ButtonHot = new Color(81, 95, 91, 246),
    ButtonKeyed = new Color(42, 110, 64, 250),
    ButtonKeyedHot = new Color(47, 122, 70, 252),
    ButtonOff = new Color(30, 43, 42, 225),
    ButtonDangerRest = new Color(113, 75, 73, 244),
    ButtonDangerHot = new Color(128, 86, 84, 248),
    MinimumText = MinimumText,
  };

  // A comfortable reading posture for body copy.
  internal const uint MinimumText = 13;
  // The standard inset, and the standard gap — between items and between blocks.
  internal const float Margin = 12f;
  /// <summary>
  /// BadgeRadius is Gap − 3 and TooltipRadius is Gap + 2, so with 8 they are 5 and 10. Gap must
  /// stay above 3 for the badge radius to be positive.
  /// </summary>
  internal const float Gap = 8f;
  // A comfortable pointing target.
  internal const float Target = 44f;

  // Grounds and surfaces.
  internal static readonly Color Background = new(14, 21, 22);
  /// <summary>
  /// Surface, SurfaceRaised and Outline feed the widget theme; later edits to these reach it only
  /// if made before its first read.
  /// </summary>
  internal static readonly Color Surface = new(31, 46, 44, 226);
  internal static readonly Color SurfaceRaised = new(46, 66, 63, 240);
  internal static readonly Color Window = new(38, 56, 58, 247);
  internal static readonly Color Well = new(25, 38, 37, 235);
  internal static readonly Color Outline = new(74, 93, 80, 220);
  internal static readonly Color Accent = new(164, 201, 158);
  /// <summary>
  /// Also the Health colour between a quarter and a half, and the spawning pill ink.
  /// </summary>
  internal static readonly Color Attention = new(226, 189, 115);
  internal static readonly Color TextHeader = new(247, 239, 217);
  internal static readonly Color Text = new(241, 238, 223);
  // The two quiet inks.
  internal static readonly Color TextMuted = new(181, 193, 181);
  internal static readonly Color TextDim = new(148, 165, 155);
  /// <summary>
  /// Also the widget Danger colour and the ink of the dead room pill.
  /// </summary>
  internal static readonly Color Invalid = new(220, 139, 134);
  internal static readonly Color Success = new(164, 198, 155);
  internal static readonly Color Info = new(155, 191, 212);
  internal static readonly Color Enemy = new(223, 154, 132);
  internal static readonly Color Mana = new(92, 148, 233);
  internal static readonly Color TextDisabled = new(120, 136, 128);
  /// <summary>
  /// Same values as ButtonRest and ButtonHot in Widgets. Keep the pairs in step.
  /// </summary>
  internal static readonly Color ButtonFill = new(68, 80, 77, 240);
  internal static readonly Color ButtonHover = new(81, 95, 91, 246);
  // A committing action carries the green fill.
  internal static readonly Color ButtonPrimary = new(42, 110, 64, 250);
  /// <summary>
  /// ButtonPrimary, this and ButtonDisabled repeat ButtonKeyed, ButtonKeyedHot and ButtonOff in
  /// Widgets. Change them together.
  /// </summary>
  internal static readonly Color ButtonPrimaryHover = new(47, 122, 70, 252);
  internal static readonly Color ButtonDisabled = new(30, 43, 42, 225);
  /// <summary>
  /// Same RGB as the widget Shadow, with alpha 150.
  /// </summary>
  internal static readonly Color Scrim = new(6, 9, 11, 150);

  /// <summary>
  /// The carried bar: its ink tracks how full it is. More than half one ink,
  /// more than a quarter attention, else a deeper red — stepping down as it
  /// empties.
  /// </summary>
  internal static Color Health(float fraction) =>
      fraction > 0.5f ? new Color(220, 155, 163)
      : fraction > 0.25f ? new Color(226, 189, 115)
      : new Color(221, 121, 123);

  /// <summary>
  /// The pill's fill and ink for a room's state, so lobby, running and dead
  /// read apart at a glance.
  /// </summary>
  internal static (Color Fill, Color Ink) StatePill(string state) => state switch
  {
    "lobby" => (new Color(40, 62, 46, 240), Success),
    "running" => (new Color(40, 56, 68, 240), Info),
    "spawning" => (new Color(72, 62, 40, 240), Attention),
    "dead" => (new Color(78, 46, 46, 240), Invalid),
    _ => (new Color(44, 54, 52, 240), TextMuted),
  };
}
