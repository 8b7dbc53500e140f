using ElvoLin.Core.Math;

namespace ElvoLin.Core.Animation;

/// <summary>Target local rotation of one bone and, when the stance sets one, its translation.</summary>
public sealed record BoneTarget(Quaternion Rotation, Vec3? Position);

/// <summary>
/// Where a controller's playback stands after a step: clip, time, phase, loop count, direction and
/// the kind of break in continuity the step made.
/// </summary>
public readonly struct PlaybackCursor
{
    public PlaybackCursor(
        bool isPlaying,
        string? clipName,
        float elapsedTime,
        float duration,
        float normalizedTime,
        int phaseIndex,
        int phaseCount,
        float phaseProgress,
        int loopCount,
        int direction,
        float speed,
        bool loops,
        PlaybackDiscontinuity discontinuity)
    {
        IsPlaying = isPlaying;
        ClipName = clipName;
        ElapsedTime = elapsedTime;
        Duration = duration;
        NormalizedTime = normalizedTime;
        PhaseIndex = phaseIndex;
        PhaseCount = phaseCount;
        PhaseProgress = phaseProgress;
        LoopCount = loopCount;
        Direction = direction;
        Speed = speed;
        Loops = loops;
        Discontinuity = discontinuity;
    }

    /// <summary>Nothing playing: no clip, zero time, speed 1.</summary>
    public static PlaybackCursor Idle => new(false, null, 0f, 0f, 0f, 0, 0, 0f, 0, 0, 1f, false, PlaybackDiscontinuity.None);

    public bool IsPlaying { get; }
    public string? ClipName { get; }
    public float ElapsedTime { get; }
    public float Duration { get; }
    public float NormalizedTime { get; }
    public int PhaseIndex { get; }
    public int PhaseCount { get; }
    public float PhaseProgress { get; }
    public int LoopCount { get; }
    public int Direction { get; }
    public float Speed { get; }
    public bool Loops { get; }
    public PlaybackDiscontinuity Discontinuity { get; }

    public PlaybackCursor WithDiscontinuity(PlaybackDiscontinuity discontinuity) => new(
        IsPlaying, ClipName, ElapsedTime, Duration, NormalizedTime, PhaseIndex, PhaseCount,
        PhaseProgress, LoopCount, Direction, Speed, Loops, discontinuity);
}

/// <summary>A controller's state after its last Update: clip, phase, crossfade and fired events.</summary>
public sealed class ResolvedPlaybackState
{
    public string? ClipName { get; set; }
    public bool Playing { get; set; }
    public bool Loop { get; set; }
    public float Duration { get; set; }
    public float NormalizedClipTime { get; set; }
    public int PhaseIndex { get; set; }
    public int PhaseCount { get; set; }
    public float PhaseProgress { get; set; }
    public string? ActiveTargetStance { get; set; }
    public bool IsCrossfading { get; set; }
    public string? CrossfadeFromStance { get; set; }
    public string? CrossfadeToStance { get; set; }
    public float CrossfadeProgress { get; set; }
    public string[] FiredEvents { get; set; } = [];
    public PlaybackCursor Cursor { get; set; } = PlaybackCursor.Idle;
}

/// <summary>An event fired on one channel ("base" or "overlay") of a layered controller.</summary>
public sealed class ResolvedAnimEvent
{
    public string ChannelName { get; init; } = "";
    public string EventName { get; init; } = "";
}

/// <summary>
/// Overlay request for a layered controller. Defaults: speed 1, full blend, Override mode, transition
/// 0.02 s, blend in 0.05 s and out 0.08 s, as the positional overload uses.
/// </summary>
public sealed class OverlayClipTargetOptions
{
    public string? ClipName { get; set; }
    public string? MaskName { get; set; }
    public OverlayBlendMode BlendMode { get; set; }
    public float PlaybackSpeed { get; set; } = 1f;
    public float BlendTarget { get; set; } = 1f;
    public float TransitionDuration { get; set; } = 0.02f;
    public float BlendInDuration { get; set; } = 0.05f;
    public float BlendOutDuration { get; set; } = 0.08f;
    public bool ForceReplay { get; set; }
    public int ReplayToken { get; set; }
    public float StartElapsedSeconds { get; set; }
}
