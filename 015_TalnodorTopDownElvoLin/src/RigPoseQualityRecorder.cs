/*
 * Captures the final presented joint poses of one actor, frame by frame, and writes them once as a
 * JSON quality sequence for offline review. Each `Record` call validates the frame against the
 * first accepted one. The first rule it breaks stops capture for good and adds a reason to a
 * shared note set. `Dispose` builds the sequence through `RigPoseQualityAdapter`, with or without
 * a profile, sorts the notes into scope limits and coverage notes, and shrinks the frame list
 * until the output fits. It then writes a new file. Creation goes through `FromEnvironment` or the
 * constructor, and the recorder must be disposed for anything to be written.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talnodor.TopDown.Core;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>Records one long-lived active rig as final presented joint geometry for application-owned quality review.</summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Optional diagnostic capture must never disrupt the 60 FPS render path.")]
public sealed class RigPoseQualityRecorder : IDisposable
{
    /// <summary>Upper bound for review artifacts.</summary>
    public const int MaximumFrames = 512;

    /// <summary>Public review body limit after a readable truncation marker is added.</summary>
    public const int MaximumOutputBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Caps the profile file that `FromEnvironment` will read; its length is checked before any
    /// JSON parsing.
    /// </summary>
    private const int MaximumProfileBytes = 1024 * 1024;
    private readonly string _outputPath;
    private readonly global::ElvoLin.Core.Quality.PoseQualityProfile? _profile;
    private readonly int _ruleCount;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, for both the
    /// profile input and the written output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly List<RigPoseQualitySample> _samples = [];
    private readonly HashSet<long> _frameIds = [];
    /// <summary>
    /// Starts with the phase and cycle notes. `Dispose` may move these into scope limits, and
    /// whatever is left here becomes coverage notes.
    /// </summary>
    private readonly HashSet<string> _notes = new(StringComparer.Ordinal) { PhaseNote, CycleNote };
    private const string PhaseNote = "phase_metadata_not_supplied";
    private const string CycleNote = "capture_window_not_a_declared_cycle";
    private const string OtherActorsNote = "other_actor_frames_ignored";
    public const string LeadingSamplesDropped = "leading_samples_before_steady_timing_dropped";
    /// <summary>
    /// `_parents` and `_actor` are fixed by the first frame that passes validation, and every later
    /// frame is compared against them.
    /// </summary>
    private int[]? _parents;
    private int? _actor;
    private double? _lastEvaluationSeconds;
    /// <summary>
    /// Stays zero until a frame with a positive sequence number is accepted, so the reset check
    /// only applies after that.
    /// </summary>
    private long _lastFrameId;
    /// <summary>
    /// Once set, `Record` ignores all further frames and `Dispose` marks the sequence incomplete.
    /// </summary>
    private bool _stopped;
    private bool _disposed;

    public RigPoseQualityRecorder(string outputPath, global::ElvoLin.Core.Quality.PoseQualityProfile? profile = null)
    {
        // A relative path such as "trace.json" is rejected, so the output location never depends
        // on the current directory.
        if (string.IsNullOrWhiteSpace(outputPath) || !Path.IsPathFullyQualified(outputPath))
        {
            throw new ArgumentException("Quality capture requires an explicit absolute output file path.", nameof(outputPath));
        }

        _outputPath = Path.GetFullPath(outputPath);
        if (profile is null)
        {
            return;
        }

        global::ElvoLin.Core.Quality.PoseQualityEvaluator.ValidateProfile(profile);
        // The serialize-then-deserialize round trip stores a separate copy, so later changes to
        // the caller's profile object do not reach this recorder.
        _profile = JsonSerializer.Deserialize<global::ElvoLin.Core.Quality.PoseQualityProfile>(
            JsonSerializer.Serialize(profile, JsonOptions), JsonOptions)!;
        // Total rule count across every rule kind. `Record` uses it in the capture limit check,
        // and without a profile it stays zero so that check never trips.
        _ruleCount = _profile.Segments.Count + _profile.Collisions.Count + _profile.Bends.Count +
                     _profile.Rotations.Count + _profile.SwingTwists.Count + _profile.Contacts.Count + _profile.Balance.Count;
    }

    /// <summary>Returns null unless capture identity is explicitly configured; explicit profile input is bounded and owner-validated.</summary>
    internal static RigPoseQualityRecorder? FromEnvironment()
    {
        // An unset or blank variable means capture is off, with no warning.
        var outputPath = Environment.GetEnvironmentVariable("TALNODOR_QUALITY_TRACE");
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return null;
        }

        try
        {
            global::ElvoLin.Core.Quality.PoseQualityProfile? profile = null;
            var profilePath = Environment.GetEnvironmentVariable("TALNODOR_QUALITY_PROFILE");
            if (!string.IsNullOrWhiteSpace(profilePath))
            {
                if (!Path.IsPathFullyQualified(profilePath))
                {
                    throw new ArgumentException("Quality profile requires an explicit absolute JSON file path.");
                }

                // The stream is opened for reading only and disposed at the end of this block,
                // after parsing.
                using var profileStream = new FileStream(profilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (profileStream.Length > MaximumProfileBytes)
                {
                    throw new ArgumentException("Quality profile exceeds 1 MiB.");
                }

                profile = JsonSerializer.Deserialize<global::ElvoLin.Core.Quality.PoseQualityProfile>(profileStream, JsonOptions)
                    ?? throw new ArgumentException("Quality profile JSON must contain an explicit profile object.");
            }

            return new RigPoseQualityRecorder(outputPath, profile);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException
            or JsonException or NotSupportedException)
        {
            Warn("disabled: " + error.Message);
            return null;
        }
    }

    /// <summary>Builds the versioned application identity carried by each review bundle.</summary>
    public static string BuildIdentity { get; } = string.Join("; ",
        new[] { System.Reflection.Assembly.GetEntryAssembly(), typeof(RigPoseQualityRecorder).Assembly }
            .Where(assembly => assembly is not null)
            .Distinct()
            .Select(assembly => assembly!.GetName().Name + " " +
                                (assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                                     ?.InformationalVersion ??
                                 assembly.GetName().Version?.ToString() ?? "unversioned")));

    /// <summary>
    /// Treats rotations as available.
    /// </summary>
    public void Record(IReadOnlyList<int> parentIndices, RigPoseFrame frame) =>
        Record(parentIndices, frame, true);

    public void Record(IReadOnlyList<int> parentIndices, RigPoseFrame frame, bool rotationsAvailable)
    {
        // The checks run in a fixed order. Silent skips (other actor, duplicate sequence) come
        // before the checks that stop capture.
        if (_disposed || _stopped)
        {
            return;
        }

        if (frame is null || parentIndices is null || frame.Bones is null)
        {
            Stop("invalid_final_pose");
            return;
        }

        // Before the first sample `_actor` is null and is set by that frame. After that, frames
        // from other actors are skipped with a note instead of stopping capture.
        if (_samples.Count > 0 && frame.ActorId != _actor)
        {
            _notes.Add(OtherActorsNote);
            return;
        }

        // A positive sequence number that was already recorded is dropped silently. Zero or
        // negative numbers are never deduplicated.
        if (frame.FrameSequence > 0 && _frameIds.Contains(frame.FrameSequence))
        {
            return;
        }

        // Each limit is checked as if this frame were added. For example, 300 stored samples of
        // 100 bones gives 301 × 100 = 30,100, compared with the adapter's joint sample limit. The
        // long cast keeps these products from overflowing.
        if (_samples.Count >= MaximumFrames || ((long)(_samples.Count + 1) * frame.Bones.Count) > RigPoseQualityAdapter.MaximumJointSamples ||
            ((long)(_samples.Count + 1) * _ruleCount) > RigPoseQualityAdapter.MaximumJointSamples)
        {
            Stop("capture_limit_reached");
            return;
        }

        var joints = frame.Bones.Count;
        // The joint count is bounded by the same 512 as the frame limit, and every bone needs
        // exactly one parent entry.
        if (joints is < 1 or > MaximumFrames || parentIndices.Count != frame.Bones.Count)
        {
            Stop("invalid_joint_or_hierarchy_count");
            return;
        }

        if (_samples.Count > 0)
        {
            // The parent table and the ordered bone names must match the first sample exactly,
            // with names compared ordinally.
            if (_parents is null || !parentIndices.SequenceEqual(_parents) || !frame.Bones.Select(b => b.Name).SequenceEqual(
                    _samples[0].Frame.Bones.Select(b => b.Name), StringComparer.Ordinal))
            {
                Stop("joint_topology_changed");
                return;
            }
        }

        // A smaller sequence number than the last one stops capture. An equal positive number was
        // already dropped by the duplicate check.
        if (frame.FrameSequence > 0 && _lastFrameId > frame.FrameSequence)
        {
            Stop("frame_sequence_reset");
            return;
        }

        // Only the planar world position and the four quaternion components are checked.
        if (frame.Bones.Any(b => !float.IsFinite(b.WorldX) || !float.IsFinite(b.WorldY) ||
            !float.IsFinite(b.QuatX) || !float.IsFinite(b.QuatY) || !float.IsFinite(b.QuatZ) || !float.IsFinite(b.QuatW)))
        {
            Stop("invalid_final_joint_numbers");
            return;
        }

        if (frame.EvaluationSeconds is not { } seconds)
        {
            Stop("missing_evaluation_clock");
            return;
        }

        if (!double.IsFinite(seconds) || seconds < 0)
        {
            Stop("invalid_evaluation_clock");
            return;
        }

        if (_lastEvaluationSeconds is { } previousSeconds)
        {
            if (seconds < previousSeconds)
            {
                Stop("evaluation_clock_reset");
                return;
            }

            // Steps under one microsecond count as no progress; for example, 1.0 followed by
            // 1.0000005 stops capture.
            if (seconds - previousSeconds < 0.000001)
            {
                Stop("non_increasing_evaluation_clock");
                return;
            }
        }

        // Validate one sample immediately so malformed or oversized parent tables can never be accepted as evidence.
        if (_samples.Count == 0)
        {
            // These are assigned before the trial conversion, so if it fails `_parents` is set but
            // no sample exists, and `Dispose` takes the empty-sequence branch.
            _parents = parentIndices.ToArray();
            _actor = frame.ActorId;
            try
            {
                // The converted result is discarded. Only an `ArgumentException` stops capture;
                // any other exception propagates out of `Record`.
                _ = RigPoseQualityAdapter.ToRawSequence(
                    [new(0, frame)], _parents, "presented-joints");
            }
            catch (ArgumentException)
            {
                Stop("invalid_joint_names_or_hierarchy");
                return;
            }
        }

        // Frames without a positive sequence number are still accepted but flagged in the coverage
        // notes.
        if (frame.FrameSequence <= 0)
        {
            _notes.Add("missing_frame_sequence_identity");
        }

        if (frame.FrameSequence > 0)
        {
            _frameIds.Add(frame.FrameSequence);
            _lastFrameId = frame.FrameSequence;
        }

        _lastEvaluationSeconds = seconds;
        // The bones are copied into a new array so that later changes to the caller's list do not
        // alter stored samples. Attachments are cleared on the stored copy.
        _samples.Add(new RigPoseQualitySample(
            seconds, frame with { Bones = frame.Bones.ToArray(), Attachments = Array.Empty<RigAssetSlot>() })
        {
            RotationsAvailable = rotationsAvailable
        });
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters",
        Justification = "Telemetry reason codes are stable invariant constants, not UI text.")]
    public void Dispose()
    {
        // Repeated calls do nothing, so the file is written at most once.
        if (_disposed)
        {
            return;
        }

        // Set before writing, so a failed write is not retried on a later call.
        _disposed = true;
        try
        {
            var scopeNotes = new List<string>();
            // Runs only with a profile, on a capture that was not stopped. It drops leading
            // samples while the first gap exceeds the profile's maximum and always keeps at least
            // two. With a maximum of 0.1 and samples at 0, 0.5, 0.52, the 0 sample is removed and
            // the 0.02 gap then passes.
            while (_profile is not null && !_stopped && _samples.Count > 2 &&
                   _samples[1].Seconds - _samples[0].Seconds > _profile.MaxSampleGapSeconds + 0.000001)
            {
                _samples.RemoveAt(0);
                if (!scopeNotes.Contains(LeadingSamplesDropped))
                {
                    scopeNotes.Add(LeadingSamplesDropped);
                }
            }
            global::ElvoLin.Core.Quality.PoseQualitySequence sequence;
            if (_samples.Count > 0 && _parents is not null)
            {
                // Hashes the first sample's layout together with the profile.
                var identityInput = PreparedIdentity(_samples[0].Frame, _parents, _profile);
                // Completeness follows whether capture was stopped. With no profile, only the raw
                // sequence is built.
                sequence = _profile is null
                    ? RigPoseQualityAdapter.ToRawSequence(_samples, _parents, "presented-joints",
                        BuildIdentity, identityInput, complete: !_stopped)
                    : RigPoseQualityAdapter.ToSequence(_samples, _parents, _profile, "presented-joints",
                        BuildIdentity, identityInput, complete: !_stopped);
            }
            else
            {
                // Reached when no sample was accepted. It writes a placeholder that lists every
                // missing input.
                sequence = new global::ElvoLin.Core.Quality.PoseQualitySequence
                {
                    Profile = _profile,
                    Complete = false,
                    StageOrder = ["presented-joints"]
                };
                sequence.CoverageNotes.AddRange(["no_final_pose_samples", "missing_source_revision", "missing_prepared_hash",
                    "missing_actor_identity", "contacts_not_supplied:presented-joints",
                    "final_surfaces_not_supplied:presented-joints"]);
                sequence.ScopeLimits.Add("planar_xy_rig_units_no_joint_depth");
                if (_profile is null)
                {
                    sequence.CoverageNotes.Add("missing_profile");
                }
            }

            // With no profile this is true, so the phase note stays a coverage note. With a
            // profile, it becomes a scope limit unless balance rules or phase lists exist.
            var phaseSemanticsSupplied = _profile is null ||
                _profile.Balance.Count > 0 || _profile.Contacts.Any(rule => rule.Phases.Count > 0) ||
                _profile.Collisions.Any(rule => rule.AllowedPhases.Count > 0);
            foreach (var note in new[] { CycleNote, OtherActorsNote, PhaseNote })
            {
                if (note != PhaseNote || !phaseSemanticsSupplied)
                {
                    if (_notes.Remove(note))
                    {
                        scopeNotes.Add(note);
                    }
                }
            }

            // Merging, deduplicating and ordinal sorting make the note order deterministic from
            // run to run.
            sequence.ScopeLimits = sequence.ScopeLimits.Concat(scopeNotes).Distinct(StringComparer.Ordinal).OrderBy(note => note, StringComparer.Ordinal).ToList();
            sequence.CoverageNotes = sequence.CoverageNotes.Concat(_notes).Distinct(StringComparer.Ordinal).OrderBy(note => note, StringComparer.Ordinal).ToList();
            var bytes = JsonSerializer.SerializeToUtf8Bytes(sequence, JsonOptions);
            // Halving keeps the earliest frames, for example 512 → 256 → 128, and marks the result
            // incomplete on each pass.
            while (bytes.Length > MaximumOutputBytes && sequence.Frames.Count > 1)
            {
                var keep = sequence.Frames.Count / 2;
                sequence.Frames.RemoveRange(keep, sequence.Frames.Count - keep);
                sequence.Complete = false;
                if (!sequence.CoverageNotes.Contains("capture_json_limit_reached"))
                {
                    sequence.CoverageNotes.Add("capture_json_limit_reached");
                }

                bytes = JsonSerializer.SerializeToUtf8Bytes(sequence, JsonOptions);
            }

            // If a single frame still exceeds the limit, the throw is caught below and only a
            // warning is logged.
            if (bytes.Length > MaximumOutputBytes)
            {
                throw new ArgumentException("Quality capture exceeds the 16 MiB review body limit.");
            }

            // `CreateNew` throws if the file already exists; the catch turns that into a warning,
            // so an existing file is never overwritten.
            using var output = new FileStream(_outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            output.Write(bytes);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException
            or JsonException or NotSupportedException)
        {
            Warn("write-failed: " + error.Message);
        }
    }

    private static string PreparedIdentity(RigPoseFrame frame, int[] parents,
        global::ElvoLin.Core.Quality.PoseQualityProfile? profile)
    {
        // Each line is "boneName:parentIndex" in bone order, so renaming or reparenting a bone
        // changes the hash.
        var layout = string.Join("\n", frame.Bones.Select((bone, index) => bone.Name + ":" + parents[index].ToString()));
        var profileJson = profile is null ? string.Empty : JsonSerializer.Serialize(profile, JsonOptions);
        return "rig-layout-and-profile-sha256:" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(layout + "\n" + profileJson))).ToLowerInvariant();
    }

    /// <summary>
    /// After the first call `Record` returns early, so a capture normally ends with a single stop
    /// reason.
    /// </summary>
    private void Stop(string reason)
    {
        _stopped = true;
        _notes.Add(reason);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters",
        Justification = "Diagnostics use fixed invariant prefixes.")]
    private static void Warn(string message)
    {
        // Any failure in diagnostics is swallowed, so warnings can never throw into capture or
        // rendering.
        try { FrameworkDiagnostics.Warn("QUALITYTRACE " + message); }
        catch {}
    }
}
