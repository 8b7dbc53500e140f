using System.Globalization;
using ElvoLin.Core.Animation;
using ElvoLin.Core.Models;
using QMath = ElvoLin.Core.Math.Quaternion;
using Vec3 = ElvoLin.Core.Math.Vec3;

namespace ElvoLin.Core.Interop;

/// <summary>
/// One decoded source clip: a uniformly-sampled per-frame pose (rotation, plus an
/// optional position delta) for each animated joint, at a fixed authored rate.
/// </summary>
public sealed class DenseClipTrack
{
    public required string BoneName { get; init; }

    /// <summary>Absolute per-frame joint rotation.</summary>
    public required QMath[] Rotation { get; init; }

    /// <summary>
    /// Offset from the rig's own bind translation, per frame. Null when the clip never
    /// drives this joint's position (the bind rest is reused as-is).
    /// </summary>
    public Vec3[]? PositionDelta { get; init; }
}

/// <summary>
/// A source clip baked to uniformly-spaced keys — the uncompressed signal the reducer
/// then thins. At 30Hz a 13s clip is ~390 keys per channel, which is what carries the
/// high-frequency micro-motion real performance-capture data is made of.
/// </summary>
public sealed class DenseClip
{
    public required string ClipName { get; init; }
    public required bool Loop { get; init; }
    public required int Fps { get; init; }

    /// <summary>
    /// Number of uniformly sampled frames. For a looping clip the first and last
    /// frames coincide in time.
    /// </summary>
    public required int FrameCount { get; init; }

    public required IReadOnlyList<DenseClipTrack> Tracks { get; init; }

    /// <summary>
    /// Authored duration in seconds. A looping clip's closing frame duplicates its
    /// first frame rather than representing one more frame period of independent
    /// motion, so its authored length is <c>(FrameCount − 1) / Fps</c> — reporting
    /// <see cref="FrameCount"/> outright would overstate the loop by one frame period.
    /// </summary>
    public float TotalDur => (Loop ? (FrameCount - 1) : FrameCount) / (float)Fps;
}

/// <summary>
/// Output of a reduction: a clip over the reduced key set plus the error actually achieved.
/// </summary>
public sealed class ReducedClip
{
    /// <summary>
    /// The reduced clip, reusing the source clip's loop flag and duration — only the key
    /// set changes.
    /// </summary>
    public required ClipData Clip { get; init; }

    /// <summary>Generated stance names, in clip order.</summary>
    public required List<string> StanceNames { get; init; }

    /// <summary>Generated stances, keyed by name, to append to the project's stance library.</summary>
    public required Dictionary<string, StanceData> Stances { get; init; }

    /// <summary>Worst orientation error against the dense source, any joint, any frame.</summary>
    public float MaxRotationErrorDeg { get; init; }

    /// <summary>Worst world-position error against the dense source, same scope.</summary>
    public float MaxPositionErrorM { get; init; }

    /// <summary>False when the thresholds were not met (key cap hit or no frame left to pin).</summary>
    public bool WithinTolerance { get; init; }
}

/// <summary>
/// Keyframe reduction of dense clips against a weighted rotation/position error bound.
/// </summary>
public static class KeyframeReducer
{
    // Legacy 3-axis fields are rounded to these decimal places when a reduced key is
    // committed.
    private const int RotationDecimals = 3;
    private const int PositionDecimals = 5;

