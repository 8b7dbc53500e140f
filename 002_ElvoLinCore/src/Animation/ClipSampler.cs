using ElvoLin.Core.Models;
using ElvoLin.Core.Validation;

namespace ElvoLin.Core.Animation;

public static class ClipSampler
{
    /// <summary>
    /// Hard ceiling on captures per sampled clip. It also bounds the slice count of a single
    /// advance.
    /// </summary>
    private const int MaxRecordedFrames = 4096;
    /// <summary>
    /// The controller is never stepped by more than 1/60 in one update, so low fps still fires
    /// events and blends in small steps.
    /// </summary>
    private const float MaxAdvanceStep = 1f / 60f;

    public static SampledClip Sample(ElvoLinProject project, string clipName, int fps = 30, int cycles = 1)
        => Sample(project, clipName, fps, cycles, null, 1);

    /// <summary>
    /// Records the runtime pose at a fixed cadence. Looping clips are run through one full cycle before the first
    /// capture; the frame count is the per-cycle span times the recorded cycles plus one. An explicit
    /// <c>initialStance</c> is applied to the skeleton before playback starts.
    /// </summary>
    /// <param name="cycles">Loop repetitions, capped so the correct per-cycle frame count still fits below the bake's hard ceiling.</param>
    /// <param name="phaseDivisions">
    /// For looping clips, when greater than one, the per-cycle frame count is rounded up to a multiple of this value so
    /// every evenly spaced phase (division i/N for i in 0..N-1) lands on an exact capture rather than a nearest-bin
    /// approximation.
    /// </param>
    public static SampledClip Sample(ElvoLinProject project, string clipName, int fps, int cycles, string? initialStance, int phaseDivisions)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Divisions outside 1..16 are rejected before any other work.
        if (phaseDivisions < 1 || phaseDivisions > 16) throw new ArgumentException("Sampling phase divisions must be 1..16.");

        if (!ProjectNameResolver.TryResolveClipName(project, clipName, out string resolvedClip) ||
            !project.Clips.TryGetValue(resolvedClip, out ClipData? clip) || clip == null)
            throw new KeyNotFoundException($"Clip '{clipName}' was not found in the project.");

        // Fps is clamped to 1..240. A clip with no positive duration is sampled as one second
        // long.
        fps = System.Math.Clamp(fps, 1, 240);
        float duration = clip.TotalDur > 0f ? clip.TotalDur : 1f;

        var skeleton = SkeletonBuilder.BuildFromProject(project);
        var animClip = AnimClipCompiler.Compile(resolvedClip, project);
        if (initialStance != null)
        {
            if (!ProjectNameResolver.TryResolveDictionaryKey(project.Stances, initialStance, out string resolvedStance))
                throw new ArgumentException("The explicit initial stance is not in the project.");
            foreach ((string boneName, BoneRotation3D authored) in project.Stances[resolvedStance].D3)
            {
                // Stance bones missing from the skeleton are skipped. The "origin" position is
                // absolute, other positions are added to the rest offset, and a stance entry with
                // no position resets the bone to its offset.
                if (skeleton[boneName] is Bone bone)
                    bone.ApplyPose(authored.ToQuaternion(), authored.HasPosition
                        ? boneName == "origin" ? authored.ToPosition() : bone.Offset + authored.ToPosition()
                        : null);
            }
        }
        // The compiled clip must have phases, checked only after the stance has been applied.
        if (animClip.Phases.Count == 0) throw new ArgumentException($"Clip '{resolvedClip}' has no phases to sample.", nameof(clipName));

        // One loop cycle is `fps x duration` frames deep and needs one extra closing capture. The repetition count
        // shrinks until every capture fits below the frame ceiling.
        int recordedCycles = animClip.Loop ? System.Math.Clamp(cycles, 1, MaxRecordedFrames) : 1;
        // One cycle spans fps times duration, rounded. Example: 30 fps over 1.5 s gives 45. With 4
        // phase divisions this rounds up to 48.
        double cycleFrames = System.Math.Round(fps * duration);
        int frameSpan = cycleFrames >= MaxRecordedFrames ? MaxRecordedFrames : System.Math.Max(1, (int)cycleFrames);
        // Force a whole-cycle split so each requested range is represented by an exact runtime capture rather than a
        // nearest-frame approximation.
        if (animClip.Loop && phaseDivisions > 1)
            frameSpan = System.Math.Max(phaseDivisions, ((frameSpan + phaseDivisions - 1) / phaseDivisions) * phaseDivisions);
        while (frameSpan * recordedCycles + 1 > MaxRecordedFrames && recordedCycles > 1) recordedCycles--;
        // This runs when even the kept cycles cannot fit. The span shrinks to fit the ceiling,
        // then rounds down to a multiple of the divisions. Example: one cycle of 4096 becomes
        // 4095, and with 4 divisions 4092.
        if (frameSpan * recordedCycles + 1 > MaxRecordedFrames)
        {
            frameSpan = System.Math.Max(1, (MaxRecordedFrames - 1) / recordedCycles);
            if (animClip.Loop && phaseDivisions > 1)
                frameSpan = System.Math.Max(phaseDivisions, (frameSpan / phaseDivisions) * phaseDivisions);
        }
        // Spacing follows the rounded span, not 1/fps. Example: 1.5 s over 48 frames gives 0.03125
        // s.
        float sampleInterval = duration / frameSpan;

