using System.Globalization;
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

using Math = System.Math;

/// <summary>
/// Deterministic motion tidy-up pass that runs during ingestion.
///
/// Corrects stance and clip data in safe, reversible ways:
/// <list type="bullet">
/// <item><description><b>Sanitize</b> — non-finite rotation / position components are replaced with
/// <c>0</c> and reported.</description></item>
/// <item><description><b>Merge redundant phases</b> — fold a phase into the preceding one when the two
/// phases before it already target the same stance with the same easing.</description></item>
/// <item><description><b>Symmetry repair</b> — for platform-humanoid / top-down-humanoid projects, a
/// rest stance whose <c>l_*</c> / <c>r_*</c> pair carries asymmetric rotations or
/// translation offsets is re-applied as a mirror of the model-left bone (mirror axis depends on the
/// template — see <see cref="MirrorAxisLabel"/>).</description></item>
/// <item><description><b>Origin-discontinuity flag</b> — flag adjacent-phase <c>d3["origin"]</c> deltas
/// over 0.5 m so they surface in <c>corrections</c> without a silent rewrite of the user's
/// phase ordering.</description></item>
/// </list>
/// </summary>
public static class MotionSmoother
{
    /// <summary>
    /// Names are matched ignoring case and surrounding whitespace.
    /// </summary>
    private static readonly string[] SymmetryRestNames = { "idle", "td_idle", "rest", "neutral" };
    private const float SymmetryEpsilonDeg = 0.5f;
    private const float SymmetryEpsilonMeters = 0.001f;
    private const float OriginTeleportMeters = 0.5f;

    public static MotionCorrectionResult Smooth(
        ElvoLinProject project,
        MotionSmootherOptions? options = null,
        string? clipName = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        options ??= MotionSmootherOptions.Default;

        // Every pass writes into the result of CloneProject rather than into project.
        var corrected = CloneProject(project);
        var corrections = new List<MotionCorrection>();
        var templateId = RigTemplateDetector.InferTemplateId(corrected.Bones);
        var targetNames = ResolveTargetClipNames(corrected, clipName);

        // Sanitizing runs first over every stance, so symmetry mirroring and origin distances
        // never see NaN or infinity.
        if (options.SanitizeNonFinite)
            SanitizeNonFinite(corrected, corrections);

        if (options.RepairSymmetry)
            RepairSymmetry(corrected, templateId, corrections);

        // Merging runs before origin flagging, so the phase indices in origin_teleport_flag paths
        // refer to the merged list.
        if (options.MergeRedundantPhases || options.AutoEasing || options.FlagOriginTeleports)
        {
            foreach (var name in targetNames)
            {
                // Names come from the corrected project's own keys or the resolver, but a null
                // clip entry is still skipped.
                if (!corrected.Clips.TryGetValue(name, out var clip) || clip is null)
                    continue;
                if (options.MergeRedundantPhases)
                    MergeRedundantPhases(name, clip, corrections);
                if (options.AutoEasing)
                    ApplyAutoEasing(name, clip, corrections);
                if (options.FlagOriginTeleports)
                    FlagOriginTeleports(corrected, name, clip, corrections);
            }
        }

        // Refresh the derived stance projection so it reflects the corrected data.
        StanceD2Projection.Refresh(corrected);

        return new MotionCorrectionResult
        {
            CorrectedProject = corrected,
            Corrections = corrections,
            Summary = BuildSummary(corrections)
        };
    }

    /// <summary>
    /// Null collections on the source become empty dictionaries, so later passes can enumerate them
    /// without null checks. Every key comparer is ordinal.
    /// </summary>
    private static ElvoLinProject CloneProject(ElvoLinProject source) => new()
    {
        FormatVersion = source.FormatVersion,
        Bones = ImportModelCloner.CloneBones(source.Bones),
        BoneAssets = (source.BoneAssets ?? new Dictionary<string, BoneAssetBinding>())
            .ToDictionary(p => p.Key, p => ImportModelCloner.CloneBinding(p.Value), StringComparer.Ordinal),
        BoneMasks = (source.BoneMasks ?? new Dictionary<string, BoneMaskData>())
            .ToDictionary(p => p.Key, p => ImportModelCloner.CloneBoneMask(p.Value), StringComparer.Ordinal),
        Stances = (source.Stances ?? new Dictionary<string, StanceData>())
            .ToDictionary(p => p.Key, p => ImportModelCloner.CloneStance(p.Value), StringComparer.Ordinal),
        Clips = (source.Clips ?? new Dictionary<string, ClipData>())
            .ToDictionary(p => p.Key, p => ImportModelCloner.CloneClip(p.Value), StringComparer.Ordinal)
    };