    /// <summary>
    /// Thin <paramref name="dense"/> down to the fewest keys that reproduce it within
    /// <paramref name="settings"/>' thresholds.
    /// </summary>
    /// <remarks>
    /// Greedy worst-residual insertion: start from the first frame and either the last
    /// independent frame or, for a loop, its midpoint, then repeatedly sample the candidate,
    /// measure which frames it still gets wrong against the reference — in the weighted
    /// rotation-or-position sense the thresholds define — and pin the single worst
    /// non-knot frame as a new key. Stop as soon as no frame exceeds tolerance, at
    /// <see cref="ClipReductionSettings.MaxStancesPerClip"/> keys, or when no frame is
    /// left to pin. Every candidate keeps keys at exactly the dense frame times, joined by
    /// linear phases.
    /// </remarks>
    public static ReducedClip Reduce(
        IReadOnlyList<BoneDefinition> bones,
        DenseClip dense,
        ClipReductionSettings settings)
    {
        ArgumentNullException.ThrowIfNull(bones);
        ArgumentNullException.ThrowIfNull(dense);
        // A null settings argument means the defaults, not an error.
        settings ??= new ClipReductionSettings();

        var frameCount = dense.FrameCount;

        // Last frame that is free to be a knot. A looping clip's closing frame
        // duplicates frame 0 (closed-sample convention), so the seam is spanned by
        // frames [0..frameCount−2] with frame 0 doubling as its second endpoint;
        // everything after it is not independent motion and may never be pinned.
        var lastKnotFrame = dense.Loop ? frameCount - 2 : frameCount - 1;

        // Fewer than two frames, or a loop of two frames, leaves no second independent knot. The
        // result is frame 0 alone, reported as exact.
        if (frameCount < 2 || lastKnotFrame < 1)
        {
            // Nothing worth reducing — collapse to a single static stance.
            var frames = new List<int> { 0 };
            var only = Build(dense, frames);
            return new ReducedClip
            {
                Clip = only.Clip,
                StanceNames = only.Names,
                Stances = only.Stances,
                MaxRotationErrorDeg = 0f,
                MaxPositionErrorM = 0f,
                WithinTolerance = true
            };
        }

        // Measured against the candidate keyed at every independent frame rather than the
        // raw source: that candidate carries the same rounding every reduced key does, so
        // the rounding itself never shows up as error.
        var reference = SampleCandidate(bones, dense, Enumerable.Range(0, lastKnotFrame + 1).ToList());

        // A loop's second knot sits at the midpoint, because its far end is frame 0 again. For
        // example, 31 frames give lastKnotFrame 29 and knots {0, 14}. Max(1, …) keeps the two
        // knots apart when lastKnotFrame is 1.
        var knots = dense.Loop
            ? new List<int> { 0, System.Math.Max(1, lastKnotFrame / 2) }
            : new List<int> { 0, lastKnotFrame };
        // Removes a duplicate if both starting knots land on the same frame, which keeps Build's
        // intervals positive.
        knots = knots.Distinct().OrderBy(k => k).ToList();

        // At least two keys are always allowed, since the starting set already has two.
        var cap = System.Math.Max(2, settings.MaxStancesPerClip);
        var built = Build(dense, knots);
        var maxRot = 0f;
        var maxPos = 0f;

        while (true)
        {
            var candidate = SampleCandidate(bones, dense, knots);
            var profile = Compare(reference, candidate, settings);
            maxRot = profile.MaxRotationDeg;
            maxPos = profile.MaxPositionM;
            // Rebuilt from the current knot set so the returned clip matches the measured error.
            // The candidate sampling builds its own copy.
            built = Build(dense, knots);

            // Stopping at the cap still returns the best clip so far. WithinTolerance reports
            // whether the thresholds were actually met.
            if ((maxRot <= settings.MaxRotationErrorDeg && maxPos <= settings.MaxPositionErrorM)
                || knots.Count >= cap)
            {
                return new ReducedClip
                {
                    Clip = built.Clip,
                    StanceNames = built.Names,
                    Stances = built.Stances,
                    MaxRotationErrorDeg = maxRot,
                    MaxPositionErrorM = maxPos,
                    WithinTolerance = maxRot <= settings.MaxRotationErrorDeg
                                      && maxPos <= settings.MaxPositionErrorM
                };
            }

            // Only one knot is added per pass, so every iteration re-samples the whole candidate.
            // The cost grows with the number of keys multiplied by the sampling cost.
            var worst = PickKnot(profile.FrameScore, knots, dense, lastKnotFrame);
            if (worst < 0)
            {
                break; // No non-knot frame left to pin.
            }

            // Build derives its phase intervals from consecutive differences, so the knots must
            // stay sorted.
            knots.Add(worst);
            knots.Sort();
        }

        return new ReducedClip
        {
            Clip = built.Clip,
            StanceNames = built.Names,
            Stances = built.Stances,
            MaxRotationErrorDeg = maxRot,
            MaxPositionErrorM = maxPos,
            WithinTolerance = false
        };
    }

    /// <summary>
    /// Maps a sampled frame index back to the dense-clip index it coincides with: one for
    /// one for a looping clip, shifted back by one for a non-looping clip, clamped to the
    /// dense clip's frame range.
    /// </summary>
    private static int DenseIndexOf(int sampledFrame, DenseClip dense)
        => dense.Loop
            ? System.Math.Clamp(sampledFrame, 0, dense.FrameCount - 1)
            : System.Math.Clamp(sampledFrame - 1, 0, dense.FrameCount - 1);

