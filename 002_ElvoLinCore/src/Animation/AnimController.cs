using Quaternion = ElvoLin.Core.Math.Quaternion;
using Vec3 = ElvoLin.Core.Math.Vec3;

namespace ElvoLin.Core.Animation;

/// <summary>
/// Drives a multi-phase <see cref="AnimClip"/> at a fixed timestep with frame accumulation
/// and optional loop / reverse playback.
///
/// The controller manipulates a target <see cref="Skeleton"/> directly — it slerps each
/// bone's local rotation from the pose captured at phase start toward the active phase's
/// target quaternion using eased t, and stores the result via <see cref="Bone.ApplyPose"/>.
/// Positions are lerped toward the target position when a bone target carries one;
/// otherwise they settle back toward the bone's rest offset.
/// </summary>
public sealed class AnimController
{
    /// <summary>
    /// One fixed step is about 0.0167 s. With MaxAccumulator at 0.1 s, a single Update runs at most
    /// six fixed steps in either direction.
    /// </summary>
    private const float FixedDt = 1f / 60f;
    /// <summary>
    /// Step skips phases shorter than 1 ms without interpolating toward their pose.
    /// </summary>
    private const float MinPhaseDuration = 0.001f;
    /// <summary>
    /// A phase ends once it is within 0.1 ms of its duration, so float drift cannot leave a
    /// near-zero tail step.
    /// </summary>
    private const float PhaseEndEpsilon = 0.0001f;
    private const float MaxAccumulator = 0.1f;

    private readonly Skeleton _skeleton;
    /// <summary>
    /// _firedEvents prevents repeats within one loop iteration. _firedEventsThisUpdate lists only
    /// the events raised by the latest Update and is copied into CurrentState.
    /// </summary>
    private readonly HashSet<string> _firedEvents = new();
    private readonly List<string> _firedEventsThisUpdate = new();

    private AnimClip? _clip;
    private int _phaseIndex;
    private float _phaseElapsed;
    private float _duration;
    private float _direction = 1f;
    private float _accumulator;
    /// <summary>
    /// While set, PhaseProgress and the cursor report zero elapsed. It is cleared by the first
    /// Update that finds a clip playing.
    /// </summary>
    private bool _justStarted;
    private IReadOnlyDictionary<string, BoneTarget>? _targetPose;
    private Dictionary<string, float>? _events;

    private Dictionary<string, BoneTarget> _startPose = new();
    private readonly Dictionary<int, Dictionary<string, BoneTarget>> _phaseStartPoses = new();
    private bool _crossfading;
    private float _crossfadeDuration;
    private float _crossfadeElapsed;
    private Dictionary<string, BoneTarget> _crossfadeFrom = new();
    private string? _crossfadeFromStanceName;
    private int _loopCount;
    private PlaybackCursor _cursor = PlaybackCursor.Idle;
    /// <summary>
    /// Loop, completion and hitch flags are written only while this is None, so an earlier flag
    /// wins. Update resets it to None on exit.
    /// </summary>
    private PlaybackDiscontinuity _pendingDiscontinuity;

    public AnimController(Skeleton skeleton)
    {
        _skeleton = skeleton;
    }

    /// <summary>True while a clip is currently playing.</summary>
    public bool Playing { get; private set; }

    public float Speed { get; set; } = 1f;

    public PlaybackCursor Cursor => _cursor;

    public ResolvedPlaybackState CurrentState { get; private set; } = new();

    /// <summary>Fires when playback crosses an event timestamp; each event fires once per loop iteration.</summary>
    public Action<string>? OnAnimEvent { get; set; }

    /// <summary>Fires once when a non-looping clip reaches its end.</summary>
    public Action<string>? OnClipComplete { get; set; }

    /// <summary>
    /// Starts playing <paramref name="clip"/> over <paramref name="duration"/> seconds.
    /// Safe to call while another clip is playing — the previous playback is replaced.
    /// </summary>
    public void Play(AnimClip clip, float duration)
    {
        _clip = clip;
        _duration = duration;
        _phaseIndex = 0;
        _phaseElapsed = 0f;
        _accumulator = 0f;
        _justStarted = true;
        _direction = 1f;
        _crossfading = false;
        _crossfadeFromStanceName = null;
        Playing = true;
        _firedEvents.Clear();
        _firedEventsThisUpdate.Clear();
        // Events are cleared here; the overload that takes events assigns them after this call.
        _events = null;
        _loopCount = 0;
        _pendingDiscontinuity = PlaybackDiscontinuity.Started;
        _phaseStartPoses.Clear();
        // The first phase eases from whatever pose the skeleton holds now, because ApplyPhase
        // snapshots it as the start pose.
        ApplyPhase();
        UpdateCurrentState();
    }

