using SFML.Graphics;

namespace Talnodor.TopDown.Talnodor.UI;

/// <summary>
///     The palette and shape rhythm the widgets draw with. The six base colours are given; every
///     button state not set explicitly is derived from them, so a host may name only its ground.
/// </summary>
public sealed class WidgetTheme(
    Color accent,
    Color surface,
    Color surfaceRaised,
    Color text,
    Color textMuted,
    Color outline,
    bool rounded = false)
{
    public Color Accent { get; } = accent;
    public Color Surface { get; } = surface;
    public Color SurfaceRaised { get; } = surfaceRaised;
    public Color Text { get; } = text;
    public Color TextMuted { get; } = textMuted;
    public Color Outline { get; } = outline;

    /// <summary>Rounded plates instead of the cut-corner faces.</summary>
    public bool Rounded { get; } = rounded;

    /// <summary>Cut-corner faces with pointed ends; ignored by rounded themes.</summary>
    public bool Ribbon { get; init; }

    public float Radius { get; init; } = 12f;
    public float WindowRadius { get; init; } = 18f;
    public float TooltipRadius { get; init; } = 10f;
    public float BadgeRadius { get; init; } = 5f;

    /// <summary>Draws the accent underline on chrome.</summary>
    public bool AccentLine { get; init; } = true;

    /// <summary>Drop-shadow colour of rounded windows and tooltips; null draws none.</summary>
    public Color? Shadow { get; init; }

    public byte WindowAlpha { get; init; } = 255;

    /// <summary>Recessed ground of bars and key caps; null uses the raised surface for bars.</summary>
    public Color? Well { get; init; }

    public Color Attention { get; init; } = new(226, 189, 115);
    public Color Success { get; init; } = new(164, 198, 155);
    public Color Danger { get; init; } = new(220, 139, 134);

    public Color? ButtonRest { get; init; }
    public Color? ButtonHot { get; init; }
    public Color? ButtonKeyed { get; init; }
    public Color? ButtonKeyedHot { get; init; }
    public Color? ButtonOff { get; init; }
    public Color? ButtonDangerRest { get; init; }
    public Color? ButtonDangerHot { get; init; }

    /// <summary>Smallest glyph size any widget text is drawn at; 0 keeps every size as asked.</summary>
    public uint MinimumText { get; init; }

    /// <summary>Text halfway between the muted ink and the ground.</summary>
    public Color TextDisabled => Blend(TextMuted, Surface, 0.45f);

    public Color ButtonFill => ButtonRest ?? Blend(SurfaceRaised, Outline, 0.25f);
    public Color ButtonHover => ButtonHot ?? Blend(ButtonFill, Accent, 0.15f);
    public Color ButtonPrimary => ButtonKeyed ?? Blend(SurfaceRaised, Accent, 0.35f);
    public Color ButtonPrimaryHover => ButtonKeyedHot ?? Blend(ButtonPrimary, Accent, 0.15f);
    public Color ButtonDisabled => ButtonOff ?? Surface;
    public Color ButtonDanger => ButtonDangerRest ?? Blend(SurfaceRaised, Danger, 0.35f);
    public Color ButtonDangerHover => ButtonDangerHot ?? Blend(ButtonDanger, Danger, 0.15f);

    /// <summary>Ground of key caps.</summary>
    public Color KeyWell => Well ?? new Color(8, 12, 20, 160);

    /// <summary>Body of a pager arrow at the first or last page.</summary>
    public Color PagerEnd => ButtonDisabled;

    /// <summary>The logical size raised to <see cref="MinimumText"/>.</summary>
    public uint TextSize(uint logical) => Math.Max(logical, MinimumText);

    public static Color WithAlpha(Color color, byte alpha) => new(color.R, color.G, color.B, alpha);

    /// <summary>Linear mix of every channel, alpha included; <paramref name="amount"/> is clamped to 0..1.</summary>
    public static Color Blend(Color from, Color to, float amount)
    {
        float t = float.IsFinite(amount) ? Math.Clamp(amount, 0f, 1f) : 0f;
        static byte Mix(byte a, byte b, float t) => (byte)MathF.Round(a + (b - a) * t);
        return new Color(Mix(from.R, to.R, t), Mix(from.G, to.G, t), Mix(from.B, to.B, t), Mix(from.A, to.A, t));
    }
}
