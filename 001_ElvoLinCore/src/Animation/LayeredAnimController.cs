/*
 * Drives two animation channels, base and overlay, over three skeletons built from the same
 * project, and blends them into one output skeleton each frame. Callers set targets with
 * SetBaseClipTarget, SetOverlayClipTarget and the mask-offset methods, then call Update once per
 * frame. Update advances both controllers, ramps the overlay blend, parks an idle overlay,
 * composes the pose bone by bone and rebuilds CurrentState. GetCurrentFrame reads that snapshot.
 * The overlay reaches a bone only through a bone-mask weight times the current blend, either
 * replacing the base pose or adding a delta from a reference pose. Per-mask rotation offsets are
 * applied last.
 */
using ElvoLin.Core.Math;
using ElvoLin.Core.Models;
using ElvoLin.Core.Validation;

namespace ElvoLin.Core.Animation;

public sealed class LayeredAnimController
{
    private const string BaseChannelName = "base";
    private const string OverlayChannelName = "overlay";
    /// <summary>
    /// Serves as the cutoff below which an overlay blend counts as off, and as the floor for blend
    /// durations; a requested blend-in of 0 becomes 0.001 seconds.
    /// </summary>
    private const float OverlayBlendEpsilon = 0.001f;

    private readonly ElvoLinProject _project;
    private readonly Skeleton _skeleton;
    /// <summary>
    /// Each controller writes only its own skeleton, so both poses stay readable side by side;
    /// ComposeCurrentPose reads them and writes the result into _skeleton.
    /// </summary>
    private readonly Skeleton _baseSkeleton;
    private readonly Skeleton _overlaySkeleton;
    private readonly AnimController _baseController;
    private readonly AnimController _overlayController;
    /// <summary>
    /// Keyed by resolved clip name; this class adds entries but never removes them.
    /// </summary>
    private readonly Dictionary<string, AnimClip> _compiledClips = new(StringComparer.Ordinal);
    private readonly Dictionary<string, MaskOffsetState> _maskOffsets = new(StringComparer.Ordinal);
    /// <summary>
    /// Captured at construction, before the overlay controller poses anything, and used as the zero
    /// point for additive blending.
    /// </summary>
    private readonly Dictionary<string, Quaternion> _overlayReferenceRotation = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Vec3> _overlayReferencePosition = new(StringComparer.Ordinal);
    private readonly OverlayBlendState _overlayBlend = new();

    /// <summary>
    /// The requested names record the last clip asked for, while the active names record what the
    /// controller was last told to play. The overlay request is cleared on fade-out, and the active
    /// overlay name is cleared only when the channel parks.
    /// </summary>
    private string? _baseRequestedClipName;
    private string? _overlayRequestedClipName;
    private string? _overlayMaskName;
    private OverlayBlendMode _overlayBlendMode;
    private string? _activeBaseClipName;
    private string? _activeOverlayClipName;
    private float _basePlaybackSpeedTarget = 1f;
    private float _overlayPlaybackSpeedTarget = 1f;
    /// <summary>
    /// A nonzero token that differs from the stored one restarts the clip. With 5 stored, a call
    /// with 6 restarts it, a call with 5 does not, and 0 never triggers a restart on its own.
    /// </summary>
    private int _baseReplayToken;
    private int _overlayReplayToken;
    /// <summary>
    /// Accumulates step times speed, so a negative speed counts down; it resets to 0 whenever a
    /// clip starts or a crossfade begins.
    /// </summary>
    private float _baseClipElapsedSeconds;
    private float _overlayClipElapsedSeconds;
    /// <summary>
    /// While set, Update no longer steps the overlay controller; only a hard play or crossfade on
    /// the overlay clears it.
    /// </summary>
    private bool _overlayParked;