    /// <param name="events">
    /// Optional timeline event timestamps (0..1 normalized clip time) keyed by event name.
    /// </param>
    public void Play(AnimClip clip, float duration, Dictionary<string, float> events)
    {
        Play(clip, duration);
        _events = events;
    }

    /// <summary>Reverses playback direction. Useful for ping-pong effects.</summary>
    public void Reverse()
    {
        // Only the sign flips. Any leftover accumulator is worked off by the reversed time before
        // steps run the other way.
        _direction = -_direction;
        _pendingDiscontinuity = PlaybackDiscontinuity.Reversed;
    }

    /// <summary>
    /// Crossfades from the current pose into the first phase of <paramref name="next"/> over
    /// <paramref name="transitionDuration"/> seconds before resuming the new timeline.
    /// </summary>
    public void Crossfade(AnimClip next, float nextDuration, float transitionDuration, Dictionary<string, float>? events = null)
    {
        // The crossfade source is the pose at call time. It is captured before the new clip's
        // ApplyPhase snapshots the same pose as its start pose.
        _crossfadeFrom = new Dictionary<string, BoneTarget>();
        foreach (var bone in _skeleton.Bones)
        {
            _crossfadeFrom[bone.Name] = new BoneTarget(bone.LocalRotation, bone.LocalPosition);
        }

        // Read before _clip is replaced, so it names the outgoing clip's current stance.
        _crossfadeFromStanceName = GetCurrentTargetStanceName();
        _crossfadeDuration = transitionDuration;
        _crossfadeElapsed = 0f;
        _crossfading = true;

        Playing = true;
        _clip = next;
        _duration = nextDuration;
        _phaseIndex = 0;
        _phaseElapsed = 0f;
        _accumulator = 0f;
        _direction = 1f;
        _firedEvents.Clear();
        _firedEventsThisUpdate.Clear();
        _events = events;
        _loopCount = 0;
        _pendingDiscontinuity = PlaybackDiscontinuity.Crossfaded;
        _phaseStartPoses.Clear();

        // Initialize pose targets before the first crossfade blend update.
        ApplyPhase();
        UpdateCurrentState();
    }

    /// <summary>
    /// Crossfades into a clip but starts the new timeline at <paramref name="startElapsed"/> seconds.
    /// Lets callers enter a clip mid-timeline without restarting it at its first phase.
    /// </summary>
    public void CrossfadeAtTime(AnimClip next, float nextDuration, float transitionDuration, float startElapsed, Dictionary<string, float>? events = null)
    {
        Crossfade(next, nextDuration, transitionDuration, events);
        if (startElapsed <= 0f)
        {
            return;
        }

        // Fast-forward the new timeline without accumulating that jump into crossfade elapsed.
        var crossfadeElapsedCache = _crossfadeElapsed;
        var isCrossfading = _crossfading;
        _crossfading = false;

        // Speed is forced to 1 so startElapsed counts timeline seconds. The jump is fed in chunks
        // of at most MaxAccumulator; for example, 0.25 s becomes 0.1, 0.1 and 0.05.
        var cachedSpeed = Speed;
        Speed = 1f;
        var remaining = startElapsed;
        while (remaining > 0f && Playing && _clip != null)
        {
            var step = MathF.Min(MaxAccumulator, remaining);
            AdvanceTimeline(step);
            remaining -= step;
        }
        // Poses the skeleton at the fast-forwarded time, including the leftover accumulator.
        ApplyPreviewPose();
        Speed = cachedSpeed;

        _crossfading = isCrossfading && Playing && _clip != null;
        _crossfadeElapsed = crossfadeElapsedCache;

        if (_crossfading)
        {
            // A blend of 0 writes the captured source pose back onto the bones, so the
            // fast-forwarded pose is not shown before the crossfade advances.
            ApplyCrossfadeBlend(0f);
        }

        // Nothing crossed during the fast-forward counts, because loop count and fired events
        // restart here. Crossfaded is not Started, so an event exactly at the entry time will not
        // fire.
        _loopCount = 0;
        _firedEvents.Clear();
        _firedEventsThisUpdate.Clear();
        _pendingDiscontinuity = PlaybackDiscontinuity.Crossfaded;
        UpdateCurrentState();
    }