    private static List<string> ResolveTargetClipNames(ElvoLinProject project, string? clipName)
    {
        // A blank or unresolvable clipName falls back to processing every clip rather than
        // throwing.
        if (!string.IsNullOrWhiteSpace(clipName) &&
            ProjectNameResolver.TryResolveClipName(project, clipName, out var resolved))
        {
            return new List<string> { resolved };
        }

        // Default: smooth every clip in the project.
        return project.Clips.Keys.ToList();
    }

    private static void SanitizeNonFinite(
        ElvoLinProject project,
        List<MotionCorrection> corrections)
    {
        foreach (var (stanceName, stance) in project.Stances)
        {
            if (stance?.D3 is not { Count: > 0 } d3) continue;
            foreach (var (boneName, rot) in d3)
            {
                SanitizeAxis(corrections, stanceName, boneName, "rx", rot.Rx, v => rot.Rx = v);
                SanitizeAxis(corrections, stanceName, boneName, "ry", rot.Ry, v => rot.Ry = v);
                SanitizeAxis(corrections, stanceName, boneName, "rz", rot.Rz, v => rot.Rz = v);
                SanitizeNullableAxis(corrections, stanceName, boneName, "px", rot.Px, v => rot.Px = v);
                SanitizeNullableAxis(corrections, stanceName, boneName, "py", rot.Py, v => rot.Py = v);
                SanitizeNullableAxis(corrections, stanceName, boneName, "pz", rot.Pz, v => rot.Pz = v);
            }
        }
    }

    private static void SanitizeAxis(
        List<MotionCorrection> corrections,
        string stanceName,
        string boneName,
        string axis,
        float value,
        Action<float> set)
    {
        // Finite values are left alone. NaN and both infinities are reset and each one is reported
        // separately.
        if (float.IsFinite(value))
            return;

        set(0f);
        corrections.Add(new MotionCorrection
        {
            Code = "sanitize_nonfinite_rotation",
            Severity = "warning",
            Path = $"$.stances.{stanceName}.d3.{boneName}.{axis}",
            Before = value.ToString(CultureInfo.InvariantCulture),
            After = "0",
            Reason = $"Non-finite {axis} on bone '{boneName}' in stance '{stanceName}' was reset to 0.",
            Confidence = 1f,
            Applied = true
        });
    }

    private static void SanitizeNullableAxis(
        List<MotionCorrection> corrections,
        string stanceName,
        string boneName,
        string axis,
        float? value,
        Action<float?> set)
    {
        // A null translation means "not set" and is left null, not reported.
        if (!value.HasValue || float.IsFinite(value.Value))
            return;

        set(0f);
        corrections.Add(new MotionCorrection
        {
            Code = "sanitize_nonfinite_rotation",
            Severity = "warning",
            Path = $"$.stances.{stanceName}.d3.{boneName}.{axis}",
            Before = value.Value.ToString(CultureInfo.InvariantCulture),
            After = "0",
            Reason = $"Non-finite {axis} on bone '{boneName}' in stance '{stanceName}' was reset to 0.",
            Confidence = 1f,
            Applied = true
        });
    }