    public LayeredAnimController(ElvoLinProject project)
    {
        _project = project ?? throw new ArgumentNullException(nameof(project));
        _skeleton = SkeletonBuilder.BuildFromProject(project);
        _baseSkeleton = SkeletonBuilder.BuildFromProject(project);
        _overlaySkeleton = SkeletonBuilder.BuildFromProject(project);

        // Read before the overlay controller is created, so these are the skeleton's build-time
        // local transforms.
        foreach (var bone in _overlaySkeleton.Bones)
        {
            _overlayReferenceRotation[bone.Name] = bone.LocalRotation;
            _overlayReferencePosition[bone.Name] = bone.LocalPosition;
        }

        _baseController = new AnimController(_baseSkeleton);
        _overlayController = new AnimController(_overlaySkeleton);
        // The top_down_humanoid template puts yaw on Y, and every other template uses Z;
        // SetMaskYawOffset depends on this choice.
        YawAxis = RigTemplateDetector.InferTemplateId(project.Bones) == "top_down_humanoid"
            ? MaskYawAxis.Y
            : MaskYawAxis.Z;
        // Composing once here makes _skeleton and CurrentState valid before the first Update.
        ComposeCurrentPose(out var overlayWeights, out var dominantChannels);
        CurrentState = BuildCurrentState(overlayWeights, dominantChannels);
    }

    public ElvoLinProject Project => _project;

    public MaskYawAxis YawAxis { get; set; }

    public Skeleton Skeleton => _skeleton;

    public LayeredPlaybackState CurrentState { get; private set; } = new();

    public string? ActiveBaseClipName => _activeBaseClipName;

    public string? ActiveOverlayClipName => _activeOverlayClipName;

    public int CurrentBasePhaseIndex => _baseController.CurrentPhaseIndex;

    public float BaseClipElapsedSeconds => _baseClipElapsedSeconds;

    public float OverlayClipElapsedSeconds => _overlayClipElapsedSeconds;

    public bool HasClip(string clipName)
    {
        // True only for a fully playable clip; a successful check also compiles and caches the
        // clip.
        return TryResolvePlayableClip(clipName, out _, out _, out _);
    }

    public bool HasMask(string maskName)
    {
        return ProjectNameResolver.TryResolveBoneMaskName(_project, maskName, out _);
    }

    public float GetClipDurationOrDefault(string clipName, float fallbackSeconds = 1f)
    {
        // Only name resolution and a positive TotalDur are checked, so a clip with no phases still
        // reports its duration.
        if (ProjectNameResolver.TryResolveClipName(_project, clipName, out var resolvedClipName) &&
            _project.Clips.TryGetValue(resolvedClipName, out var clipData) &&
            clipData.TotalDur > 0f)
        {
            return clipData.TotalDur;
        }

        return fallbackSeconds;
    }

    /// <summary>
    /// Sets the base-channel clip target from individual arguments bundled into
    /// <see cref="BaseClipTargetOptions"/>.
    /// </summary>
    public void SetBaseClipTarget(
        string clipName,
        float playbackSpeed,
        float transitionDuration = 0.1f,
        bool forceReplay = false,
        int replayToken = 0)
    {
        SetBaseClipTarget(new BaseClipTargetOptions
        {
            ClipName = clipName,
            PlaybackSpeed = playbackSpeed,
            TransitionDuration = transitionDuration,
            ForceReplay = forceReplay,
            ReplayToken = replayToken,
        });
    }

    public void SetBaseClipTarget(BaseClipTargetOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // An unknown name throws, while a known but unplayable clip returns silently below, after
        // the speed target has already been changed.
        if (!ProjectNameResolver.TryResolveClipName(_project, options.ClipName, out var displayClipName))
        {
            throw new ArgumentException($"Base clip '{options.ClipName}' was not found in the project.", nameof(options));
        }

        // Limits speed to the range -3 to 3, so a request of 5 plays at 3.
        _basePlaybackSpeedTarget = System.Math.Clamp(options.PlaybackSpeed, -3f, 3f);

        if (!TryResolvePlayableClip(options.ClipName, out var resolvedClipName, out var clip, out var clipData))
        {
            return;
        }

        var requestedClipChanged = !string.Equals(_baseRequestedClipName, resolvedClipName, StringComparison.Ordinal);
        var replayRequested = options.ReplayToken != 0 && options.ReplayToken != _baseReplayToken;
        _baseRequestedClipName = resolvedClipName;

        // The clip is already active, so it restarts only when forced, when the request changed or
        // when a new replay token arrives; otherwise the call leaves playback untouched.
        if (string.Equals(_activeBaseClipName, resolvedClipName, StringComparison.Ordinal))
        {
            if (!options.ForceReplay && !requestedClipChanged && !replayRequested)
            {
                return;
            }

            PlayBaseClip(resolvedClipName, clip, clipData);
            _baseReplayToken = options.ReplayToken;
            return;
        }

        // The token is stored before choosing between a hard play and a crossfade, so both paths
        // record it.
        _baseReplayToken = options.ReplayToken;
        // A hard play is used when nothing was playing yet or when the transition length is zero
        // or negative; otherwise the new clip crossfades in.
        if (_activeBaseClipName == null || options.TransitionDuration <= 0f)
        {
            PlayBaseClip(resolvedClipName, clip, clipData);
            return;
        }

        _baseController.Crossfade(
            clip,
            clipData.TotalDur,
            options.TransitionDuration,
            clipData.Events ?? new Dictionary<string, float>(StringComparer.Ordinal));
        // The name and elapsed time switch at the start of the crossfade, so elapsed time counts
        // from the moment the fade begins.
        _activeBaseClipName = resolvedClipName;
        _baseClipElapsedSeconds = 0f;
    }