    /// <summary>
    /// Progress through the current phase, in the closed range <c>0..1</c>.
    /// </summary>
    public float PhaseProgress
    {
        get
        {
            if (_justStarted || _clip == null)
            {
                return 0f;
            }

            var phase = GetCurrentPhaseDuration();
            // Includes the unconsumed accumulator, matching the pose shown by ApplyPreviewPose.
            return phase > 0f ? MathF.Min(GetPreviewPhaseElapsed(phase) / phase, 1f) : 0f;
        }
    }

    /// <summary>Index of the currently active phase in <see cref="AnimClip.Phases"/>.</summary>
    public int CurrentPhaseIndex => _phaseIndex;

    /// <summary>
    /// Advances the controller by <paramref name="dt"/> seconds. Frame accumulation means
    /// the underlying timeline still steps in fixed <see cref="FixedDt"/>-second increments,
    /// which keeps playback deterministic across slow/fast frames.
    /// </summary>
    public void Update(float dt)
    {
        // The finally clears the discontinuity even if a callback throws, so a flag never carries
        // into the next Update.
        try
        {
            UpdateCore(dt);
        }
        finally
        {
            _pendingDiscontinuity = PlaybackDiscontinuity.None;
        }
    }

    private void UpdateCore(float dt)
    {
        _firedEventsThisUpdate.Clear();

        if (!Playing || _clip == null)
        {
            UpdateCurrentState();
            return;
        }

        _justStarted = false;
        // Events are swept from the cursor published by the previous Update to the one reached
        // now.
        var previousCursor = _cursor;

        AdvanceTimeline(dt);

        if (!Playing || _clip == null)
        {
            // Clip finished: keep the settled pose from the timeline and drop any crossfade.
            _crossfading = false;
            _crossfadeFrom.Clear();
            _crossfadeFromStanceName = null;
            // An earlier flag from this Update, such as Looped, takes precedence over Completed.
            if (_pendingDiscontinuity == PlaybackDiscontinuity.None)
            {
                _pendingDiscontinuity = PlaybackDiscontinuity.Completed;
            }
            var completedCursor = ResolveCursor();
            SweepEvents(previousCursor, completedCursor);
            UpdateCurrentState();
            return;
        }

        ApplyPreviewPose();
        var timelineCursor = ResolveCursor();
        SweepEvents(previousCursor, timelineCursor);

        if (!_crossfading)
        {
            UpdateCurrentState();
            return;
        }

        // Crossfade time uses raw dt, so the transition length ignores Speed and direction.
        _crossfadeElapsed += dt;
        if (_crossfadeDuration <= 0f || _crossfadeElapsed >= _crossfadeDuration)
        {
            _crossfading = false;
            _crossfadeElapsed = MathF.Max(0f, _crossfadeDuration);
            _crossfadeFrom.Clear();
            _crossfadeFromStanceName = null;
            UpdateCurrentState();
            return;
        }

        // For example, 0.05 s into a 0.2 s crossfade blends 25% toward the timeline pose.
        var blendT = _crossfadeElapsed / _crossfadeDuration;
        // This must follow ApplyPreviewPose, because the blend reads the bones' freshly
        // interpolated pose as its target.
        ApplyCrossfadeBlend(blendT);
        UpdateCurrentState();
    }