        var controller = new AnimController(skeleton);
        // A clip without events plays with an empty event map.
        controller.Play(animClip, duration, clip.Events ?? new Dictionary<string, float>());

        // A looping clip is run through one full cycle before the first capture.
        if (animClip.Loop)
        {
            // Events fired during this warm-up cycle are not recorded.
            for (int i = 0; i < frameSpan; i++) Advance(controller, sampleInterval);
        }
        var frames = new List<SampledFrame>(frameSpan * recordedCycles + 1);
        // The first capture has normalized time 0 and no fired events.
        frames.Add(CaptureFrame(skeleton, project, controller, 0f, duration * recordedCycles, Array.Empty<string>()));
        var intervalEvents = new List<string>();
        int frameCount = frameSpan * recordedCycles;
        for (int frame = 1; frame <= frameCount; frame++)
        {
            // The list is reused between frames. ToArray gives each frame its own copy.
            intervalEvents.Clear();
            Advance(controller, sampleInterval, intervalEvents);
            // Time comes from the frame index, not a running sum, so float error does not build up
            // across thousands of frames.
            float seconds = frame * sampleInterval;
            frames.Add(CaptureFrame(skeleton, project, controller, seconds, duration * recordedCycles, intervalEvents.ToArray()));
        }

        return new SampledClip(resolvedClip, fps, duration, animClip.Loop, recordedCycles, CollectBoneNames(skeleton), frames);
    }

    /// <summary>
    /// Advances the sampling controller by <paramref name="dt"/> in slices no longer than the maximum advance step,
    /// collecting the events fired on each slice into the supplied list.
    /// </summary>
    private static void Advance(AnimController controller, float dt, List<string>? intervalEvents = null)
    {
        if (dt <= MaxAdvanceStep)
        {
            controller.Update(dt);
            // Fired events belong to the last update only, so they are collected after every
            // update.
            intervalEvents?.AddRange(controller.CurrentState.FiredEvents);
            return;
        }
        // Example: an interval of 1/24 needs ceil(2.5) = 3 slices of 1/72 each.
        double slices = System.Math.Ceiling(dt / MaxAdvanceStep);
        // The slice count is capped at the frame ceiling so an extreme interval cannot loop
        // without bound.
        int stepCount = slices >= MaxRecordedFrames ? MaxRecordedFrames : (int)slices;
        float sliceDt = dt / stepCount;
        for (int i = 0; i < stepCount; i++)
        {
            controller.Update(sliceDt);
            intervalEvents?.AddRange(controller.CurrentState.FiredEvents);
        }
    }

    private static SampledFrame CaptureFrame(
        Skeleton skeleton,
        ElvoLinProject project,
        AnimController controller,
        float seconds,
        float totalSeconds,
        IReadOnlyList<string> intervalEvents)
    {
        var frame = EnginePoseFrameBuilder.Build(skeleton, project, controller.CurrentState);
        // Normalized time is measured against the whole recording across all cycles and clamped to
        // [0,1]. A zero total gives 0.
        return new SampledFrame(totalSeconds > 0f ? System.Math.Clamp(seconds / totalSeconds, 0f, 1f) : 0f,
            seconds, frame.Bones, frame.BoneAssets, intervalEvents);
    }

    private static IReadOnlyList<string> CollectBoneNames(Skeleton skeleton)
    {
        var names = new List<string>();
        foreach (var bone in skeleton.Bones)
            names.Add(bone.Name);
        return names;
    }
}

public sealed class SampledClip
{
    public string ClipName { get; }
    public int Fps { get; }
    public float Duration { get; }
    public bool Loop { get; }
    /// <summary>Repetitions actually recorded. Clamped when <c>fps</c>, one-cycle duration, and cycle depth cannot all fit representably.</summary>
    public int RecordedCycles { get; }
    public int FrameCount => Frames.Count;
    public IReadOnlyList<string> BoneNames { get; }
    public IReadOnlyList<SampledFrame> Frames { get; }

    public SampledClip(
        string clipName,
        int fps,
        float duration,
        bool loop,
        int recordedCycles,
        IReadOnlyList<string> boneNames,
        IReadOnlyList<SampledFrame> frames)
    {
        ClipName = clipName;
        Fps = fps;
        Duration = duration;
        Loop = loop;
        RecordedCycles = recordedCycles;
        BoneNames = boneNames;
        Frames = frames;
    }
}

public sealed class SampledFrame
{
    public float NormalizedTime { get; }
    public float Seconds { get; }
    public IReadOnlyList<BonePoseSnapshot> Bones { get; }
    public IReadOnlyDictionary<string, BoneAssetBinding> Assets { get; }
    /// <summary>
    /// Keys fired while advancing to this recorded capture from its predecessor; the first recorded frame has none.
    /// </summary>
    public IReadOnlyList<string> FiredEvents { get; }

    public SampledFrame(
        float normalizedTime,
        float seconds,
        IReadOnlyList<BonePoseSnapshot> bones,
        IReadOnlyDictionary<string, BoneAssetBinding> assets,
        IReadOnlyList<string> firedEvents)
    {
        NormalizedTime = normalizedTime;
        Seconds = seconds;
        Bones = bones;
        Assets = assets;
        FiredEvents = firedEvents;
    }
}