    /// <summary>
    /// Sets the overlay channel target from individual arguments. The trailing
    /// extras describe how the overlay enters and exits; defaults match a snappy
    /// 50ms blend-in / 80ms blend-out fade.
    /// </summary>
    public void SetOverlayClipTarget(
        string clipName,
        string maskName,
        float playbackSpeed,
        float blendTarget,
        float transitionDuration = 0.02f,
        float blendInDuration = 0.05f,
        float blendOutDuration = 0.08f,
        bool forceReplay = false,
        int replayToken = 0,
        float startElapsedSeconds = 0f)
    {
        SetOverlayClipTarget(new OverlayClipTargetOptions
        {
            ClipName = clipName,
            MaskName = maskName,
            PlaybackSpeed = playbackSpeed,
            BlendTarget = blendTarget,
            TransitionDuration = transitionDuration,
            BlendInDuration = blendInDuration,
            BlendOutDuration = blendOutDuration,
            ForceReplay = forceReplay,
            ReplayToken = replayToken,
            StartElapsedSeconds = startElapsedSeconds,
        });
    }

    public void SetOverlayClipTarget(OverlayClipTargetOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Names that are given but unknown throw; an empty mask name or blank clip name is not
        // treated as an error here.
        if (!string.IsNullOrEmpty(options.MaskName) &&
            !ProjectNameResolver.TryResolveBoneMaskName(_project, options.MaskName, out _))
        {
            throw new ArgumentException($"Overlay mask '{options.MaskName}' was not found in the project bone masks.", nameof(options));
        }

        if (!string.IsNullOrWhiteSpace(options.ClipName) &&
            !ProjectNameResolver.TryResolveClipName(_project, options.ClipName, out _))
        {
            throw new ArgumentException($"Overlay clip '{options.ClipName}' was not found in the project.", nameof(options));
        }

        // A mask that does not resolve, such as an empty name, ends the call without changing
        // speed, blend or mask.
        if (!ProjectNameResolver.TryResolveBoneMaskName(_project, options.MaskName, out var displayMaskName))
        {
            return;
        }

        _overlayPlaybackSpeedTarget = System.Math.Clamp(options.PlaybackSpeed, -3f, 3f);
        // The target is clamped to 0 to 1, and durations are floored at OverlayBlendEpsilon before
        // OverlayBlendState floors them again.
        _overlayBlend.SetTarget(
            System.Math.Clamp(options.BlendTarget, 0f, 1f),
            MathF.Max(OverlayBlendEpsilon, options.BlendInDuration),
            MathF.Max(OverlayBlendEpsilon, options.BlendOutDuration));
        // The mask and blend mode are replaced even when no clip follows, so a fade-out keeps
        // composing through the newly given mask.
        _overlayMaskName = displayMaskName;
        _overlayBlendMode = options.BlendMode;

        // A blank clip or a near-zero target only drops the request and resets the token. The
        // active clip keeps playing while the blend ramps down, and ParkOverlayChannelIfIdle stops
        // it later.
        if (string.IsNullOrWhiteSpace(options.ClipName) || _overlayBlend.Target <= OverlayBlendEpsilon)
        {
            _overlayRequestedClipName = null;
            _overlayReplayToken = 0;
            return;
        }

        if (!TryResolvePlayableClip(options.ClipName, out var resolvedClipName, out var clip, out var clipData))
        {
            return;
        }

        var requestedClipChanged = !string.Equals(_overlayRequestedClipName, resolvedClipName, StringComparison.Ordinal);
        var replayRequested = options.ReplayToken != 0 && options.ReplayToken != _overlayReplayToken;
        _overlayRequestedClipName = resolvedClipName;

        if (string.Equals(_activeOverlayClipName, resolvedClipName, StringComparison.Ordinal))
        {
            // This covers a stopped controller whose clip matches a new request, for example the
            // same clip asked for again after a fade-out cleared the request; it restarts at the
            // requested offset.
            if (!_overlayController.Playing && requestedClipChanged)
            {
                PlayOverlayClipAtTime(resolvedClipName, clip, clipData, options.StartElapsedSeconds);
                _overlayReplayToken = options.ReplayToken;
                return;
            }

            if (!options.ForceReplay && !requestedClipChanged && !replayRequested)
            {
                return;
            }

            PlayOverlayClipAtTime(resolvedClipName, clip, clipData, options.StartElapsedSeconds);
            _overlayReplayToken = options.ReplayToken;
            return;
        }

        _overlayReplayToken = options.ReplayToken;
        // A positive start offset always takes the hard-play path, because only
        // PlayOverlayClipAtTime applies the seek.
        if (options.StartElapsedSeconds > 0f || _activeOverlayClipName == null || options.TransitionDuration <= 0f)
        {
            PlayOverlayClipAtTime(resolvedClipName, clip, clipData, options.StartElapsedSeconds);
            return;
        }

        _overlayController.Crossfade(
            clip,
            clipData.TotalDur,
            options.TransitionDuration,
            clipData.Events ?? new Dictionary<string, float>(StringComparer.Ordinal));
        _activeOverlayClipName = resolvedClipName;
        _overlayClipElapsedSeconds = 0f;
        _overlayParked = false;
    }