    private static void MergeRedundantPhases(
        string clipName,
        ClipData clip,
        List<MotionCorrection> corrections)
    {
        // Sequential rule: a phase is folded into the last kept phase when the last two kept
        // phases and the current one target the same stance with the same easing. The kept
        // phase absorbs the folded phase's fraction.
        if (clip.Phases is null || clip.Phases.Count < 2) return;

        var beforeCount = clip.Phases.Count;
        var merged = new List<PhaseData>(clip.Phases.Count) { clip.Phases[0] };
        var mergeCount = 0;

        for (var i = 1; i < clip.Phases.Count; i++)
        {
            // prev is the last kept phase, not always the phase at i - 1, because folded phases
            // never enter merged.
            var prev = merged[^1];
            var cur = clip.Phases[i];
            // A phase folds only once the last two kept phases share its stance; easing is
            // compared only between the last kept phase and the current one. For example, four
            // phases on stance A with fractions 0.25 each keep the first two and fold the third
            // and fourth into the second, giving A 0.25, A 0.75.
            var canMerge =
                merged.Count >= 2 &&
                string.Equals(merged[^2].Stance, prev.Stance, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(prev.Stance, cur.Stance, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(prev.Ease, cur.Ease, StringComparison.OrdinalIgnoreCase);

            if (!canMerge)
            {
                merged.Add(cur);
                continue;
            }

            // The kept phase absorbs the folded fraction, so the clip's fraction total is
            // unchanged by merging.
            prev.Fraction += cur.Fraction;
            mergeCount++;
        }

        // Nothing is written and no correction is reported when no phase was folded.
        if (mergeCount == 0) return;

        var afterCount = merged.Count;
        clip.Phases = merged;
        corrections.Add(new MotionCorrection
        {
            Code = "redundant_phase_merge",
            Severity = "suggestion",
            Path = $"$.clips.{clipName}.phases",
            Before = $"{beforeCount} phases",
            After = $"{afterCount} phases",
            Reason = $"Merged {mergeCount} adjacent phase(s) that targeted the same stance with the same easing.",
            Confidence = 1f,
            Applied = true
        });
    }

    private static void ApplyAutoEasing(
        string clipName,
        ClipData clip,
        List<MotionCorrection> corrections)
    {
        // Conservative gate: only switch when EVERY phase already uses linear easing and the clip
        // has at least two phases.
        if (clip.Phases is null || clip.Phases.Count < 2) return;
        // Clips with any non-linear phase are left entirely unchanged; the switch is all or
        // nothing.
        if (!clip.Phases.All(p => string.Equals(p.Ease, "linear", StringComparison.OrdinalIgnoreCase))) return;

        // Every phase gets the same curve, which keeps the all-linear state uniform after the
        // switch.
        foreach (var phase in clip.Phases)
            phase.Ease = "ease-in-out-quad";

        corrections.Add(new MotionCorrection
        {
            Code = "auto_easing",
            Severity = "suggestion",
            Path = $"$.clips.{clipName}.phases[].ease",
            Before = "linear",
            After = "ease-in-out-quad",
            Reason = "All phases used linear easing; switched to ease-in-out-quad for smoother starts and stops.",
            Confidence = 0.5f,
            Applied = true
        });
    }

    private static void FlagOriginTeleports(
        ElvoLinProject project,
        string clipName,
        ClipData clip,
        List<MotionCorrection> corrections)
    {
        if (clip.Phases is null || clip.Phases.Count < 2) return;

        for (var i = 1; i < clip.Phases.Count; i++)
        {
            // A pair is skipped when either stance cannot be resolved or has no "origin" bone.
            // Only adjacent phases are compared.
            if (!TryGetOrigin(project, clip.Phases[i - 1].Stance, out var prevOrigin)) continue;
            if (!TryGetOrigin(project, clip.Phases[i].Stance, out var curOrigin)) continue;

            // Missing translation components count as 0.
            var dx = prevOrigin.Px.GetValueOrDefault() - curOrigin.Px.GetValueOrDefault();
            var dy = prevOrigin.Py.GetValueOrDefault() - curOrigin.Py.GetValueOrDefault();
            var dz = prevOrigin.Pz.GetValueOrDefault() - curOrigin.Pz.GetValueOrDefault();
            var distance = MathF.Sqrt(dx * dx + dy * dy + dz * dz);

            // The threshold is inclusive. For example, a move from (0, 0, 0) to (0.3, 0.4, 0) is
            // exactly 0.5 m and is not flagged.
            if (distance <= OriginTeleportMeters) continue;

            // Flags are reported with Applied = false and leave the clip untouched.
            corrections.Add(new MotionCorrection
            {
                Code = "origin_teleport_flag",
                Severity = "warning",
                Path = $"$.clips.{clipName}.phases[{i}].stance",
                Before = $"{distance.ToString("0.00", CultureInfo.InvariantCulture)} m jump",
                After = "review",
                Reason =
                    $"d3.origin moves {distance.ToString("0.00", CultureInfo.InvariantCulture)} m " +
                    $"between stances '{clip.Phases[i - 1].Stance}' and '{clip.Phases[i].Stance}'. " +
                    $"If this is not an intentional full-character move, smooth it.",
                Confidence = 0.8f,
                Applied = false
            });
        }
    }

    private static void RepairSymmetry(
        ElvoLinProject project,
        string templateId,
        List<MotionCorrection> corrections)
    {
        var mirrorableTemplate =
            string.Equals(templateId, "platform_humanoid", StringComparison.Ordinal) ||
            string.Equals(templateId, "top_down_humanoid", StringComparison.Ordinal);

        // Any other template skips symmetry repair entirely, whatever the option says.
        if (!mirrorableTemplate) return;

        foreach (var (stanceName, stance) in project.Stances)
        {
            if (stance?.D3 is null) continue;
            // Only stances named in SymmetryRestNames are repaired, matched after trimming and
            // ignoring case.
            if (!IsSymmetryRestName(stanceName)) continue;

            var pairs = CollectSidePairs(stance.D3.Keys);
            foreach (var (leftName, rightName) in pairs)
            {
                // A side missing from the lookup is treated as an all-zero rotation with null
                // translations.
                stance.D3.TryGetValue(leftName, out var left);
                stance.D3.TryGetValue(rightName, out var right);
                left ??= new BoneRotation3D();
                right ??= new BoneRotation3D();

                var mirrored = Mirror(left, templateId);
                // Pairs already within tolerance produce no correction, so repeated runs on the
                // same data add nothing new.
                if (IsApproximately(mirrored, right))
                    continue;

                // The left bone is never changed; only the right entry is replaced with the
                // mirrored value.
                stance.D3[rightName] = mirrored;

                corrections.Add(new MotionCorrection
                {
                    Code = "symmetry_repair",
                    Severity = "suggestion",
                    Path = $"$.stances.{stanceName}.d3.{rightName}",
                    Before = Describe(right),
                    After = Describe(mirrored),
                    Reason =
                        $"Rest stance '{stanceName}' had an asymmetric {leftName}/{rightName} pair; " +
                        $"mirrored the model-left bone onto the model-right " +
                        $"({MirrorAxisLabel(templateId)} mirror).",
                    Confidence = 0.6f,
                    Applied = true
                });
            }
        }
    }

    private static bool IsSymmetryRestName(string stanceName)
        => SymmetryRestNames.Any(n => string.Equals(n, stanceName?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static List<(string Left, string Right)> CollectSidePairs(IEnumerable<string> boneNames)
    {
        // The set ignores case, so "L_arm" pairs with "r_arm", and blank bone names are dropped.
        var bones = boneNames.Where(name => !string.IsNullOrWhiteSpace(name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var pairs = new List<(string, string)>();

        foreach (var name in bones.Where(n => n.StartsWith("l_", StringComparison.OrdinalIgnoreCase)))
        {
            // The right name is built as lowercase "r_" plus the rest of the left name; the set
            // lookup ignores case.
            var right = "r_" + name[2..];
            if (bones.Contains(right))
                pairs.Add((name, right));
        }

        return pairs;
    }

    /// <summary>
    /// Rx is kept while Ry and Rz are negated, and a null translation stays null. For example, ry =
    /// 10 and px = 0.2 on platform_humanoid give ry = -10 and px = -0.2.
    /// </summary>
    private static BoneRotation3D Mirror(BoneRotation3D source, string templateId) => new()
    {
        Rx = source.Rx,
        Ry = -source.Ry,
        Rz = -source.Rz,
        // Mirror translation across the template's mirror axis: top-down-humanoid flips the
        // Y offset, every other template flips the X offset. The Z offset is left untouched.
        Px = templateId == "top_down_humanoid" ? source.Px : (source.Px is null ? null : -source.Px),
        Py = templateId == "top_down_humanoid" ? (source.Py is null ? null : -source.Py) : source.Py,
        Pz = source.Pz
    };

    private static string MirrorAxisLabel(string templateId) =>
        templateId == "top_down_humanoid" ? "Y-axis" : "X-axis";

    /// <summary>
    /// Rotations are compared within 0.5 degrees and translations within 0.001 m, component by
    /// component.
    /// </summary>
    private static bool IsApproximately(BoneRotation3D a, BoneRotation3D b)
        => NearDeg(a.Rx, b.Rx) && NearDeg(a.Ry, b.Ry) && NearDeg(a.Rz, b.Rz)
        && NearMeters(a.Px, b.Px) && NearMeters(a.Py, b.Py) && NearMeters(a.Pz, b.Pz);

    /// <summary>
    /// For example, 10.0 and 10.4 degrees count as equal, but 10.0 and 10.6 do not.
    /// </summary>
    private static bool NearDeg(float a, float b) => Math.Abs(a - b) <= SymmetryEpsilonDeg;

    /// <summary>
    /// Null counts as 0, so a null offset and 0.0005 are considered equal.
    /// </summary>
    private static bool NearMeters(float? a, float? b)
        => Math.Abs(a.GetValueOrDefault() - b.GetValueOrDefault()) <= SymmetryEpsilonMeters;

    private static bool TryGetOrigin(ElvoLinProject project, string stanceName, out BoneRotation3D origin)
    {
        origin = new BoneRotation3D();
        // The phase's stance name is resolved to the dictionary's canonical key before lookup.
        if (!ProjectNameResolver.TryResolveStanceName(project, stanceName, out var canonical))
            return false;
        if (project.Stances.TryGetValue(canonical, out var stance) &&
            stance?.D3 is not null &&
            stance.D3.TryGetValue("origin", out var o))
        {
            origin = o;
            return true;
        }
        return false;
    }

    private static string Describe(BoneRotation3D rot) =>
        $"rx={Trim(rot.Rx)} ry={Trim(rot.Ry)} rz={Trim(rot.Rz)}";

    private static string Trim(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Applied and Flagged partition Total by the Applied field. Among these passes, only origin
    /// teleports are reported with Applied = false.
    /// </summary>
    private static MotionCorrectionSummary BuildSummary(List<MotionCorrection> corrections)
        => new()
        {
            Total = corrections.Count,
            Applied = corrections.Count(c => c.Applied),
            Flagged = corrections.Count(c => !c.Applied),
            CountsByCode = corrections
                .GroupBy(c => c.Code, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal)
        };
}

public sealed class MotionSmootherOptions
{
    /// <summary>
    /// NaN / Infinity in any rotation or translation cell is replaced with 0 and reported.
    /// On by default — there is no safe interpretation of a NaN axis.
    /// </summary>
    public bool SanitizeNonFinite { get; set; } = true;

    /// <summary>
    /// Fold a phase into the preceding one when the two phases before it already target the same
    /// stance with the same easing curve as the phase itself.
    /// </summary>
    public bool MergeRedundantPhases { get; set; } = true;

    /// <summary>
    /// On platform-humanoid / top-down-humanoid projects, re-apply each rest stance's
    /// <c>l_*/r_*</c> pair as a mirror of the model-left bone (mirror axis depends on the
    /// template).
    /// </summary>
    public bool RepairSymmetry { get; set; } = true;

    /// <summary>
    /// Flag adjacent-phase deltas in <c>d3["origin"]</c> over 0.5 m rather than rewriting
    /// the user's phase ordering silently.
    /// </summary>
    public bool FlagOriginTeleports { get; set; } = true;

    /// <summary>
    /// When every phase of a clip uses linear easing, switch the easing mode to
    /// <c>ease-in-out-quad</c>. Off by default — easing is an authored intent and changing it
    /// would surprise users who deliberately wrote linear timing.
    /// </summary>
    public bool AutoEasing { get; set; }

    /// <summary>
    /// Each access returns a fresh instance, so callers mutating it do not affect other calls.
    /// </summary>
    public static MotionSmootherOptions Default => new();
}

public sealed class MotionCorrection
{
    public string Code { get; set; } = string.Empty;
    public string Severity { get; set; } = "suggestion";
    public string Path { get; set; } = "$";
    public string Before { get; set; } = string.Empty;
    public string After { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public float Confidence { get; set; }
    public bool Applied { get; set; }
}

public sealed class MotionCorrectionSummary
{
    public int Total { get; set; }
    public int Applied { get; set; }
    public int Flagged { get; set; }
    public Dictionary<string, int> CountsByCode { get; set; } = new();
}

public sealed class MotionCorrectionResult
{
    public ElvoLinProject CorrectedProject { get; set; } = new();
    public List<MotionCorrection> Corrections { get; set; } = new();
    public MotionCorrectionSummary Summary { get; set; } = new();
}
