/*
 * Plays a clip of phases on a skeleton. Each phase eases every bone from the pose captured when
 * the phase began toward that phase's target pose, over Fraction × duration seconds. Update adds
 * speed- and direction-scaled time to an accumulator and runs fixed 1/60 s steps forward or
 * backward. It then overwrites the bones with a preview pose that includes the leftover time,
 * fires events crossed since the previous cursor, and, during a crossfade, blends from a captured
 * pose. Play, Crossfade or CrossfadeAtTime must be called before Update moves anything, and each
 * discontinuity they flag is cleared when the next Update ends.
 */
using ElvoLin.Core.Math;

namespace ElvoLin.Core.Animation;

public sealed class AnimController
{
    /// <summary>
    /// AdvanceTimeline consumes time only in whole multiples of this step and leaves the remainder
    /// in the accumulator.
    /// </summary>
    private const float FixedDt = 1.0f / 60.0f;
    /// <summary>
    /// Step skips a phase shorter than this in one step instead of dividing by its near-zero
    /// length.
    /// </summary>
    private const float MinPhaseDuration = 0.001f;
    /// <summary>
    /// Lets a forward step whose elapsed time falls just short of the phase end through rounding
    /// still advance to the next phase.
    /// </summary>
    private const float PhaseEndEpsilon = 0.0001f;
    /// <summary>
    /// Caps pending time on either side at 0.1 s, which is about six fixed steps per call; any
    /// excess is dropped and flagged HitchClamped.
    /// </summary>
    private const float MaxAccumulator = 0.1f;
    private readonly Skeleton _skeleton;
    private AnimClip? _clip;
    /// <summary>
    /// Index of the current phase within the clip's phase list.
    /// </summary>
    private int _phaseIndex;
    /// <summary>
    /// Seconds into the current phase; Step keeps it near [0, phase duration] and hands any
    /// overflow to the neighbouring phase.
    /// </summary>
    private float _phaseElapsed;
    private float _duration;
    /// <summary>
    /// Signed unconsumed time. A positive value drives forward steps and a negative one drives
    /// backward steps, and it is added to _phaseElapsed for the preview pose.
    /// </summary>
    private float _accumulator;
    /// <summary>
    /// Set only by Play; until the first Update with a clip, PhaseProgress and the cursor report
    /// zero elapsed time.
    /// </summary>
    private bool _justStarted;
    private IReadOnlyDictionary<string, BoneTarget>? _targetPose;
    /// <summary>
    /// Bone pose captured at phase entry, used by Interpolate as the pose at eased t = 0.
    /// </summary>
    private Dictionary<string, BoneTarget> _startPose = new();
    /// <summary>
    /// Start poses keyed by phase index, so that PrevPhase can restore the pose captured when a
    /// phase was first entered.
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, BoneTarget>> _phaseStartPoses = new();
    private Dictionary<string, float>? _events;
    private HashSet<string> _firedEvents = [];
    private bool _crossfading;
    private float _crossfadeDuration;
    private float _crossfadeElapsed;
    /// <summary>
    /// Bone pose captured when a crossfade began; UpdateCore blends from it toward the new clip's
    /// pose.
    /// </summary>
    private Dictionary<string, BoneTarget> _crossfadeFrom = new();
    private string? _crossfadeFromStanceName;
    /// <summary>
    /// Rises on each forward wrap of a looping clip and falls on each backward wrap; SweepEvents
    /// uses the change between cursors.
    /// </summary>
    private int _loopCount;
    /// <summary>
    /// Most setters write here only when it is still None, so the first cause in an update is kept;
    /// Play, Reverse and Crossfade overwrite it.
    /// </summary>
    private PlaybackDiscontinuity _pendingDiscontinuity;
    private PlaybackCursor _cursor = PlaybackCursor.Idle;
    /// <summary>
    /// Names fired during the current Update, copied into CurrentState.FiredEvents.
    /// </summary>
    private readonly List<string> _firedEventsThisUpdate = [];
    /// <summary>
    /// Either 1 or -1, flipped by Reverse, and multiplied into dt in AdvanceTimeline.
    /// </summary>
    private float _direction = 1.0f;