    public void SetMaskOffset(string maskName, float rxDeg, float ryDeg, float rzDeg, float blend = 1f)
    {
        if (!ProjectNameResolver.TryResolveBoneMaskName(_project, maskName, out var displayMaskName))
        {
            return;
        }

        _maskOffsets[displayMaskName] = new MaskOffsetState(
            Quaternion.FromEulerDegrees(rxDeg, ryDeg, rzDeg),
            System.Math.Clamp(blend, 0f, 1f));
    }

    /// <summary>
    /// Routes through SetOverlayClipTarget with a null clip and target 0, reusing the current
    /// speed, mode and blend-in. It does nothing if the mask name does not resolve.
    /// </summary>
    public void FadeOutOverlay(string maskName, float blendOutDuration = 0.08f)
    {
        SetOverlayClipTarget(new OverlayClipTargetOptions
        {
            ClipName = null,
            MaskName = maskName,
            PlaybackSpeed = _overlayPlaybackSpeedTarget,
            BlendTarget = 0f,
            BlendMode = _overlayBlendMode,
            BlendInDuration = _overlayBlend.BlendInDuration,
            BlendOutDuration = blendOutDuration,
        });
    }

    /// <summary>
    /// With YawAxis Z, a yaw of 30 becomes the Euler offset (0, 0, 30); with Y it becomes (0, 30,
    /// 0).
    /// </summary>
    public void SetMaskYawOffset(string maskName, float yawDeg, float blend = 1f)
    {
        var yawOnZ = YawAxis == MaskYawAxis.Z;
        SetMaskOffset(maskName, 0f, yawOnZ ? 0f : yawDeg, yawOnZ ? yawDeg : 0f, blend);
    }

    public void RemoveMaskOffset(string maskName)
    {
        if (!ProjectNameResolver.TryResolveBoneMaskName(_project, maskName, out var displayMaskName))
        {
            return;
        }

        _maskOffsets.Remove(displayMaskName);
    }

    public void ClearMaskOffsets()
    {
        _maskOffsets.Clear();
    }