    private void AdvanceTimeline(float dt)
    {
        // Accumulator integrates wall-clock time scaled by direction. Clamp to ±MaxAccumulator so a long hitch
        // (debugger, GC pause) does not replay many phase steps in one frame.
        var unclampedAcc = _accumulator + dt * Speed * _direction;
        // For example, dt of 0.5 s at Speed 1 clamps to 0.1 s and flags HitchClamped, unless
        // another discontinuity is already pending.
        _accumulator = System.Math.Clamp(unclampedAcc, -MaxAccumulator, MaxAccumulator);
        if (MathF.Abs(unclampedAcc - _accumulator) > 0.000001f && _pendingDiscontinuity == PlaybackDiscontinuity.None)
        {
            _pendingDiscontinuity = PlaybackDiscontinuity.HitchClamped;
        }

        while (_accumulator >= FixedDt)
        {
            _accumulator -= FixedDt;
            Step(FixedDt, 1);
            if (!Playing || _clip == null)
            {
                _accumulator = 0f;
                return;
            }
        }

        while (_accumulator <= -FixedDt)
        {
            _accumulator += FixedDt;
            Step(FixedDt, -1);
            if (!Playing || _clip == null)
            {
                _accumulator = 0f;
                return;
            }
        }

        // Leftover accumulator may already reach the end of the current phase; advance phases here.
        var guard = 0;
        // The guard allows at most Phases.Count + 1 passes, so a chain of zero-length phases
        // cannot spin forever. This pass handles forward time only.
        while (Playing && _clip != null && _accumulator > 0f && guard++ <= _clip.Phases.Count)
        {
            var phaseDur = GetCurrentPhaseDuration();
            var remaining = phaseDur - _phaseElapsed;
            // Stops while the leftover falls short of the phase end; the small slack treats a
            // near-exact match as reaching it.
            if (remaining > _accumulator + 0.0000001f)
            {
                break;
            }

            if (remaining <= 0f)
            {
                // The phase is already complete, so move on without consuming accumulator.
                NextPhase();
            }
            else
            {
                // Finish the phase exactly and take that time from the accumulator.
                _accumulator = MathF.Max(0f, _accumulator - remaining);
                Step(remaining, 1);
                if (!Playing)
                {
                    _accumulator = 0f;
                }
            }
        }
    }

    private void ApplyPreviewPose()
    {
        if (_clip == null)
        {
            return;
        }

        var phaseDur = GetCurrentPhaseDuration();
        if (phaseDur < MinPhaseDuration)
        {
            return;
        }

        var previewElapsed = GetPreviewPhaseElapsed(phaseDur);
        // The preview shows the fractional time still in the accumulator without committing it to
        // _phaseElapsed, so the pose moves smoothly between fixed steps.
        var t = System.Math.Clamp(previewElapsed / phaseDur, 0f, 1f);
        var phase = _clip.Phases[_phaseIndex];
        var easedT = phase.Ease(t);
        Interpolate(easedT);
    }

    private float GetCurrentPhaseDuration()
    {
        if (_clip == null)
        {
            return 0f;
        }

        // For example, Fraction 0.25 of a 2 s clip gives a 0.5 s phase.
        return _clip.Phases[_phaseIndex].Fraction * _duration;
    }

    private float GetPreviewPhaseElapsed(float phaseDuration)
    {
        // A negative accumulator during reverse playback pulls the preview backward.
        return System.Math.Clamp(_phaseElapsed + _accumulator, 0f, phaseDuration);
    }

    private void ApplyCrossfadeBlend(float t)
    {
        var blendT = System.Math.Clamp(t, 0f, 1f);
        foreach (var bone in _skeleton.Bones)
        {
            // A bone missing from the snapshot blends from its current pose and so stays put. The
            // target is whatever pose the timeline just set.
            _crossfadeFrom.TryGetValue(bone.Name, out var fromTarget);
            var fromRot = fromTarget?.Rotation ?? bone.LocalRotation;
            var fromPos = fromTarget?.Position ?? bone.LocalPosition;
            var toRot = bone.LocalRotation;
            var toPos = bone.LocalPosition;

            var blendedRot = Quaternion.Slerp(fromRot, toRot, blendT);
            var blendedPos = Vec3.Lerp(fromPos, toPos, blendT);
            bone.ApplyPose(blendedRot, blendedPos);
        }
    }