    /// <summary>
    /// Index of the worst-scoring sampled frame that is neither an existing knot nor
    /// beyond the reducible range, or -1 when no such frame exists.
    /// </summary>
    private static int PickKnot(float[] frameScore, List<int> knots, DenseClip dense, int lastKnotFrame)
    {
        var knotSet = new HashSet<int>(knots);
        int worstIndex = -1;
        // Starting from zero means a frame that is already exact is never picked. If every free
        // frame scores 0, the result is -1 and the loop stops.
        float worstScore = 0f;
        for (var f = 0; f < frameScore.Length; f++)
        {
            var denseIndex = DenseIndexOf(f, dense);
            // This bound keeps a looping clip's closing duplicate of frame 0 from ever
            // becoming a knot.
            if (denseIndex < 0 || denseIndex > lastKnotFrame || knotSet.Contains(denseIndex))
            {
                continue;
            }

            if (frameScore[f] > worstScore)
            {
                worstScore = frameScore[f];
                // The knot is recorded as a dense index, not a sampled one, so a knot always names
                // a dense frame.
                worstIndex = denseIndex;
            }
        }

        return worstIndex;
    }

    private sealed class BuiltClip
    {
        public required ClipData Clip { get; init; }
        public required List<string> Names { get; init; }
        public required Dictionary<string, StanceData> Stances { get; init; }
    }

    /// <summary>
    /// Turns a set of knot frame indices into concrete stances plus a clip whose
    /// normalized phase fractions reproduce each knot's spacing.
    /// </summary>
    private static BuiltClip Build(DenseClip dense, List<int> knots)
    {
        var names = new List<string>(knots.Count);
        var stances = new Dictionary<string, StanceData>(StringComparer.Ordinal);

        for (var k = 0; k < knots.Count; k++)
        {
            // Names are positional, such as "Walk_k00" and "Walk_k01", so they are renumbered on
            // every rebuild. A stance name does not stay bound to a frame.
            var name = $"{dense.ClipName}_k{k.ToString("00", CultureInfo.InvariantCulture)}";
            names.Add(name);
            stances[name] = StanceAt(dense, knots[k]);
        }

        var clip = new ClipData
        {
            Loop = dense.Loop,
            TotalDur = dense.TotalDur,
            Phases = []
        };

        // (stance, interval-fraction) pairs — fractions are raw frame intervals here and
        // normalized once at the end. A looping clip ends with a wrap-around phase back
        // into keyframe 0, so the clip closes on itself. A non-looping clip starts with
        // a unit phase on its first keyframe.
        var segments = new List<(string Stance, float Interval)>();
        if (knots.Count == 1)
        {
            // A single knot plays as one phase covering the whole clip.
            segments.Add((names[0], 1f));
        }
        else
        {
            if (!dense.Loop)
            {
                segments.Add((names[0], 1f)); // The implicit start stance's unit segment.
            }

            for (var k = 1; k < knots.Count; k++)
            {
                // Each phase is as long as the frame gap to the previous knot. For example, knots
                // {0, 10, 25} give intervals 10 and 15.
                segments.Add((names[k], knots[k] - knots[k - 1]));
            }

            if (dense.Loop)
            {
                // The wrap interval from the last knot back to the closing frame.
                segments.Add((names[0], dense.FrameCount - 1 - knots[knots.Count - 1]));
            }
        }

        var totalInterval = segments.Sum(s => s.Interval);
        foreach (var (stance, interval) in segments)
        {
            clip.Phases.Add(new PhaseData
            {
                Stance = stance,
                Fraction = totalInterval > 0f ? interval / totalInterval : 1f,
                Ease = "linear"
            });
        }

        // Float division leaves the last fraction a rounding error away from exactly
        // closing; trim it so the final phase ends on 1 rather than 0.99999994.
        NormalizeFractions(clip);

        return new BuiltClip { Clip = clip, Names = names, Stances = stances };
    }

    private static void NormalizeFractions(ClipData clip)
    {
        if (clip.Phases.Count == 0)
        {
            return;
        }

        var runningSum = 0f;
        for (var i = 0; i < clip.Phases.Count - 1; i++)
        {
            runningSum += clip.Phases[i].Fraction;
        }

        // The floor of 0.001 keeps the final phase positive even if the earlier fractions already
        // sum to 1 or more.
        clip.Phases[^1].Fraction = MathF.Max(1f - runningSum, 0.001f);
    }

    /// <summary>
    /// Writes one dense frame's joint poses as a stance in the D3 layout, rounding each
    /// rotation field and position delta to the fixed decimal places above.
    /// </summary>
    private static StanceData StanceAt(DenseClip dense, int frame)
    {
        var stance = new StanceData();
        foreach (var track in dense.Tracks)
        {
            // Stored in the current XYZ readback, not the legacy convention. Rounding happens
            // here, which is why the reference is built through this same path.
            var (rx, ry, rz) = LegacyEulerCompat.ExtractXyzDegrees(track.Rotation[frame]);
            var pose = new BoneRotation3D
            {
                Rx = MathF.Round(rx, RotationDecimals),
                Ry = MathF.Round(ry, RotationDecimals),
                Rz = MathF.Round(rz, RotationDecimals)
            };

            // A track without a position channel leaves the pose's position fields unset, so the
            // bind rest is used.
            if (track.PositionDelta is not null)
            {
                var delta = track.PositionDelta[frame];
                pose.Px = MathF.Round(delta.X, PositionDecimals);
                pose.Py = MathF.Round(delta.Y, PositionDecimals);
                pose.Pz = MathF.Round(delta.Z, PositionDecimals);
            }

            stance.D3[track.BoneName] = pose;
        }

        return stance;
    }