    public void Update(float deltaTime)
    {
        // Negative deltas become 0, so time never runs backwards through this method; reverse
        // playback comes only from a negative speed.
        var step = MathF.Max(0f, deltaTime);

        // Speed targets are pushed to the controllers each frame, so a speed change takes effect
        // on the next Update.
        _baseController.Speed = _basePlaybackSpeedTarget;
        if (_activeBaseClipName != null || _baseController.Playing || _baseController.CurrentState.IsCrossfading)
        {
            _baseController.Update(step);
            if (_baseController.Playing || _baseController.CurrentState.IsCrossfading)
            {
                // Elapsed time is scaled by the target speed; a 0.016 second step at speed 0.5
                // adds 0.008.
                _baseClipElapsedSeconds += step * _basePlaybackSpeedTarget;
            }
        }

        _overlayController.Speed = _overlayPlaybackSpeedTarget;
        if (ShouldAdvanceOverlayChannel())
        {
            _overlayController.Update(step);
            if (_overlayController.Playing || _overlayController.CurrentState.IsCrossfading)
            {
                _overlayClipElapsedSeconds += step * _overlayPlaybackSpeedTarget;
            }
        }

        // The blend ramps after both channels have stepped, and parking happens before
        // composition. A parked channel therefore already contributes nothing, because parking
        // needs the current blend at or below epsilon.
        _overlayBlend.Advance(step);
        ParkOverlayChannelIfIdle();
        ComposeCurrentPose(out var overlayWeightsByBone, out var dominantChannelByBone);
        CurrentState = BuildCurrentState(overlayWeightsByBone, dominantChannelByBone);
    }

    public EnginePoseFrame GetCurrentFrame()
    {
        return EnginePoseFrameBuilder.Build(_skeleton, _project, CurrentState);
    }

    private void PlayBaseClip(string resolvedClipName, AnimClip clip, ClipData clipData)
    {
        _baseController.Play(
            clip,
            clipData.TotalDur,
            clipData.Events ?? new Dictionary<string, float>(StringComparer.Ordinal));
        _activeBaseClipName = resolvedClipName;
        _baseClipElapsedSeconds = 0f;
    }

    /// <summary>
    /// Seeks by starting the clip and then stepping the controller at speed 1 by the clamped
    /// offset. A start of 0.4 seconds in a 0.3 second clip lands at 0.3. The speed override lasts
    /// only until the next Update reapplies the target.
    /// </summary>
    private void PlayOverlayClipAtTime(string resolvedClipName, AnimClip clip, ClipData clipData, float elapsedSeconds)
    {
        _overlayController.Play(
            clip,
            clipData.TotalDur,
            clipData.Events ?? new Dictionary<string, float>(StringComparer.Ordinal));
        _activeOverlayClipName = resolvedClipName;
        _overlayClipElapsedSeconds = 0f;
        _overlayParked = false;

        var clampedStart = System.Math.Clamp(elapsedSeconds, 0f, clipData.TotalDur);
        // Offsets of 0.0001 seconds or less skip the seek step entirely.
        if (clampedStart <= 0.0001f)
        {
            return;
        }

        _overlayController.Speed = 1f;
        _overlayController.Update(clampedStart);
        _overlayClipElapsedSeconds = clampedStart;
    }

    private bool ShouldAdvanceOverlayChannel()
    {
        // Once parked, the channel stays frozen whatever the blend values are, until a play or
        // crossfade clears the flag.
        if (_overlayParked)
        {
            return false;
        }

        return _activeOverlayClipName != null ||
               _overlayRequestedClipName != null ||
               _overlayController.Playing ||
               _overlayController.CurrentState.IsCrossfading ||
               _overlayBlend.Current > OverlayBlendEpsilon ||
               _overlayBlend.Target > OverlayBlendEpsilon;
    }

    /// <summary>
    /// Parks only when nothing is requested and both the blend target and the current blend are at
    /// or below epsilon. The flag stops the zero-step update and name reset from repeating every
    /// frame.
    /// </summary>
    private void ParkOverlayChannelIfIdle()
    {
        if (_overlayParked ||
            _overlayRequestedClipName != null ||
            _overlayBlend.Target > OverlayBlendEpsilon ||
            _overlayBlend.Current > OverlayBlendEpsilon)
        {
            return;
        }

        _activeOverlayClipName = null;
        _overlayClipElapsedSeconds = 0f;
        _overlayController.Update(0f);
        _overlayParked = true;
    }