    public float Speed { get; set; } = 1f;
    public ResolvedPlaybackState CurrentState { get; private set; } = new();

    public AnimController(Skeleton skeleton)
    {
        _skeleton = skeleton;
    }

    public bool Playing { get; private set; }
    public PlaybackCursor Cursor => _cursor;
    public Action<string>? OnAnimEvent { get; set; }
    public Action<string>? OnClipComplete { get; set; }

    /// <summary>
    /// Restarts the timeline at phase 0 with no events; the three-argument overload attaches events
    /// after this returns.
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
        _events = null;
        _loopCount = 0;
        _pendingDiscontinuity = PlaybackDiscontinuity.Started;
        _phaseStartPoses.Clear();
        // ApplyPhase snapshots the bones as they are now, so phase 0 eases from whatever pose the
        // skeleton currently holds.
        ApplyPhase();
        UpdateCurrentState();
    }

    public void Play(AnimClip clip, float duration, Dictionary<string, float> events)
    {
        Play(clip, duration);
        _events = events;
    }

    /// <summary>
    /// Only the sign of future time changes; leftover positive accumulator is consumed by the
    /// reversed dt before any backward step runs.
    /// </summary>
    public void Reverse()
    {
        _direction = -_direction;
        _pendingDiscontinuity = PlaybackDiscontinuity.Reversed;
    }

    /// <summary>
    /// Captures the live bone pose, then restarts on the next clip from phase 0. UpdateCore blends
    /// from the capture toward the new clip's pose by crossfade elapsed / transitionDuration.
    /// </summary>
    public void Crossfade(AnimClip next, float nextDuration, float transitionDuration, Dictionary<string, float>? events = null)
    {
        _crossfadeFrom = new();
        foreach (var bone in _skeleton.Bones)
        {
            _crossfadeFrom[bone.Name] = new BoneTarget(
                bone.LocalRotation,
                bone.LocalPosition);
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

        ApplyPhase();
        UpdateCurrentState();
    }

    /// <summary>
    /// Starts a crossfade, then fast-forwards the new clip by startElapsed at speed 1. Time goes in
    /// chunks no larger than MaxAccumulator, so the clamp never drops any; 0.25 s runs as 0.1, 0.1
    /// and 0.05.
    /// </summary>
    public void CrossfadeAtTime(AnimClip next, float nextDuration, float transitionDuration, float startElapsed, Dictionary<string, float>? events = null)
    {
        Crossfade(next, nextDuration, transitionDuration, events);
        if (startElapsed <= 0f)
        {
            return;
        }

        var savedCrossfadeElapsed = _crossfadeElapsed;
        var wasCrossfading = _crossfading;
        _crossfading = false;

        var previousSpeed = Speed;
        Speed = 1f;
        var remaining = startElapsed;
        // Stops early if a non-looping clip completes during the fast-forward.
        while (remaining > 0f && Playing && _clip is not null)
        {
            var chunk = MathF.Min(MaxAccumulator, remaining);
            AdvanceTimeline(chunk);
            remaining -= chunk;
        }
        ApplyPreviewPose();
        Speed = previousSpeed;
        // The crossfade resumes with its saved elapsed time only if the clip is still playing
        // after the fast-forward.
        _crossfading = wasCrossfading && Playing && _clip is not null;
        _crossfadeElapsed = savedCrossfadeElapsed;
        if (_crossfading)
        {
            // Alpha 0 returns the bones to the captured outgoing pose, so the visible pose does
            // not jump when the fast-forward ends.
            ApplyCrossfadeBlend(0f);
        }
        // No events are swept during the fast-forward; loop count and fired sets are reset so the
        // cursor reports the first iteration.
        _loopCount = 0;
        _firedEvents.Clear();
        _firedEventsThisUpdate.Clear();
        _pendingDiscontinuity = PlaybackDiscontinuity.Crossfaded;

        UpdateCurrentState();
    }

    /// <summary>
    /// Uses preview elapsed, including the accumulator, so progress moves between fixed steps; it
    /// is capped at 1 and reads 0 for a zero-length phase.
    /// </summary>
    public float PhaseProgress
    {
        get
        {
            if (_justStarted)
            {
                return 0f;
            }

            if (_clip is null)
            {
                return 0f;
            }

            var phaseDuration = GetCurrentPhaseDuration();
            if (phaseDuration <= 0f)
            {
                return 0f;
            }

            var previewElapsed = GetPreviewPhaseElapsed(phaseDuration);
            return MathF.Min(previewElapsed / phaseDuration, 1f);
        }
    }

    public int CurrentPhaseIndex => _phaseIndex;

    /// <summary>
    /// The finally block clears the discontinuity even if an event or completion callback throws.
    /// </summary>
    public void Update(float dt)
    {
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

        if (!Playing || _clip is null)
        {
            UpdateCurrentState();
            return;
        }

        // The first Update with a clip ends the just-started state set by Play.
        _justStarted = false;
        // Kept as the start of this update's event sweep.
        var previousCursor = _cursor;
        AdvanceTimeline(dt);
        // The clip stopped during this advance, either by a non-looping clip passing its end or by
        // backward play passing its start. Any crossfade is abandoned, and Completed is flagged
        // unless another discontinuity is already pending.
        if (!Playing || _clip is null)
        {
            _crossfading = false;
            _crossfadeFrom.Clear();
            _crossfadeFromStanceName = null;
            if (_pendingDiscontinuity == PlaybackDiscontinuity.None)
            {
                _pendingDiscontinuity = PlaybackDiscontinuity.Completed;
            }

            // Sweeping to the settled cursor lets events at the very end of the clip still fire.
            var settledCursor = ResolveCursor();
            SweepEvents(previousCursor, settledCursor);
            UpdateCurrentState();
            return;
        }

        // Replaces the pose from the last fixed step with one that includes the leftover
        // accumulator.
        ApplyPreviewPose();
        var currentCursorAfterPreview = ResolveCursor();
        SweepEvents(previousCursor, currentCursorAfterPreview);

        if (!_crossfading)
        {
            UpdateCurrentState();
            return;
        }

        // Crossfade time uses raw dt, ignoring Speed and direction. With a 0.2 s transition and dt
        // 0.05, the first Update blends at t = 0.25.
        _crossfadeElapsed += dt;
        // A zero or negative transition ends at once, leaving the bones on the new clip's pose.
        if (_crossfadeDuration <= 0f || _crossfadeElapsed >= _crossfadeDuration)
        {
            _crossfading = false;
            _crossfadeElapsed = MathF.Max(0f, _crossfadeDuration);
            _crossfadeFrom.Clear();
            _crossfadeFromStanceName = null;
            UpdateCurrentState();
            return;
        }

        var t = _crossfadeElapsed / _crossfadeDuration;
        ApplyCrossfadeBlend(t);
        UpdateCurrentState();
    }

    private void AdvanceTimeline(float dt)
    {
        // With dt 0.2, Speed 1, direction 1 and an empty accumulator, the raw value is 0.2; it is
        // clamped to 0.1 and flagged HitchClamped.
        var rawAccumulator = _accumulator + (dt * Speed * _direction);
        _accumulator = System.Math.Clamp(rawAccumulator, -MaxAccumulator, MaxAccumulator);
        if (MathF.Abs(rawAccumulator - _accumulator) > 0.000001f && _pendingDiscontinuity == PlaybackDiscontinuity.None)
        {
            _pendingDiscontinuity = PlaybackDiscontinuity.HitchClamped;
        }

        // At most one of the two loops runs per call, because the forward loop leaves the
        // accumulator in [0, FixedDt).
        while (_accumulator >= FixedDt)
        {
            _accumulator -= FixedDt;
            // Step receives a positive dt with the sign passed separately.
            Step(FixedDt, direction: 1);
            if (!Playing || _clip is null)
            {
                _accumulator = 0f;
                break;
            }
        }

        while (_accumulator <= -FixedDt)
        {
            _accumulator += FixedDt;
            Step(FixedDt, direction: -1);
            if (!Playing || _clip is null)
            {
                _accumulator = 0f;
                break;
            }
        }
    }

    /// <summary>
    /// Poses the bones at the in-between time, e.g. elapsed 0.05 plus accumulator 0.01 in a 0.2 s
    /// phase gives t = 0.3 before easing.
    /// </summary>
    private void ApplyPreviewPose()
    {
        if (_clip is null)
        {
            return;
        }

        var phaseDuration = GetCurrentPhaseDuration();
        if (phaseDuration < MinPhaseDuration)
        {
            return;
        }

        var previewElapsed = GetPreviewPhaseElapsed(phaseDuration);
        var t = System.Math.Clamp(previewElapsed / phaseDuration, 0f, 1f);
        var phase = _clip.Phases[_phaseIndex];
        var easedT = phase.Ease(t);
        Interpolate(easedT);
    }

    private float GetCurrentPhaseDuration()
    {
        if (_clip is null)
        {
            return 0f;
        }

        var phase = _clip.Phases[_phaseIndex];
        // Phase length in seconds; for example, fraction 0.25 of a 2 s clip is 0.5 s.
        return phase.Fraction * _duration;
    }

    /// <summary>
    /// Clamped to the phase, so leftover time never previews into the neighbouring phase.
    /// </summary>
    private float GetPreviewPhaseElapsed(float phaseDuration)
    {
        var elapsed = _phaseElapsed + _accumulator;
        return System.Math.Clamp(elapsed, 0f, phaseDuration);
    }

    /// <summary>
    /// The to-pose is whatever the bones hold now. A bone with no captured from-pose blends with
    /// itself and stays put.
    /// </summary>
    private void ApplyCrossfadeBlend(float t)
    {
        var alpha = System.Math.Clamp(t, 0f, 1f);
        foreach (var bone in _skeleton.Bones)
        {
            _crossfadeFrom.TryGetValue(bone.Name, out var fromTarget);

            var fromRotation = fromTarget?.Rotation ?? bone.LocalRotation;
            var fromPosition = fromTarget?.Position ?? bone.LocalPosition;
            var toRotation = bone.LocalRotation;
            var toPosition = bone.LocalPosition;

            var blendedRotation = Quaternion.Slerp(fromRotation, toRotation, alpha);
            var blendedPosition = Vec3.Lerp(fromPosition, toPosition, alpha);
            bone.ApplyPose(blendedRotation, blendedPosition);
        }
    }

    private void Step(float dt, int direction)
    {
        if (_clip is null)
        {
            return;
        }

        var phase = _clip.Phases[_phaseIndex];
        var phaseDuration = phase.Fraction * _duration;
        // A near-zero phase is passed in one step: forward moves to the next phase with zero
        // elapsed, and backward moves to the previous phase at its end.
        if (phaseDuration < MinPhaseDuration)
        {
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
            // Interpolating before the end check clamps t to 1, so the bones land on the target
            // before the next phase captures its start pose.
            var t = System.Math.Clamp(_phaseElapsed / phaseDuration, 0f, 1f);
            var easedT = phase.Ease(t);
            Interpolate(easedT);

            if (_phaseElapsed >= phaseDuration - PhaseEndEpsilon)
            {
                // Surplus time carries into the next phase. In a 0.09 s phase, elapsed 0.0833 +
                // 0.0167 = 0.1 starts the next phase at 0.01.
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
                // Time past the phase start is taken off the previous phase's end, e.g. -0.005 in
                // a 0.5 s previous phase resumes at 0.495.
                var overflow = -_phaseElapsed;
                PrevPhase();
                if (Playing && _clip is not null)
                {
                    var currentPhase = _clip.Phases[_phaseIndex];
                    _phaseElapsed = currentPhase.Fraction * _duration - overflow;
                }
            }
        }
    }

    private void NextPhase()
    {
        if (_clip is null)
        {
            return;
        }

        _phaseIndex++;
        if (_phaseIndex >= _clip.Phases.Count)
        {
            // On a loop wrap, fired events are cleared so they can fire again in the new
            // iteration.
            if (_clip.Loop)
            {
                _phaseIndex = 0;
                _firedEvents.Clear();
                _loopCount++;
                if (_pendingDiscontinuity == PlaybackDiscontinuity.None)
                {
                    _pendingDiscontinuity = PlaybackDiscontinuity.Looped;
                }
            }
            else
            {
                // Parks on the last phase at its end, sets Playing false, then invokes the
                // callback.
                _phaseIndex = System.Math.Max(_clip.Phases.Count - 1, 0);
                _phaseElapsed = GetCurrentPhaseDuration();
                Playing = false;
                OnClipComplete?.Invoke(_clip.Name);
                return;
            }
        }

        // ApplyPhase resets elapsed to zero, so the overflow from Step is saved and restored
        // around it.
        var carriedElapsed = _phaseElapsed;
        ApplyPhase();
        _phaseElapsed = carriedElapsed;
    }

    /// <summary>
    /// Moves back one phase and positions at its end. Passing the start of a non-looping clip stops
    /// playback without OnClipComplete.
    /// </summary>
    private void PrevPhase()
    {
        if (_clip is null)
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

        // Read before ApplyPhase overwrites the entry with the current bones. Restoring it makes
        // backward play ease toward the pose the phase originally started from; with no record,
        // the current pose becomes the start.
        _phaseStartPoses.TryGetValue(_phaseIndex, out var recordedStart);
        ApplyPhase();
        if (recordedStart is not null)
        {
            _startPose = recordedStart;
            _phaseStartPoses[_phaseIndex] = recordedStart;
        }
        var current = _clip.Phases[_phaseIndex];
        _phaseElapsed = current.Fraction * _duration;
    }

    /// <summary>
    /// Snapshots every bone as the new phase's start pose, records it under the phase index, and
    /// selects that phase's target pose.
    /// </summary>
    private void ApplyPhase()
    {
        if (_clip is null)
        {
            return;
        }

        _startPose = new();
        foreach (var bone in _skeleton.Bones)
        {
            _startPose[bone.Name] = new BoneTarget(
                bone.LocalRotation,
                bone.LocalPosition);
        }

        _phaseStartPoses[_phaseIndex] = _startPose;
        var phase = _clip.Phases[_phaseIndex];
        _targetPose = phase.Pose;
        _phaseElapsed = 0f;
    }

    /// <summary>
    /// Normalized time is the sum of the fractions of completed phases plus the current progress ×
    /// the current fraction, clamped to [0, 1]. Fractions 0.25, 0.5, 0.25 at phase 1 with progress
    /// 0.5 give 0.5, and elapsed is that value × duration.
    /// </summary>
    private PlaybackCursor ResolveCursor()
    {
        if (_clip is null || _clip.Phases.Count == 0)
        {
            return PlaybackCursor.Idle.WithDiscontinuity(_pendingDiscontinuity);
        }

        var phaseIndex = System.Math.Clamp(_phaseIndex, 0, _clip.Phases.Count - 1);
        var phaseDuration = _clip.Phases[phaseIndex].Fraction * _duration;
        var previewElapsed = _justStarted ? 0f : System.Math.Clamp(_phaseElapsed + _accumulator, 0f, phaseDuration);
        var phaseProgress = phaseDuration > 0f ? System.Math.Clamp(previewElapsed / phaseDuration, 0f, 1f) : 0f;

        var completedFraction = 0f;
        for (var i = 0; i < phaseIndex; i++)
        {
            completedFraction += _clip.Phases[i].Fraction;
        }
        completedFraction += phaseProgress * _clip.Phases[phaseIndex].Fraction;
        var normalizedClipTime = System.Math.Clamp(completedFraction, 0f, 1f);

        return new PlaybackCursor(
            isPlaying: Playing,
            clipName: _clip.Name,
            elapsedTime: normalizedClipTime * _duration,
            duration: _duration,
            normalizedTime: normalizedClipTime,
            phaseIndex: phaseIndex,
            phaseCount: _clip.Phases.Count,
            phaseProgress: phaseProgress,
            loopCount: _loopCount,
            direction: Playing ? MathF.Sign(_direction == 0f ? 1f : _direction) : 0,
            speed: Speed,
            loops: _clip.Loop,
            discontinuity: _pendingDiscontinuity);
    }

    /// <summary>
    /// Event times are compared against normalized clip time. Cursors naming different clips are
    /// not swept.
    /// </summary>
    private void SweepEvents(PlaybackCursor from, PlaybackCursor to)
    {
        if (_events is null || _events.Count == 0 || _clip is null || _duration <= 0f)
        {
            return;
        }

        if (!string.Equals(from.ClipName, to.ClipName, StringComparison.Ordinal))
        {
            return;
        }

        var fromTime = from.NormalizedTime;
        var toTime = to.NormalizedTime;
        var loopSpan = to.LoopCount - from.LoopCount;
        // On the update right after Play, an event at exactly the start time fires.
        var inclusiveStart = from.Discontinuity == PlaybackDiscontinuity.Started;

        foreach (var (eventName, eventTime) in _events)
        {
            // An event fires at most once per iteration, because the set is cleared only when the
            // clip wraps.
            if (_firedEvents.Contains(eventName))
            {
                continue;
            }

            if (!Crossed(fromTime, toTime, eventTime, loopSpan, inclusiveStart))
            {
                continue;
            }

            // Only events in the iteration reached now count as fired for that iteration.
            if (loopSpan == 0 || (loopSpan > 0 ? eventTime <= toTime : eventTime >= toTime))
            {
                _firedEvents.Add(eventName);
            }
            // Still reported this update even when it is not marked as fired.
            _firedEventsThisUpdate.Add(eventName);
            OnAnimEvent?.Invoke(eventName);
        }
    }

    /// <summary>
    /// Decides whether time lies in the span the cursor moved through. With two or more wraps,
    /// every time is covered. With one forward wrap from 0.8 to 0.1, events at 0.9 and 0.05 fire
    /// and one at 0.5 does not.
    /// </summary>
    private static bool Crossed(float start, float end, float time, int loopSpan, bool inclusiveStart)
    {
        if (loopSpan > 1 || loopSpan < -1)
        {
            return true;
        }

        if (loopSpan > 0)
        {
            return time >= start || time <= end;
        }

        if (loopSpan < 0)
        {
            return time <= start || time >= end;
        }

        if (end >= start)
        {
            return inclusiveStart ? time >= start && time <= end : time > start && time <= end;
        }

        // An end below the start without a wrap means backward play, which covers [end, start) or
        // [end, start].
        if (time >= end)
        {
            return inclusiveStart ? time <= start : time < start;
        }

        return false;
    }

    private string? GetCurrentTargetStanceName()
    {
        if (_clip is null || _clip.Phases.Count == 0)
        {
            return null;
        }

        var index = System.Math.Clamp(_phaseIndex, 0, _clip.Phases.Count - 1);
        return _clip.Phases[index].TargetStanceName;
    }

    /// <summary>
    /// Caches the cursor and publishes a fresh snapshot. ToArray copies this update's fired names,
    /// so clearing the list later leaves the snapshot intact.
    /// </summary>
    private void UpdateCurrentState()
    {
        _cursor = ResolveCursor();
        if (_clip is null || _clip.Phases.Count == 0)
        {
            CurrentState = new ResolvedPlaybackState
            {
                Playing = Playing,
                Cursor = _cursor,
                FiredEvents = _firedEventsThisUpdate.ToArray()
            };
            return;
        }

        var phaseIndex = System.Math.Clamp(_phaseIndex, 0, _clip.Phases.Count - 1);
        var phase = _clip.Phases[phaseIndex];
        // A crossfade with zero duration reports progress 1; when there is no crossfade, progress
        // is 0.
        var crossfadeProgress = _crossfading && _crossfadeDuration > 0f
            ? System.Math.Clamp(_crossfadeElapsed / _crossfadeDuration, 0f, 1f)
            : (_crossfading ? 1f : 0f);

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
            CrossfadeProgress = crossfadeProgress,
            CrossfadeFromStance = _crossfading ? _crossfadeFromStanceName : null,
            CrossfadeToStance = _crossfading ? phase.TargetStanceName : null,
            Cursor = _cursor,
            FiredEvents = _firedEventsThisUpdate.ToArray()
        };
    }

    private void Interpolate(float easedT)
    {
        if (_targetPose is null)
        {
            return;
        }

        // Update every bone, including those not referenced in this phase's pose.
        foreach (var bone in _skeleton.Bones)
        {
            var boneName = bone.Name;
            _startPose.TryGetValue(boneName, out var fromTarget);
            var fromRotation = fromTarget?.Rotation ?? bone.LocalRotation;
            // The start pose's position may be null, in which case the rest Offset is used as the
            // position source.
            var fromPosition = fromTarget?.Position ?? null;

            _targetPose.TryGetValue(boneName, out var toTarget);
            // A bone in the target pose slerps its rotation. Its position eases from the start
            // position (or Offset) to the resolved target, or back to Offset when only the start
            // has a position; with neither, null is passed.
            if (toTarget is not null)
            {
                var toRotation = toTarget.Rotation;
                var slerped = Quaternion.Slerp(fromRotation, toRotation, easedT);

                Vec3? lerpedPosition = null;
                if (toTarget.Position is not null)
                {
                    var targetPosition = ResolveTargetLocalPosition(bone, toTarget);
                    if (fromPosition is not null)
                    {
                        lerpedPosition = Vec3.Lerp(fromPosition.Value, targetPosition, easedT);
                    }
                    else
                    {
                        lerpedPosition = Vec3.Lerp(bone.Offset, targetPosition, easedT);
                    }
                }
                else if (fromPosition is not null)
                {
                    lerpedPosition = Vec3.Lerp(fromPosition.Value, bone.Offset, easedT);
                }

                bone.ApplyPose(slerped, lerpedPosition);
            }
            else
            {
                // Bone not in this phase's pose — hold its start rotation and ease its position back to the rest offset.
                Vec3? lerpedPosition = null;
                if (fromPosition is not null)
                {
                    lerpedPosition = Vec3.Lerp(fromPosition.Value, bone.Offset, easedT);
                }
                bone.ApplyPose(fromRotation, lerpedPosition);
            }
        }
    }

    private static Vec3 ResolveTargetLocalPosition(Bone bone, BoneTarget target)
    {
        if (target.Position is null)
        {
            return bone.Offset;
        }

        var value = target.Position.Value;
        // The bone named origin, in any case, takes the target value as its position directly.
        // Other bones add it to their Offset, so Offset (0,1,0) plus (0,0.2,0) gives (0,1.2,0).
        if (bone.Name.Equals("origin", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        // Runtime ElvoLin values are local deltas from each bone's parent.
        // They are additive to the bone's configured localPosition.
        return bone.Offset + value;
    }
}
