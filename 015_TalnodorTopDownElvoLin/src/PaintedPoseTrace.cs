/*
 * Records arm bone positions from solved rig frames when the TOPDOWN_POSE_TRACE environment
 * variable names a directory, and writes them to that directory as JSON when the trace is disposed
 * or the process exits. Each sample also carries clip, swing stage, blend state and a
 * pivot-relation class. Record also passes non-refused frames to an optional quality recorder,
 * which is switched on independently of the sample buffer. A frame sequence already seen for an
 * actor is skipped. Dispose runs once, unhooks the exit handler and writes the surviving samples
 * oldest first.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Aldeto;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>Opt-in proof that the solved, presented bones are the bones that were painted.</summary>
internal sealed class PaintedPoseTrace : IDisposable
{
    private static readonly ArmBoneBinding[] Arms = [ArmBoneBinding.Left, ArmBoneBinding.Right];
    /// <summary>
    /// Null when the variable is unset or whitespace, which turns sampling off. Otherwise this is a
    /// ring of 16384 slots: once full, new samples overwrite the oldest.
    /// </summary>
    private readonly Sample[]? _samples = string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("TOPDOWN_POSE_TRACE"))
        ? null
        : new Sample[16384];
    private readonly string? _path = Environment.GetEnvironmentVariable("TOPDOWN_POSE_TRACE");
    private readonly RigPoseQualityRecorder? _quality = RigPoseQualityRecorder.FromEnvironment();
    // Distinguish overlapping game and solver-review processes.
    private readonly string _id = Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Last frame sequence recorded per actor id, so a repeated frame is dropped.
    /// </summary>
    private readonly Dictionary<int, long> _lastFrames = [];
    /// <summary>
    /// Counts every sample ever written and is never capped. Taken modulo the buffer length it is
    /// the next write slot, and Dispose uses it to work out which slots survive.
    /// </summary>
    private int _count;
    private bool _disposed;

    public PaintedPoseTrace()
    {
        // The exit handler is hooked only when there is a recorder that needs flushing.
        if (_samples is not null || _quality is not null)
            AppDomain.CurrentDomain.ProcessExit += OnExit;
    }

    /// <param name="grip">
    /// The grip interaction for the owner rendered from this rig — never derived from <see cref="RigPaint"/>.
    /// </param>
    public void Record(ElvoLinRigAdapter rig, RigPoseFrame frame, in RigPaint paint,
        GripOutcome grip = GripOutcome.Held, bool redraw = false)
    {
        // Refused grips are kept out of the quality recorder but still reach the sample buffer
        // below.
        if (grip != GripOutcome.Refused)
            _quality?.Record(rig.ParentIndices, frame, false);

        if (_samples is null) return;

        // FrameSequence is per TalnodorScene and both the main window and solver review publish one:
        // recording the game's sequence plus the review's sequence — or a redrawn frame — ranks one
        // solve twice and evicts history the other way.
        if (grip != GripOutcome.Refused && frame.ActorId is { } actor && frame.FrameSequence > 0)
        {
            // Refused grips, frames without an actor id and frames with sequence 0 skip this check
            // and are always sampled.
            if (_lastFrames.TryGetValue(actor, out var last) && last == frame.FrameSequence)
                return;
            // Clears the whole map at 1024 actors to bound memory, so a frame repeated just after
            // the clear is recorded once more.
            if (_lastFrames.Count >= 1024) _lastFrames.Clear();
            _lastFrames[actor] = frame.FrameSequence;
        }

        Vector2 Position(string name)
        {
            // Throws if the rig lacks the named bone; only palm and body are checked beforehand.
            var bone = frame.Bones[rig.BoneIndices[name]];
            return new(bone.WorldX, bone.WorldY);
        }

        foreach (var binding in Arms)
        {
            // An arm is skipped when the rig has no palm or no body bone, so a frame yields zero,
            // one or two samples.
            if (!rig.BoneIndices.ContainsKey(binding.Palm) || !rig.BoneIndices.ContainsKey("body")) continue;
            var shoulder = Position(binding.Shoulder);
            var elbow = Position(binding.Elbow);
            var wrist = Position(binding.Wrist);
            var body = Position("body");
            // Classifies in the XY plane with +Z as the normal and a 0.02 tolerance.
            var relation = global::ElvoLin.Core.IK.PivotRelationSignal.ClassifyRelative(
                Vec(shoulder), Vec(elbow), Vec(wrist), Vec(body), global::ElvoLin.Core.Math.Vec3.UnitZ, 0.02f);
            _samples![_count++ % _samples!.Length] = new(
                frame.ActorId,
                frame.FrameSequence,
                frame.DeltaSeconds,
                paint.Clip,
                paint.Swing?.Stage,
                paint.Swing?.Progress,
                frame.IsBlending,
                frame.BlendFromCommittedAction,
                binding == ArmBoneBinding.Left,
                shoulder,
                elbow,
                wrist,
                Position(binding.Palm),
                body,
                relation,
                rig.BoneIndices.ContainsKey(binding.Grip) ? Position(binding.Grip) : Position(binding.Palm),
                grip,
                redraw);
        }
    }

    private void OnExit(object? sender, EventArgs args) => Dispose();

    public void Dispose()
    {
        // ProcessExit and an explicit Dispose can both arrive here; the flag makes the second call
        // a no-op.
        if (_disposed) return;
        _disposed = true;
        AppDomain.CurrentDomain.ProcessExit -= OnExit;
        _quality?.Dispose();
        if (_samples is null || _path is null) return;
        try
        {
            Directory.CreateDirectory(_path);
            // With 16384 slots and _count 20000, indices 3616 through 19999 map to slots
            // 3616..16383 and then 0..3615, which is oldest first. With _count 100 it takes slots
            // 0..99.
            var kept = Enumerable.Range(Math.Max(0, _count - _samples.Length), Math.Min(_count, _samples.Length))
                .Select(i => _samples[i % _samples.Length]);
            // Process id plus the random short id keep files from separate processes in one
            // directory apart.
            File.WriteAllText(Path.Combine(_path, $"painted-{Environment.ProcessId}-{_id}.json"), JsonSerializer.Serialize(
                new { Assembly = typeof(RigUnitPainter).Assembly.Location, TotalRecords = _count, Records = kept },
                new JsonSerializerOptions { IncludeFields = true, Converters = { new JsonStringEnumConverter() } }));
        }
        // Tracing must stay best-effort.
        catch (IOException exception)
        {
            // A failed write is reported as a warning instead of being thrown from Dispose.
            FrameworkDiagnostics.Warn("POSETRACE write-failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Lifts a 2D position to Z = 0 for the ElvoLin classifier.
    /// </summary>
    private static global::ElvoLin.Core.Math.Vec3 Vec(Vector2 p) => new(p.X, p.Y, 0f);

    /// <summary>
    /// One arm of one frame. Enums are serialized by name through the string enum converter.
    /// </summary>
    private readonly record struct Sample(
        int? Actor,
        long Sequence,
        float DeltaSeconds,
        string Clip,
        SwingStage? Stage,
        float? Progress,
        bool Blending,
        bool ActionReturn,
        bool Left,
        Vector2 Shoulder,
        Vector2 Elbow,
        Vector2 Wrist,
        Vector2 Palm,
        Vector2 Body,
        global::ElvoLin.Core.IK.RelativeAxisSide Relation,
        Vector2 GripPoint,
        GripOutcome Grip,
        bool Redraw);
}