    private void ComposeCurrentPose(
        out Dictionary<string, float> overlayWeightsByBone,
        out Dictionary<string, string> dominantChannelByBone)
    {
        overlayWeightsByBone = new Dictionary<string, float>(StringComparer.Ordinal);
        dominantChannelByBone = new Dictionary<string, string>(StringComparer.Ordinal);

        BoneMaskData? overlayMask = null;
        if (!string.IsNullOrWhiteSpace(_overlayMaskName) &&
            _project.BoneMasks.TryGetValue(_overlayMaskName, out var resolvedMask))
        {
            overlayMask = resolvedMask;
        }

        // Each bone starts from the base pose. A bone missing from the base skeleton falls back to
        // identity rotation and its offset.
        foreach (var bone in _skeleton.Bones)
        {
            var baseBone = _baseSkeleton[bone.Name];
            var overlayBone = _overlaySkeleton[bone.Name];
            var localRotation = baseBone?.LocalRotation ?? Quaternion.Identity;
            var localPosition = baseBone?.LocalPosition ?? bone.Offset;
            var overlayWeight = 0f;

            // Bones absent from the mask, or frames with no resolvable mask, keep weight 0 and the
            // base pose. A mask weight of 0.6 at a blend of 0.5 gives 0.3.
            if (overlayMask != null &&
                overlayBone != null &&
                overlayMask.Weights.TryGetValue(bone.Name, out var maskWeight))
            {
                overlayWeight = System.Math.Clamp(maskWeight * _overlayBlend.Current, 0f, 1f);
                if (overlayWeight > 0f)
                {
                    // Additive mode adds the overlay's motion on top of the base pose; any other
                    // mode interpolates toward the overlay pose.
                    if (_overlayBlendMode == OverlayBlendMode.Additive)
                    {
                        ComposeAdditiveOverlay(bone, overlayBone, overlayWeight, ref localRotation, ref localPosition);
                    }
                    else
                    {
                        localRotation = Quaternion.Slerp(localRotation, overlayBone.LocalRotation, overlayWeight);
                        // Root bones, which have no parent, keep the base position, so the overlay
                        // moves only the rotation of the root.
                        if (bone.Parent != null)
                        {
                            localPosition = Vec3.Lerp(localPosition, overlayBone.LocalPosition, overlayWeight);
                        }
                    }
                }
            }

            // Mask offsets apply after the overlay, so they rotate the already blended result.
            localRotation = ApplyMaskOffsets(bone.Name, localRotation);
            bone.ApplyPose(localRotation, localPosition);

            overlayWeightsByBone[bone.Name] = overlayWeight;
            // A bone is marked overlay only in Override mode with a weight above 0.5; mask 1 at
            // blend 0.6 counts as overlay, and Additive mode always reports base.
            dominantChannelByBone[bone.Name] = _overlayBlendMode == OverlayBlendMode.Override && overlayWeight > 0.5f
                ? OverlayChannelName
                : BaseChannelName;
        }
    }

    /// <summary>
    /// The overlay's rotation relative to its reference is scaled by slerping from identity and
    /// then pre-multiplied onto the base rotation. For non-root bones, the weighted position
    /// difference is added, so an overlay bone 2 units from its reference at weight 0.25 shifts the
    /// base by 0.5.
    /// </summary>
    private void ComposeAdditiveOverlay(
        Bone bone,
        Bone overlayBone,
        float overlayWeight,
        ref Quaternion localRotation,
        ref Vec3 localPosition)
    {
        var overlayReferenceRotation = _overlayReferenceRotation.TryGetValue(bone.Name, out var referenceRotation)
            ? referenceRotation
            : Quaternion.Identity;
        var delta = (overlayBone.LocalRotation * overlayReferenceRotation.Conjugated()).Normalized();
        var scaledDelta = Quaternion.Slerp(Quaternion.Identity, delta, overlayWeight);
        localRotation = (scaledDelta * localRotation).Normalized();

        if (bone.Parent != null)
        {
            var overlayReferencePosition = _overlayReferencePosition.TryGetValue(bone.Name, out var referencePosition)
                ? referencePosition
                : bone.Offset;
            localPosition += (overlayBone.LocalPosition - overlayReferencePosition) * overlayWeight;
        }
    }