    /// <summary>
    /// Sub-fixed-dt step. <paramref name="direction"/> is +1 or -1 to support Reverse().
    /// When phase elapsed reaches phase duration, advance via <see cref="NextPhase"/>;
    /// when it drops below zero, walk back with <see cref="PrevPhase"/>.
    /// </summary>
    private void Step(float dt, int direction)
    {
        if (_clip == null)
        {
            return;
        }

        var phase = _clip.Phases[_phaseIndex];
        var phaseDuration = phase.Fraction * _duration;
        if (phaseDuration < MinPhaseDuration)
        {
            // A forward skip resets elapsed so NextPhase carries no overflow. A backward skip
            // lands at the end of the previous phase.
            if (direction > 0)
            {
                _phaseElapsed = 0f;
                NextPhase();
            }
            else
            {
                PrevPhase();
            }

            return;
        }

        _phaseElapsed += dt * direction;

        if (direction > 0)
        {
            var t = System.Math.Clamp(_phaseElapsed / phaseDuration, 0f, 1f);
            var easedT = phase.Ease(t);
            Interpolate(easedT);

            // Carry the overflow forward: at 0.51 s in a 0.5 s phase, the next phase starts at
            // 0.01 s. Within PhaseEndEpsilon of the end, it starts at 0.
            if (_phaseElapsed >= phaseDuration - PhaseEndEpsilon)
            {
                var overflow = MathF.Max(_phaseElapsed - phaseDuration, 0f);
                _phaseElapsed = overflow;
                NextPhase();
            }
        }
        else
        {
            var t = System.Math.Clamp(_phaseElapsed / phaseDuration, 0f, 1f);
            var easedT = phase.Ease(t);
            Interpolate(easedT);

            if (_phaseElapsed <= 0f)
            {
                // Mirror of the forward overflow: at -0.01 s, the previous phase resumes 0.01 s
                // before its end.
                var overflow = -_phaseElapsed;
                PrevPhase();

                if (Playing && _clip != null)
                {
                    var prev = _clip.Phases[_phaseIndex];
                    _phaseElapsed = (prev.Fraction * _duration) - overflow;
                }
            }
        }
    }

    /// <summary>Advances to the next phase, wrapping or stopping at the end of the clip.</summary>
    private void NextPhase()
    {
        if (_clip == null)
        {
            return;
        }

        _phaseIndex++;
        if (_phaseIndex >= _clip.Phases.Count)
        {
            if (_clip.Loop)
            {
                _phaseIndex = 0;
                _firedEvents.Clear(); // Events re-arm on each loop iteration.
                // The loop count grows when wrapping forward and shrinks in PrevPhase, so it can
                // go negative. Event sweeps use only the difference.
                _loopCount++;
                if (_pendingDiscontinuity == PlaybackDiscontinuity.None)
                {
                    _pendingDiscontinuity = PlaybackDiscontinuity.Looped;
                }
            }
            else
            {
                // Stop on the last phase at full duration so the cursor reads normalized time 1.
                // Playing is already false when OnClipComplete runs, and reaching the start in
                // reverse raises no completion.
                _phaseIndex = System.Math.Max(_clip.Phases.Count - 1, 0);
                _phaseElapsed = GetCurrentPhaseDuration();
                Playing = false;
                OnClipComplete?.Invoke(_clip.Name);
                return;
            }
        }

        // ApplyPhase zeroes elapsed, so restore the overflow carried from the finished phase.
        var overflow = _phaseElapsed;
        ApplyPhase();
        _phaseElapsed = overflow;
    }

    /// <summary>Retreats to the previous phase, wrapping or stopping at the start of the clip.</summary>
    private void PrevPhase()
    {
        if (_clip == null)
        {
            return;
        }

        _phaseIndex--;
        if (_phaseIndex < 0)
        {
            if (_clip.Loop)
            {
                _phaseIndex = _clip.Phases.Count - 1;
                _firedEvents.Clear();
                _loopCount--;
                if (_pendingDiscontinuity == PlaybackDiscontinuity.None)
                {
                    _pendingDiscontinuity = PlaybackDiscontinuity.Looped;
                }
            }
            else
            {
                _phaseIndex = 0;
                _phaseElapsed = 0f;
                Playing = false;
                return;
            }
        }

        _phaseStartPoses.TryGetValue(_phaseIndex, out var recordedStart);
        ApplyPhase();
        if (recordedStart != null)
        {
            // Stepping back eases from the pose the phase started from, not its own end pose.
            _startPose = recordedStart;
            _phaseStartPoses[_phaseIndex] = recordedStart;
        }
        _phaseElapsed = _clip.Phases[_phaseIndex].Fraction * _duration;
    }

    /// <summary>Snapshots the start pose and resets <see cref="_phaseElapsed"/>.</summary>
    private void ApplyPhase()
    {
        if (_clip == null)
        {
            return;
        }

        // Each phase eases from the pose actually reached, not from the previous phase's target.
        _startPose = new Dictionary<string, BoneTarget>();
        foreach (var bone in _skeleton.Bones)
        {
            _startPose[bone.Name] = new BoneTarget(bone.LocalRotation, bone.LocalPosition);
        }

        _phaseStartPoses[_phaseIndex] = _startPose;
        var phase = _clip.Phases[_phaseIndex];
        _targetPose = phase.Pose;
        _phaseElapsed = 0f;
    }

