using System.Text.Json;
using ElvoLin.Core.Animation;
using ElvoLin.Core.AnimationContracts;
using ElvoLin.Core.Models;
using ElvoLin.Core.Serialization;
using Talnodor.TopDown.Aldeto;
using Talnodor.TopDown.Core;
using Numerics = System.Numerics;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>What one actor asks its rig to play this frame.</summary>
public readonly record struct RigPlaybackRequest(string Clip, SwingSample? Swing, float GroundSpeed);

/// <summary>
/// One ElvoLin project checked against its rig contract, sampled into top-down frames. Clips are
/// baked once through ElvoLin's own clip sampler; each actor keeps its own playback clock.
/// Projects with a motion profile are turned from its axes (default +Y up, +Z forward) onto the
/// painter's ground plane; projects without one are already authored top-down (X forward, Y left).
/// </summary>
public sealed class ElvoLinRigAdapter
{
    const int BakeFps = 30;

    readonly ElvoLinProject _project;
    readonly Numerics.Quaternion _toGround;
    readonly Dictionary<string, SampledClip> _baked = new(StringComparer.Ordinal);
    readonly Dictionary<int, Playback> _actors = new();
    readonly RigAssetSlot[] _attachments;

    ElvoLinRigAdapter(ElvoLinProject project)
    {
        _project = project;
        var axes = project.MotionProfile?.Axes;
        _toGround = axes is null ? Numerics.Quaternion.Identity : GroundBasis(axes.ForwardVector, axes.UpVector);
        var bones = project.Bones ?? [];
        var indices = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < bones.Count; i++) indices[bones[i].Name] = i;
        BoneIndices = indices;
        ParentIndices = bones.Select(b => b.Parent is { } parent && indices.TryGetValue(parent, out int index) ? index : -1).ToArray();
        ClipNames = project.Clips.Keys.Order(StringComparer.Ordinal).ToArray();
        _attachments = project.BoneAssets
            .Where(pair => indices.ContainsKey(pair.Key))
            .Select(pair => new RigAssetSlot(indices[pair.Key], pair.Key, pair.Value.AssetId, bones[indices[pair.Key]].RenderOrder, false))
            .OrderBy(slot => slot.RenderOrder).ToArray();
        RestPose = Convert(SkeletonBuilder.BuildFromProject(project).GetWorldPose());
        // The rest span is the larger ground extent of the bind pose, never below a centimetre.
        float minX = RestPose.Min(b => b.WorldX), maxX = RestPose.Max(b => b.WorldX);
        float minY = RestPose.Min(b => b.WorldY), maxY = RestPose.Max(b => b.WorldY);
        RestSpanMetres = MathF.Max(.01f, MathF.Max(maxX - minX, maxY - minY));
    }

    public IReadOnlyList<string> ClipNames { get; }
    public IReadOnlyDictionary<string, int> BoneIndices { get; }
    public IReadOnlyList<int> ParentIndices { get; }
    public IReadOnlyList<RigPoseBone> RestPose { get; }
    public float RestSpanMetres { get; }
    public IEnumerable<int> TrackedActorIds => _actors.Keys;

    /// <summary>
    /// Loads the project and its contract. Null when either file is missing or malformed, the
    /// contract names another id, or the project breaks the contract.
    /// </summary>
    public static ElvoLinRigAdapter? TryLoad(string projectPath, string contractPath, string contractId)
    {
        if (!File.Exists(projectPath) || !File.Exists(contractPath)) return null;
        try
        {
            var project = ElvoLinJson.LoadFile(projectPath);
            var contract = JsonSerializer.Deserialize<AnimationRigContract>(File.ReadAllText(contractPath),
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (contract is null || !string.Equals(contract.AssetKey, contractId, StringComparison.Ordinal))
            {
                FrameworkDiagnostics.Warn($"Rig contract '{contractPath}' is not '{contractId}'.");
                return null;
            }
            var result = AnimationRigContractValidator.Validate(project, contract);
            if (!result.IsValid)
            {
                FrameworkDiagnostics.Warn($"Rig '{projectPath}' breaks contract '{contractId}': " +
                    string.Join("; ", result.Issues.Select(issue => issue.Code + " " + issue.Path)));
                return null;
            }
            if (project.Bones is not { Count: > 0 }) return null;
            return new ElvoLinRigAdapter(project);
        }
        catch (Exception exception) when (exception is JsonException or IOException or ArgumentException or InvalidDataException)
        {
            FrameworkDiagnostics.Warn($"Rig '{projectPath}' could not be loaded: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// The pose at normalized time <paramref name="u"/> of a clip, started from the first stance of
    /// <paramref name="leadIn"/> when given. Null for an unknown clip.
    /// </summary>
    public RigPoseFrame? Sample(string clip, float u, string? leadIn = null)
    {
        var baked = Bake(clip, leadIn);
        if (baked is null) return null;
        float t = float.IsFinite(u) ? Math.Clamp(u, 0f, 1f) : 0f;
        return Frame(baked.Frames[(int)MathF.Round(t * (baked.FrameCount - 1))]);
    }

    /// <summary>
    /// Advances the actor's clock for the requested clip and returns its pose. A new clip starts from
    /// its beginning; a swing places the clip by its attack split instead of the clock. Null for an
    /// unknown clip, so the caller can try a fallback.
    /// </summary>
    public RigPoseFrame? TryPose(int actorId, RigPlaybackRequest request, float deltaSeconds)
    {
        if (string.IsNullOrEmpty(request.Clip) || !_project.Clips.TryGetValue(request.Clip, out var clip)) return null;
        if (!_actors.TryGetValue(actorId, out var playback) || playback.Clip != request.Clip)
            _actors[actorId] = playback = new Playback(request.Clip);
        float duration = clip.TotalDur > 0 ? clip.TotalDur : 1f;
        float dt = float.IsFinite(deltaSeconds) ? Math.Clamp(deltaSeconds, 0f, .25f) : 0f;
        playback.Seconds += dt;
        float u;
        if (request.Swing is { } swing && TryGetAttackSplit(request.Clip, out var split))
        {
            float progress = float.IsFinite(swing.Progress) ? Math.Clamp(swing.Progress, 0f, 1f) : 0f;
            u = swing.Stage switch
            {
                SwingStage.Windup => split.WindupFraction * progress,
                SwingStage.Strike => split.WindupFraction + split.StrikeFraction * progress,
                _ => split.WindupFraction + split.StrikeFraction + split.RecoveryFraction * progress
            };
        }
        else u = clip.Loop ? playback.Seconds / duration % 1f : Math.Min(1f, playback.Seconds / duration);
        return Sample(request.Clip, u);
    }

    /// <summary>The windup, strike and recovery split of an attack clip; false for other clips.</summary>
    public bool TryGetAttackSplit(string clip, out AttackPhaseResolution split)
    {
        split = default;
        if (!_project.Clips.TryGetValue(clip, out var data) || data.AttackPhases is null && data.Events?.ContainsKey("hit") != true)
            return false;
        split = AttackPhaseResolver.Resolve(data);
        return true;
    }

    /// <summary>The rig's variant of a clip for a weapon family ("clip_family"), else the clip itself.</summary>
    public string ClipForFamily(string clip, string family) =>
        !string.IsNullOrEmpty(family) && _project.Clips.ContainsKey(clip + "_" + family) ? clip + "_" + family : clip;

    public void Forget(int actorId) => _actors.Remove(actorId);

    SampledClip? Bake(string clip, string? leadIn)
    {
        if (!_project.Clips.TryGetValue(clip, out var data) || data.Phases.Count == 0) return null;
        // A lead-in starts the clip from the first stance of that clip, the pose held before it.
        string? stance = leadIn is not null && _project.Clips.TryGetValue(leadIn, out var lead) && lead.Phases.Count > 0
            ? lead.Phases[0].Stance : null;
        string key = clip + "\n" + stance;
        if (!_baked.TryGetValue(key, out var baked))
            _baked[key] = baked = ClipSampler.Sample(_project, clip, BakeFps, 1, stance, 1);
        return baked;
    }

    RigPoseFrame Frame(SampledFrame sampled) => new(Convert(sampled.Bones), _attachments);

    RigPoseBone[] Convert(IReadOnlyList<BonePoseSnapshot> snapshots)
    {
        var bones = new RigPoseBone[BoneIndices.Count];
        foreach (var snapshot in snapshots)
        {
            if (!BoneIndices.TryGetValue(snapshot.Name, out int index)) continue;
            var position = Numerics.Vector3.Transform(
                new Numerics.Vector3(snapshot.WorldPosition.X, snapshot.WorldPosition.Y, snapshot.WorldPosition.Z), _toGround);
            var rotation = Numerics.Quaternion.Normalize(_toGround * new Numerics.Quaternion(
                snapshot.WorldRotation.X, snapshot.WorldRotation.Y, snapshot.WorldRotation.Z, snapshot.WorldRotation.W) *
                Numerics.Quaternion.Conjugate(_toGround));
            bones[index] = new RigPoseBone(snapshot.Name, position.X, position.Y, rotation.X, rotation.Y, rotation.Z, rotation.W);
        }
        return bones;
    }

    /// <summary>The rotation taking forward to +X, left (up × forward) to +Y and up to +Z.</summary>
    static Numerics.Quaternion GroundBasis(global::ElvoLin.Core.Math.Vec3 forward, global::ElvoLin.Core.Math.Vec3 up)
    {
        var f = Numerics.Vector3.Normalize(new Numerics.Vector3(forward.X, forward.Y, forward.Z));
        var u = Numerics.Vector3.Normalize(new Numerics.Vector3(up.X, up.Y, up.Z));
        var l = Numerics.Vector3.Cross(u, f);
        // Row-vector form: v × M gives (v·f, v·l, v·u).
        var matrix = new Numerics.Matrix4x4(
            f.X, l.X, u.X, 0,
            f.Y, l.Y, u.Y, 0,
            f.Z, l.Z, u.Z, 0,
            0, 0, 0, 1);
        return Numerics.Quaternion.CreateFromRotationMatrix(matrix);
    }

    sealed class Playback(string clip)
    {
        public string Clip { get; } = clip;
        public float Seconds;
    }
}