    private Quaternion ApplyMaskOffsets(string boneName, Quaternion localRotation)
    {
        if (_maskOffsets.Count == 0)
        {
            return localRotation;
        }

        var result = localRotation;
        // Quaternion products do not commute, so offsets are applied in ordinal key order to keep
        // the result independent of dictionary insertion order.
        foreach (var maskOffsetPair in _maskOffsets.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
        {
            // Offsets whose mask has left the project, which do not weight this bone or whose
            // blend is zero contribute nothing.
            if (!_project.BoneMasks.TryGetValue(maskOffsetPair.Key, out var mask) ||
                !mask.Weights.TryGetValue(boneName, out var boneWeight) ||
                boneWeight <= 0f ||
                maskOffsetPair.Value.Blend <= 0f)
            {
                continue;
            }

            var appliedWeight = System.Math.Clamp(boneWeight * maskOffsetPair.Value.Blend, 0f, 1f);
            if (appliedWeight <= 0f)
            {
                continue;
            }

            // Each offset is scaled by bone weight times blend and pre-multiplied onto the
            // accumulated rotation; a 40-degree offset at weight 0.5 adds 20 degrees.
            result = (Quaternion.Slerp(Quaternion.Identity, maskOffsetPair.Value.Rotation, appliedWeight) * result).Normalized();
        }

        return result;
    }

    private LayeredPlaybackState BuildCurrentState(
        Dictionary<string, float> overlayWeightsByBone,
        Dictionary<string, string> dominantChannelByBone)
    {
        // Base events are listed before overlay events, each tagged with its channel name.
        var firedEvents = new List<ResolvedAnimEvent>();
        foreach (var eventName in _baseController.CurrentState.FiredEvents)
        {
            firedEvents.Add(new ResolvedAnimEvent
            {
                ChannelName = BaseChannelName,
                EventName = eventName,
            });
        }

        foreach (var eventName in _overlayController.CurrentState.FiredEvents)
        {
            firedEvents.Add(new ResolvedAnimEvent
            {
                ChannelName = OverlayChannelName,
                EventName = eventName,
            });
        }

        return new LayeredPlaybackState
        {
            Playing = _baseController.Playing || _overlayController.Playing || _overlayBlend.Current > OverlayBlendEpsilon || _overlayBlend.Target > OverlayBlendEpsilon,
            BaseState = CloneState(_baseController.CurrentState),
            OverlayState = CloneState(_overlayController.CurrentState),
            OverlayMaskName = _overlayMaskName,
            OverlayBlend = _overlayBlend.Current,
            OverlayBlendMode = _overlayBlendMode,
            FiredEvents = firedEvents,
            OverlayWeightsByBone = overlayWeightsByBone,
            DominantChannelByBone = dominantChannelByBone,
        };
    }

    private bool TryResolvePlayableClip(
        string clipName,
        out string resolvedClipName,
        out AnimClip clip,
        out ClipData clipData)
    {
        // The out values are reset first, and callers read them only when the method returns true.
        resolvedClipName = string.Empty;
        clip = null!;
        clipData = null!;

        if (!ProjectNameResolver.TryResolveClipName(_project, clipName, out resolvedClipName) ||
            !_project.Clips.TryGetValue(resolvedClipName, out var resolvedClipData) ||
            resolvedClipData == null ||
            resolvedClipData.Phases == null ||
            resolvedClipData.Phases.Count == 0 ||
            resolvedClipData.TotalDur <= 0f)
        {
            return false;
        }

        clipData = resolvedClipData;
        // A cached clip returns before the stance check, so stances are validated only the first
        // time a clip compiles.
        if (_compiledClips.TryGetValue(resolvedClipName, out var cachedClip) && cachedClip != null)
        {
            clip = cachedClip;
            return true;
        }

        if (resolvedClipData.Phases.Any(phase =>
                !ProjectNameResolver.TryResolveStanceName(_project, phase.Stance, out _)))
        {
            return false;
        }

        // A compile that yields no phases is not cached, so the next call tries again.
        clip = AnimClipCompiler.Compile(resolvedClipName, _project);
        if (clip.Phases.Count == 0)
        {
            return false;
        }

        _compiledClips[resolvedClipName] = clip;
        return true;
    }

    private static ResolvedPlaybackState CloneState(ResolvedPlaybackState source)
    {
        // Fired events are copied with ToArray, so the snapshot keeps its own event list, separate
        // from the controller's state.
        return new ResolvedPlaybackState
        {
            Playing = source.Playing,
            ClipName = source.ClipName,
            Duration = source.Duration,
            Loop = source.Loop,
            PhaseIndex = source.PhaseIndex,
            PhaseCount = source.PhaseCount,
            PhaseProgress = source.PhaseProgress,
            NormalizedClipTime = source.NormalizedClipTime,
            ActiveTargetStance = source.ActiveTargetStance,
            IsCrossfading = source.IsCrossfading,
            CrossfadeProgress = source.CrossfadeProgress,
            CrossfadeFromStance = source.CrossfadeFromStance,
            CrossfadeToStance = source.CrossfadeToStance,
            FiredEvents = source.FiredEvents.ToArray(),
        };
    }

    /// <summary>
    /// Ramps the blend linearly from _start to Target over _duration, using the blend-in duration
    /// when rising and the blend-out duration when falling. From 0.2 toward 1 with a 0.05 second
    /// blend-in, Current reaches 0.6 after 0.025 seconds.
    /// </summary>
    private sealed class OverlayBlendState
    {
        private float _start;
        private float _elapsed;
        private float _duration;

        public float Current { get; private set; }
        public float Target { get; private set; }
        public float BlendInDuration { get; private set; } = 0.05f;
        public float BlendOutDuration { get; private set; } = 0.08f;

        public void SetTarget(float targetBlend, float blendInDuration, float blendOutDuration)
        {
            BlendInDuration = MathF.Max(OverlayBlendEpsilon, blendInDuration);
            BlendOutDuration = MathF.Max(OverlayBlendEpsilon, blendOutDuration);

            var clampedTarget = System.Math.Clamp(targetBlend, 0f, 1f);
            var duration = ResolveDuration(Current, clampedTarget, BlendInDuration, BlendOutDuration);
            // A target that is already reached snaps all fields and leaves no ramp pending.
            if (ApproximatelyEqual(Current, clampedTarget))
            {
                _start = clampedTarget;
                Current = clampedTarget;
                Target = clampedTarget;
                _elapsed = 0f;
                _duration = 0f;
                return;
            }

            // Repeating the same target and duration every frame leaves a running ramp alone
            // instead of restarting it from Current.
            if (ApproximatelyEqual(Target, clampedTarget) && ApproximatelyEqual(_duration, duration))
            {
                return;
            }

            _start = Current;
            Target = clampedTarget;
            _elapsed = 0f;
            _duration = duration;
        }

        public void Advance(float deltaTime)
        {
            // Once the blend has arrived, it snaps exactly onto Target.
            if (ApproximatelyEqual(Current, Target))
            {
                Current = Target;
                _elapsed = _duration;
                return;
            }

            if (deltaTime <= 0f)
            {
                return;
            }

            // A zero duration finishes the ramp in one step; SetTarget floors durations, so this
            // happens only before any ramp has been set.
            if (_duration <= 0f)
            {
                Current = Target;
                _elapsed = 0f;
                return;
            }

            _elapsed = System.Math.Min(_elapsed + deltaTime, _duration);
            var progress = _elapsed / _duration;
            Current = _start + (Target - _start) * progress;
            // Forces exact arrival so rounding in the division cannot leave Current just short of
            // Target.
            if (_elapsed >= _duration)
            {
                Current = Target;
            }
        }

        private static float ResolveDuration(float currentBlend, float targetBlend, float blendInDuration, float blendOutDuration)
        {
            // Equal values take the blend-out duration, but SetTarget has already snapped that
            // case.
            if (targetBlend > currentBlend)
            {
                return MathF.Max(OverlayBlendEpsilon, blendInDuration);
            }

            return MathF.Max(OverlayBlendEpsilon, blendOutDuration);
        }

        private static bool ApproximatelyEqual(float a, float b)
        {
            return MathF.Abs(a - b) <= 0.0001f;
        }
    }

    private readonly record struct MaskOffsetState(Quaternion Rotation, float Blend);
}