    private PlaybackCursor ResolveCursor()
    {
        if (_clip == null || _clip.Phases.Count == 0)
        {
            return PlaybackCursor.Idle.WithDiscontinuity(_pendingDiscontinuity);
        }

        var phaseIndex = System.Math.Clamp(_phaseIndex, 0, _clip.Phases.Count - 1);
        var phaseDuration = _clip.Phases[phaseIndex].Fraction * _duration;
        var phaseElapsed = _justStarted ? 0f : System.Math.Clamp(_phaseElapsed + _accumulator, 0f, phaseDuration);
        var phaseProgress = phaseDuration > 0f ? System.Math.Clamp(phaseElapsed / phaseDuration, 0f, 1f) : 0f;

        var completedFraction = 0f;
        for (var i = 0; i < phaseIndex; i++)
        {
            completedFraction += _clip.Phases[i].Fraction;
        }

        // For example, with phases 0.25, 0.5 and 0.25, being 40% through phase 1 gives normalized
        // time 0.25 + 0.2 = 0.45.
        completedFraction += phaseProgress * _clip.Phases[phaseIndex].Fraction;
        completedFraction = System.Math.Clamp(completedFraction, 0f, 1f);

        // Direction reports 0 once playback stops.
        return new PlaybackCursor(
            Playing,
            _clip.Name,
            completedFraction * _duration,
            _duration,
            completedFraction,
            phaseIndex,
            _clip.Phases.Count,
            phaseProgress,
            _loopCount,
            Playing ? MathF.Sign(_direction == 0f ? 1f : _direction) : 0,
            Speed,
            _clip.Loop,
            _pendingDiscontinuity);
    }

    private void SweepEvents(in PlaybackCursor from, in PlaybackCursor to)
    {
        if (_events == null || _events.Count == 0 || _clip == null || _duration <= 0f)
        {
            return;
        }

        // A cursor pair that spans a clip change sweeps nothing, so events crossed in that Update
        // are not raised.
        if (!string.Equals(from.ClipName, to.ClipName, StringComparison.Ordinal))
        {
            return;
        }

        var start = from.NormalizedTime;
        var end = to.NormalizedTime;
        var loopSpan = to.LoopCount - from.LoopCount;
        // Only a fresh Play includes the start point, so an event at 0 fires on the first Update.
        var inclusiveStart = from.Discontinuity == PlaybackDiscontinuity.Started;
        foreach (var (evtName, evtTime) in _events)
        {
            if (_firedEvents.Contains(evtName))
            {
                continue;
            }

            if (!Crossed(start, end, evtTime, loopSpan, inclusiveStart))
            {
                continue;
            }

            // Only events in the iteration reached now count as fired for that iteration.
            if (loopSpan == 0 || (loopSpan > 0 ? evtTime <= end : evtTime >= end))
            {
                _firedEvents.Add(evtName);
            }
            _firedEventsThisUpdate.Add(evtName);
            OnAnimEvent?.Invoke(evtName);
        }
    }

    private static bool Crossed(float start, float end, float time, int loopSpan, bool inclusiveStart)
    {
        // When playback wrapped more than once, every event not yet fired in this iteration fires.
        if (loopSpan > 1 || loopSpan < -1)
        {
            return true;
        }

        // One forward wrap, e.g. from 0.9 to 0.1, fires events at or after 0.9 or at or before
        // 0.1. One reverse wrap below mirrors this.
        if (loopSpan > 0)
        {
            return time >= start || time <= end;
        }

        if (loopSpan < 0)
        {
            return time <= start || time >= end;
        }

        // Within the same iteration, an end below the start means reverse playback, which fires
        // times in [end, start).
        if (end >= start)
        {
            return inclusiveStart ? time >= start && time <= end : time > start && time <= end;
        }

        if (time >= end)
        {
            return inclusiveStart ? time <= start : time < start;
        }

        return false;
    }

