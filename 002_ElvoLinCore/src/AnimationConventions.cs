using System.Globalization;
using System.Text;

namespace ElvoLin.Core;

/// <summary>
/// The animation conventions shared by the clip authoring JSON, the baked per-frame snapshots and the
/// runtimes.
/// </summary>
public static class AnimationConventions
{
    /// <summary>Project schema version.</summary>
    public const int SchemaVersion = 2;

    /// <summary>The runtime-engine-agnostic spec version.</summary>
    public const string RuntimeSpecVersion = "1.1";

    /// <summary>Shared baked data layout version — bump on any binary change.</summary>
    public const int BakedFormatVersion = 1;

    /// <summary>Shared MotionProfile interop version — bump when its shape changes.</summary>
    public const int MotionProfileVersion = 1;

    /// <summary>Shared glTF interop version.</summary>
    public const int GltfInteropVersion = 1;

    /// <summary>Axis contract: right-handed, +Y up.</summary>
    public const string Up = "Y";
    public const string Handedness = "right";

    /// <summary>All authored lengths are meters.</summary>
    public const string Units = "m";

    /// <summary>Euler rotation order, degrees.</summary>
    public const string EulerOrder = "XYZ";

    // --- Validation ranges -------------------------------------------------

    /// <summary>Loop-seam rotation tolerance in degrees.</summary>
    public const float LoopSeamRotationToleranceDeg = 2.0f;

    /// <summary>Bone-origin loop-seam tolerance in meters.</summary>
    public const float LoopSeamOriginToleranceM = 0.01f;

    /// <summary>Default bake frame rate.</summary>
    public const int DefaultBakeFps = 30;

    /// <summary>Allowed <c>fps</c> range at import.</summary>
    public const int MinFps = 1;
    public const int MaxFps = 240;

    /// <summary>Magnitude in degrees from which a keyframe angle counts as extreme.</summary>
    public const float ExtremeMagnitudeDeg = 75.0f;

    /// <summary>The canonical phase easing for hand-authored clips.</summary>
    public const string SmoothingEase = "ease-in-out-quad";

    /// <summary>Magnitude-control bands: rotation magnitudes in degrees with their typical usage.</summary>
    public static IReadOnlyList<MagnitudeBand> MagnitudeBands { get; } =
    [
        new("Micro",     0f,  4f,                "idle drift / breathing / weight shift"),
        new("Small",     5f,  12f,               "natural lean / head turn / weapon ready"),
        new("Medium",    15f, 35f,               "walk contact / jog stride / cast start"),
        new("Large",     40f, 70f,               "attack windup / strike / dodge / block reach"),
        new("Extreme",   75f, float.PositiveInfinity, "hit reactions / death / knockdown"),
    ];

    /// <summary>The authored easing vocabulary: <c>linear</c> plus 14 curves.</summary>
    public static IReadOnlyList<string> CanonicalEaseNames { get; } =
    [
        "linear",
        "ease-in-quad", "ease-out-quad", "ease-in-out-quad",
        "ease-in-cubic", "ease-out-cubic", "ease-in-out-cubic",
        "ease-in-back", "ease-out-back", "ease-in-out-back",
        "ease-out-bounce", "ease-in-bounce",
        "ease-out-elastic", "ease-in-elastic",
        "spring",
    ];

    /// <summary>The template ids a project may declare.</summary>
    public static IReadOnlyList<string> TemplateIds { get; } =
        ["platform_humanoid", "top_down_humanoid", "humanoid_3d", "custom"];

    /// <summary>Stance names that count as a rest pose.</summary>
    public static IReadOnlyList<string> RestStanceNameHints { get; } =
        ["idle", "td_idle", "rest", "neutral", "ready", "block", "cast_start"];

    /// <summary>True when a stance name (trimmed, case-insensitive) reads as a rest pose.</summary>
    public static bool IsRestStanceName(string? name)
    {
        // Null, empty or whitespace-only names are never a rest pose.
        if (string.IsNullOrWhiteSpace(name))
            return false;
        string trimmed = name.Trim();
        // Only an exact match after trimming counts: " Idle " matches "idle", but "idle_2" does
        // not.
        return RestStanceNameHints.Any(hint => string.Equals(hint, trimmed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The band a magnitude (degrees) falls in: the first band whose closed range contains the
    /// absolute value, else the nearest band (the last, Extreme, band for NaN).</summary>
    public static MagnitudeBand BandFor(float magnitudeDeg)
    {
        // The sign is dropped, so -20 and 20 both land in Medium.
        float abs = MathF.Abs(magnitudeDeg);
        MagnitudeBand nearest = MagnitudeBands[^1];
        float nearestGap = float.PositiveInfinity;
        foreach (MagnitudeBand band in MagnitudeBands)
        {
            // Bounds are inclusive at both ends. Values between bands, such as 4.5 or 13, match no
            // band here.
            if (abs >= band.MinDeg && abs <= band.MaxDeg)
                return band;
            float gap = abs < band.MinDeg ? band.MinDeg - abs : abs - band.MaxDeg;
            if (gap < nearestGap)
            {
                nearestGap = gap;
                nearest = band;
            }
        }

        // Reached for values in the gaps between bands, which map to the nearest band, and for NaN,
        // since every comparison with NaN is false; NaN maps to Extreme.
        return nearest;
    }

    /// <summary>The magnitude-band table as one line: all five bands as "Name N-M deg (usage)",
    /// separated by ", " and ending with a period.</summary>
    public static string MagnitudeBandsPromptLine()
    {
        IEnumerable<string> parts = MagnitudeBands.Select(band =>
        {
            // The open-ended band prints as "75 deg+" and the others as a range, e.g. "Micro 0-4
            // deg (idle drift / breathing / weight shift)".
            string range = float.IsPositiveInfinity(band.MaxDeg)
                ? $"{Whole(band.MinDeg)} deg+"
                : $"{Whole(band.MinDeg)}-{Whole(band.MaxDeg)} deg";
            return $"{band.Name} {range} ({band.Usage})";
        });
        return new StringBuilder()
            .Append("Magnitude bands - stay one tier below what looks right on a static frame, ")
            .Append("interpolation almost always exaggerates: ")
            .Append(string.Join(", ", parts))
            .Append('.')
            .ToString();
    }

    /// <summary>
    /// Rounds to whole degrees and formats with the invariant culture, so the line does not change
    /// with the thread culture. For example, 4.6 prints as "5".
    /// </summary>
    private static string Whole(float value) =>
        ((int)MathF.Round(value)).ToString(CultureInfo.InvariantCulture);
}

/// <summary>One magnitude-control band.</summary>
public sealed record MagnitudeBand(string Name, float MinDeg, float MaxDeg, string Usage)
{
    /// <summary>Lower bound, degrees.</summary>
    public float MinDeg { get; init; } = MinDeg;

    /// <summary>Upper bound, degrees (positive infinity for the open-ended Extreme band).</summary>
    public float MaxDeg { get; init; } = MaxDeg;
}
