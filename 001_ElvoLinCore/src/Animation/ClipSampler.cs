/*
 * Records a clip as a list of poses at a fixed rate. It resolves the clip, builds a fresh skeleton
 * and compiled clip, plays them through a new AnimController, and after each step captures the
 * world pose, bone assets and fired events. Frame counts are capped at 4096 per sample, and large
 * time steps are split into sub-steps of at most 1/60 s. SampledClip and SampledFrame carry the
 * immutable results.
 */
using ElvoLin.Core.Math;
using ElvoLin.Core.Models;
using ElvoLin.Core.Validation;
using Quaternion = ElvoLin.Core.Math.Quaternion;
using Vec3 = ElvoLin.Core.Math.Vec3;

namespace ElvoLin.Core.Animation;

/// <summary>
/// Deterministically samples an existing clip through the engine pose pipeline without
/// mutating scene state: a fresh skeleton and controller are driven from phase zero.
/// </summary>
public static class ClipSampler
{
    private const int MaxRecordedFrames = 4096;
    private const float MaxAdvanceStep = 1f / 60f;

    public static SampledClip Sample(
        ElvoLinProject project,
        string clipName,
        int fps = 30,
        int cycles = 1)
    {
        ArgumentNullException.ThrowIfNull(project);

        // An unresolvable name or a null clip entry throws KeyNotFoundException; a compiled clip
        // without phases throws ArgumentException.
        if (!ProjectNameResolver.TryResolveClipName(project, clipName, out string? resolvedName) ||
            !project.Clips.TryGetValue(resolvedName!, out ClipData? clip) || clip == null)
            throw new KeyNotFoundException($"Clip '{clipName}' was not found in the project.");

        fps = System.Math.Clamp(fps, 1, 240);
        // A non-positive TotalDur is sampled as one second.
        float seconds = clip.TotalDur > 0f ? clip.TotalDur : 1f;
        var skeleton = SkeletonBuilder.BuildFromProject(project);
        var compiled = AnimClipCompiler.Compile(resolvedName!, project);
        if (compiled.Phases.Count == 0)
            throw new ArgumentException($"Clip '{resolvedName}' has no phases to sample.", nameof(clipName));

        // Only looping clips honor cycles; other clips record a single cycle.
        int cycleCount = compiled.Loop ? System.Math.Clamp(cycles, 1, MaxRecordedFrames) : 1;
        double idealDuration = System.Math.Round((double)fps * seconds);
        // Cycles are dropped until the frames fit in 4096, counting the frame at time zero: 30 fps
        // over 2 s gives 60 frames per cycle, and 100 cycles shrinks to 68 (4081 frames).
        int frameLimitPerCycle = idealDuration >= MaxRecordedFrames
            ? MaxRecordedFrames
            : System.Math.Max(1, (int)idealDuration);
        while (frameLimitPerCycle * cycleCount + 1 > MaxRecordedFrames && cycleCount > 1) cycleCount--;
        // If one cycle alone still overflows, as when the frame count is capped at 4096, it is cut
        // to 4095 frames per cycle.
        if (frameLimitPerCycle * cycleCount + 1 > MaxRecordedFrames)
            frameLimitPerCycle = System.Math.Max(1, (MaxRecordedFrames - 1) / cycleCount);

        // Frame spacing follows the rounded count, so 30 fps over 1.01 s gives 30 frames about
        // 0.0337 s apart.
        float step = seconds / frameLimitPerCycle;
        var controller = new AnimController(skeleton);
        controller.Play(compiled, seconds, clip.Events ?? new Dictionary<string, float>());
        // A looping clip is advanced through one full cycle before capture, so recording starts on
        // its second pass.
        if (compiled.Loop)
        {
            for (int frame = 0; frame < frameLimitPerCycle; frame++) Advance(controller, step);
        }

        var frames = new List<SampledFrame>(frameLimitPerCycle * cycleCount + 1)
        {
            CaptureFrame(skeleton, project, controller, 0f, seconds * cycleCount)
        };
        int totalFrames = frameLimitPerCycle * cycleCount;
        for (int frame = 1; frame <= totalFrames; frame++)
        {
            Advance(controller, step);
            // Sample time is measured from the first captured frame, so it leaves out that
            // pre-roll.
            float sampleSeconds = frame * step;
            frames.Add(CaptureFrame(skeleton, project, controller, sampleSeconds, seconds * cycleCount));
        }

        return new SampledClip(resolvedName!, fps, seconds, compiled.Loop, cycleCount, CollectBoneNames(skeleton), frames);
    }

    private static void Advance(AnimController controller, float dt)
    {
        if (dt <= MaxAdvanceStep)
        {
            controller.Update(dt);
            return;
        }

        // A 0.025 s step becomes two sub-steps of 0.0125 s; the sub-step count is capped at 4096.
        double subStepCount = System.Math.Ceiling(dt / MaxAdvanceStep);
        int subSteps = subStepCount >= MaxRecordedFrames ? MaxRecordedFrames : (int)subStepCount;
        float subStep = dt / subSteps;
        for (int step = 0; step < subSteps; step++) controller.Update(subStep);
    }

    private static SampledFrame CaptureFrame(
        Skeleton skeleton,
        ElvoLinProject project,
        AnimController controller,
        float seconds,
        float totalSeconds)
    {
        // Bone assets follow the controller's active target stance at this moment, and the
        // normalized time divides by the length of all recorded cycles.
        EnginePoseFrame pose = EnginePoseFrameBuilder.Build(skeleton, project, controller.CurrentState);
        return new SampledFrame(
            totalSeconds > 0f ? System.Math.Clamp(seconds / totalSeconds, 0f, 1f) : 0f,
            seconds,
            pose.Bones,
            pose.BoneAssets,
            controller.CurrentState.FiredEvents ?? Array.Empty<string>());
    }

    private static IReadOnlyList<string> CollectBoneNames(Skeleton skeleton)
    {
        var names = new List<string>();
        foreach (Bone bone in skeleton.Bones) names.Add(bone.Name);
        return names;
    }
}

/// <summary>Immutable animation timeline for one named clip.</summary>
public sealed class SampledClip
{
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

    public string ClipName { get; }
    public int Fps { get; }
    public float Duration { get; }
    public bool Loop { get; }
    public int RecordedCycles { get; }
    /// <summary>
    /// Includes the frame at time zero, so it equals frames per cycle times cycles, plus one.
    /// </summary>
    public int FrameCount => Frames.Count;
    public IReadOnlyList<string> BoneNames { get; }
    public IReadOnlyList<SampledFrame> Frames { get; }
}

/// <summary>A stable pose submitted to engine-side preview or validation bridges.</summary>
public sealed class SampledFrame
{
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

    public float NormalizedTime { get; }
    public float Seconds { get; }
    public IReadOnlyList<BonePoseSnapshot> Bones { get; }
    public IReadOnlyDictionary<string, BoneAssetBinding> Assets { get; }
    public IReadOnlyList<string> FiredEvents { get; }
}