    private string? GetCurrentTargetStanceName()
    {
        if (_clip == null || _clip.Phases.Count == 0)
        {
            return null;
        }

        var phaseIndex = System.Math.Clamp(_phaseIndex, 0, _clip.Phases.Count - 1);
        return _clip.Phases[phaseIndex].TargetStanceName;
    }

    private void UpdateCurrentState()
    {
        _cursor = ResolveCursor();

        if (_clip == null || _clip.Phases.Count == 0)
        {
            CurrentState = new ResolvedPlaybackState
            {
                Playing = Playing,
                Cursor = _cursor,
                FiredEvents = _firedEventsThisUpdate.ToArray(),
            };
            return;
        }

        var phaseIndex = System.Math.Clamp(_phaseIndex, 0, _clip.Phases.Count - 1);
        var phase = _clip.Phases[phaseIndex];
        // A zero or negative crossfade duration reports full blend.
        var blend = _crossfading
            ? (_crossfadeDuration <= 0f ? 1f : System.Math.Clamp(_crossfadeElapsed / _crossfadeDuration, 0f, 1f))
            : 0f;

        CurrentState = new ResolvedPlaybackState
        {
            Playing = Playing,
            ClipName = _clip.Name,
            Duration = _duration,
            Loop = _clip.Loop,
            PhaseIndex = phaseIndex,
            PhaseCount = _clip.Phases.Count,
            PhaseProgress = _cursor.PhaseProgress,
            NormalizedClipTime = _cursor.NormalizedTime,
            ActiveTargetStance = phase.TargetStanceName,
            IsCrossfading = _crossfading,
            CrossfadeProgress = blend,
            CrossfadeFromStance = _crossfading ? _crossfadeFromStanceName : null,
            CrossfadeToStance = _crossfading ? phase.TargetStanceName : null,
            Cursor = _cursor,
            FiredEvents = _firedEventsThisUpdate.ToArray(),
        };
    }

    /// <summary>
    /// Drives every bone from the pose captured in <see cref="ApplyPhase"/> toward the
    /// active phase's <see cref="_targetPose"/>, slerping rotation and lerping position.
    /// Bones absent from the target pose keep their snapshot rotation and settle back to
    /// their rest translation.
    /// </summary>
    private void Interpolate(float easedT)
    {
        if (_targetPose == null)
        {
            return;
        }

        foreach (var bone in _skeleton.Bones)
        {
            var name = bone.Name;
            _startPose.TryGetValue(name, out var from);
            var startRot = from?.Rotation ?? bone.LocalRotation;
            var startPos = from?.Position;

            _targetPose.TryGetValue(name, out var to);
            if (to != null)
            {
                var toRot = to.Rotation;
                var blendedRot = Quaternion.Slerp(startRot, toRot, easedT);

                Vec3? blendedPos = null;
                // A target position is lerped from the snapshot, or from the rest offset when the
                // snapshot has none. Without a target position, the bone settles back to its
                // offset.
                if (to.Position.HasValue)
                {
                    var toPos = ResolveTargetLocalPosition(bone, to);
                    if (startPos.HasValue)
                    {
                        blendedPos = Vec3.Lerp(startPos.Value, toPos, easedT);
                    }
                    else
                    {
                        blendedPos = Vec3.Lerp(bone.Offset, toPos, easedT);
                    }
                }
                else if (startPos.HasValue)
                {
                    blendedPos = Vec3.Lerp(startPos.Value, bone.Offset, easedT);
                }

                bone.ApplyPose(blendedRot, blendedPos);
            }
            else
            {
                // Bone was not in the target pose; settle back to rest translation while
                // preserving the snapshot rotation.
                Vec3? restPos = null;
                if (startPos.HasValue)
                {
                    restPos = Vec3.Lerp(startPos.Value, bone.Offset, easedT);
                }

                bone.ApplyPose(startRot, restPos);
            }
        }
    }

    private static Vec3 ResolveTargetLocalPosition(Bone bone, BoneTarget target)
    {
        if (!target.Position.HasValue)
        {
            return bone.Offset;
        }

        var pos = target.Position.Value;
        // The origin bone's target position is absolute, matched case-insensitively. Other bones
        // add it to their rest offset, e.g. offset (0,1,0) plus (0,0.2,0) gives (0,1.2,0).
        if (bone.Name.Equals("origin", StringComparison.OrdinalIgnoreCase))
        {
            return pos;
        }

        return bone.Offset + pos;
    }
}
