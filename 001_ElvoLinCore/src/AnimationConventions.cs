/*
 * Holds the shared animation conventions: format version numbers, axis and unit settings,
 * frame-rate limits, and lists of ease names, template ids and rest-stance names. Rotation
 * magnitudes in degrees are mapped to named bands by BandFor, which scans the MagnitudeBands table
 * in order. MagnitudeBandsPromptLine renders the same table as a single line of text.
 * IsRestStanceName checks a name against the rest-stance list. All members are static, and each
 * list is built once and shared by every caller.
 */
using System.Globalization;
using System.Text;

namespace ElvoLin.Core;

public static class AnimationConventions
{
    public const int SchemaVersion = 2;
    public const string RuntimeSpecVersion = "1.1";
    public const int BakedFormatVersion = 1;
    public const int MotionProfileVersion = 1;
    public const int GltfInteropVersion = 1;
    public const string Up = "Y";
    public const string Handedness = "right";
    public const string Units = "m";
    public const string EulerOrder = "XYZ";
    public const float LoopSeamRotationToleranceDeg = 2f;
    public const float LoopSeamOriginToleranceM = 0.01f;
    public const int DefaultBakeFps = 30;
    public const int MinFps = 1;
    public const int MaxFps = 240;
    /// <summary>
    /// Equals the Extreme band's MinDeg in MagnitudeBands; BandFor reads only the table, so the two
    /// must be changed together.
    /// </summary>
    public const float ExtremeMagnitudeDeg = 75f;
    /// <summary>
    /// Spelled exactly like one entry of CanonicalEaseNames.
    /// </summary>
    public const string SmoothingEase = "ease-in-out-quad";

    /// <summary>
    /// Bands leave gaps (4-5, 12-15, 35-40); BandFor returns the first band whose closed range
    /// holds the value, else the nearest band, so 4.5 lands in Micro.
    /// </summary>
    public static IReadOnlyList<MagnitudeBand> MagnitudeBands { get; } = new[]
    {
        new MagnitudeBand("Micro", 0f, 4f, "idle drift / breathing / weight shift"),
        new MagnitudeBand("Small", 5f, 12f, "natural lean / head turn / weapon ready"),
        new MagnitudeBand("Medium", 15f, 35f, "walk contact / jog stride / cast start"),
        new MagnitudeBand("Large", 40f, 70f, "attack windup / strike / dodge / block reach"),
        new MagnitudeBand("Extreme", 75f, float.PositiveInfinity, "hit reactions / death / knockdown")
    };

    public static IReadOnlyList<string> CanonicalEaseNames { get; } = new[]
    {
        "linear",
        "ease-in-quad",
        "ease-out-quad",
        "ease-in-out-quad",
        "ease-in-cubic",
        "ease-out-cubic",
        "ease-in-out-cubic",
        "ease-in-back",
        "ease-out-back",
        "ease-in-out-back",
        "ease-out-bounce",
        "ease-in-bounce",
        "ease-out-elastic",
        "ease-in-elastic",
        "spring"
    };

    public static IReadOnlyList<string> TemplateIds { get; } = new[]
    {
        "platform_humanoid",
        "top_down_humanoid",
        "custom"
    };

    public static IReadOnlyList<string> RestStanceNameHints { get; } = new[]
    {
        "idle",
        "td_idle",
        "rest",
        "neutral",
        "ready",
        "block",
        "cast_start"
    };

    public static bool IsRestStanceName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // Only whole names match, ignoring case and surrounding whitespace: " Idle " counts as a
        // rest stance, but "idle_loop" does not.
        var trimmed = name.Trim();
        return RestStanceNameHints.Any(hint =>
            string.Equals(hint, trimmed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Sign is dropped, so -20 and 20 both land in Medium. A value between bands lands in the
    /// nearest band; NaN fails every comparison and falls to Extreme.
    /// </summary>
    public static MagnitudeBand BandFor(float magnitudeDeg)
    {
        var a = Math.Abs(magnitudeDeg);
        // The search starts from the last band with an infinite gap, so any finite gap replaces
        // it; only NaN leaves this default in place.
        var nearest = MagnitudeBands[^1];
        var nearestGap = float.PositiveInfinity;
        // Bands are scanned in table order, which must stay ascending. The loop does not stop at a
        // miss, so every band's distance is measured before a fallback is chosen.
        foreach (var band in MagnitudeBands)
        {
            if (a >= band.MinDeg && a <= band.MaxDeg)
            {
                return band;
            }

            // This is the distance to the band's nearer edge: MinDeg - a when a is below the band,
            // a - MaxDeg when it is above.
            var gap = a < band.MinDeg ? band.MinDeg - a : a - band.MaxDeg;
            // Strict less-than keeps the earlier band on a tie. For example, 13.5 is 1.5 from
            // Small and 1.5 from Medium, so it lands in Small. By contrast, 38 is 3 from Medium
            // but 2 from Large, so it lands in Large.
            if (gap < nearestGap)
            {
                nearestGap = gap;
                nearest = band;
            }
        }

        return nearest; // NaN keeps the Extreme fallback
    }

    public static string MagnitudeBandsPromptLine()
    {
        var parts = MagnitudeBands.Select(band =>
        {
            // An infinite MaxDeg prints as an open range, so the line reads "Micro 0-4 deg (...)"
            // through "Extreme 75 deg+ (...)".
            var range = float.IsPositiveInfinity(band.MaxDeg)
                ? Whole(band.MinDeg) + " deg+"
                : Whole(band.MinDeg) + "-" + Whole(band.MaxDeg) + " deg";
            return $"{band.Name} {range} ({band.Usage})";
        });
        return new StringBuilder()
            .Append("Magnitude bands - stay one tier below what looks right on a static frame, ")
            .Append("interpolation almost always exaggerates: ")
            .Append(string.Join(", ", parts))
            .Append('.')
            .ToString();
    }

    private static string Whole(float value)
    {
        // Rounds to a whole number, with midpoints going to the even neighbour (4.5 gives 4). The
        // invariant culture keeps the text the same under every locale.
        return ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
    }
}