    /// <summary>
    /// Builds a throwaway project holding copies of the bones and the candidate clip, and
    /// samples one cycle of it at the dense clip's rate.
    /// </summary>
    private static SampledClip SampleCandidate(
        IReadOnlyList<BoneDefinition> bones,
        DenseClip dense,
        List<int> knots)
    {
        var built = Build(dense, knots);
        var project = new ElvoLinProject
        {
            FormatVersion = 2,
            Bones = bones.Select(b => new BoneDefinition
            {
                Name = b.Name,
                Parent = b.Parent,
                Offset = [b.Offset[0], b.Offset[1], b.Offset[2]],
                RenderOrder = b.RenderOrder
            }).ToList(),
            Stances = built.Stances,
            Clips = { [dense.ClipName] = built.Clip }
        };

        // Sampled at the dense rate, so sampled frames line up with dense frames through
        // DenseIndexOf.
        return ClipSampler.Sample(project, dense.ClipName, dense.Fps, 1);
    }

    private sealed class ErrorProfile
    {
        public required float[] FrameScore { get; init; }
        public float MaxRotationDeg { get; init; }
        public float MaxPositionM { get; init; }
    }

    /// <summary>
    /// Per-frame residual of <paramref name="candidate"/> against <paramref name="reference"/>,
    /// plus the two absolute maxima. The per-frame score collapses rotation and position
    /// into one dimensionless number — the frame's worst joint error divided by that
    /// channel's own threshold, then max'd across channels — so "worst frame" means
    /// "furthest over tolerance in whichever sense the caller's settings define", not
    /// tuned to one channel.
    /// </summary>
    private static ErrorProfile Compare(SampledClip reference, SampledClip candidate, ClipReductionSettings settings)
    {
        // These floors prevent division by zero when a threshold is 0. A zero threshold makes any
        // error dominate the score.
        var rotThreshold = MathF.Max(settings.MaxRotationErrorDeg, 1e-4f);
        var posThreshold = MathF.Max(settings.MaxPositionErrorM, 1e-6f);

        // If the two samplings differ in length, only the frames they share are compared.
        var frameCount = System.Math.Min(reference.FrameCount, candidate.FrameCount);
        var frameScore = new float[frameCount];
        var maxRot = 0f;
        var maxPos = 0f;

        for (var f = 0; f < frameCount; f++)
        {
            var refBones = reference.Frames[f].Bones;
            var candBones = candidate.Frames[f].Bones;
            var boneCount = System.Math.Min(refBones.Count, candBones.Count);

            var frameRot = 0f;
            var framePos = 0f;
            for (var b = 0; b < boneCount; b++)
            {
                // Bones are paired by index, which relies on both projects listing them in the
                // same order.
                var rot = AngleDegrees(refBones[b].WorldRotation, candBones[b].WorldRotation);
                var pos = (refBones[b].WorldPosition - candBones[b].WorldPosition).Length();
                frameRot = MathF.Max(frameRot, rot);
                framePos = MathF.Max(framePos, pos);
            }

            maxRot = MathF.Max(maxRot, frameRot);
            maxPos = MathF.Max(maxPos, framePos);
            frameScore[f] = MathF.Max(frameRot / rotThreshold, framePos / posThreshold);
        }

        return new ErrorProfile { FrameScore = frameScore, MaxRotationDeg = maxRot, MaxPositionM = maxPos };
    }

    /// <summary>
    /// The magnitude of the rotation carrying <paramref name="a"/> onto <paramref name="b"/>.
    /// Taking |dot| first folds the two candidate representatives of one rotation (q and
    /// -q, same physical pose) into the same answer instead of reporting up to a full
    /// revolution of disagreement between them.
    /// </summary>
    internal static float AngleDegrees(QMath a, QMath b)
    {
        var dot = MathF.Abs(QMath.Dot(a.Normalized(), b.Normalized()));
        // The upper clamp stops Acos from returning NaN when float drift pushes |dot| a little
        // above 1.
        dot = System.Math.Clamp(dot, -1f, 1f);
        // Doubled because a quaternion encodes half the rotation angle. For example, |dot| =
        // 0.7071 gives about 90°.
        return 2f * MathF.Acos(dot) * (180f / MathF.PI);
    }
}
