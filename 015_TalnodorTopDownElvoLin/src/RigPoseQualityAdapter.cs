/*
 * Turns a time-ordered list of rig pose samples and a parent-index hierarchy into a
 * PoseQualitySequence holding one named stage per frame. Both public entry points go through
 * Convert. Convert first checks size budgets, the hierarchy and per-sample timing and topology. It
 * then builds each frame's QualityPose from planar joint positions, parent-relative rotations and
 * copied contact and surface data. Gaps in the evidence become sorted coverage notes or scope
 * limits, and the class keeps no state between calls.
 */
using System.Text.Json;
using ElvoLin.Core.Math;
using ElvoLin.Core.Quality;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>Positive planar pose entering the process-free rig-unit CSE evidence model.</summary>
public static class RigPoseQualityAdapter
{
    /// <summary>Maximum retained immutable renderable frames.</summary>
    public const int MaximumFrames = 4096;

    /// <summary>Maximum final joints retained per frame.</summary>
    public const int MaximumJoints = 512;

    /// <summary>Maximum joint samples compared with an enabled profile.</summary>
    public const int MaximumJointSamples = 250000;

    /// <summary>Mandatory scope limit when only joint evidence is supplied.</summary>
    public const string PlanarScopeLimit = "planar_xy_rig_units_no_joint_depth";

    /// <summary>Converts retained renderable frames into an immutable profiled CSE sequence.</summary>
    public static PoseQualitySequence ToSequence(
        IReadOnlyList<RigPoseQualitySample> samples,
        IReadOnlyList<int> parentIndices,
        PoseQualityProfile profile,
        string stage = "presented-joints",
        string sourceRevision = "",
        string preparedHash = "",
        bool complete = true)
    {
        // A null profile is rejected here, so only ToRawSequence can yield a sequence whose
        // coverage notes include "missing_profile".
        ArgumentNullException.ThrowIfNull(profile);
        return Convert(samples, parentIndices, profile, stage, sourceRevision, preparedHash, complete);
    }

    /// <summary>Converts retained frames with profile absence itself recorded as coverage evidence.</summary>
    public static PoseQualitySequence ToRawSequence(
        IReadOnlyList<RigPoseQualitySample> samples,
        IReadOnlyList<int> parentIndices,
        string stage = "presented-joints",
        string sourceRevision = "",
        string preparedHash = "",
        bool complete = true)
        => Convert(samples, parentIndices, null, stage, sourceRevision, preparedHash, complete);

    /// <summary>
    /// Validation happens before the sequence is built and while each sample is read. Any failure
    /// throws ArgumentException, and no partial sequence is returned.
    /// </summary>
    private static PoseQualitySequence Convert(
        IReadOnlyList<RigPoseQualitySample> samples,
        IReadOnlyList<int> parentIndices,
        PoseQualityProfile? profile,
        string stage,
        string sourceRevision,
        string preparedHash,
        bool complete)
    {
        ArgumentNullException.ThrowIfNull(samples);
        ArgumentNullException.ThrowIfNull(parentIndices);
        if (samples.Count is < 1 or > MaximumFrames || string.IsNullOrWhiteSpace(stage))
            throw new ArgumentException("Supply 1-4096 samples and an explicit stage.");
        if (profile is not null) PoseQualityEvaluator.ValidateProfile(profile);
        // The rule budget is the total number of profile rules times the sample count, and it is 0
        // when there is no profile. For example, 15 rules over 4096 samples gives 61,440 and
        // passes, while 100 rules over 4096 samples gives 409,600 and throws. The long cast stops
        // the product from overflowing int.
        if ((long)(profile is null ? 0 : profile.Segments.Count + profile.Collisions.Count + profile.Bends.Count
                + profile.Rotations.Count + profile.SwingTwists.Count
                + profile.Contacts.Count + profile.Balance.Count) * samples.Count > MaximumJointSamples)
            throw new ArgumentException("Profile and sample count exceed the bounded quality rule budget.");

        // The first sample fixes the actor identity, joint count and joint name order that every
        // later sample must match.
        RigPoseFrame first = samples[0]?.Frame ?? throw new ArgumentException("A final pose is required.");
        if (first.Bones is null) throw new ArgumentException("Final joints are required.");
        int joints = first.Bones.Count;
        // The joint-sample product is capped on its own terms. 60 joints allow all 4096 frames
        // (245,760), but 512 joints allow at most 488 frames.
        if (joints is < 1 or > MaximumJoints || parentIndices.Count != joints
                || (long)joints * samples.Count > MaximumJointSamples)
            throw new ArgumentException("Pose/hierarchy size exceeds the bounded quality capture.");
        string[] names = first.Bones.Select(bone => bone.Name).ToArray();
        if (names.Any(string.IsNullOrWhiteSpace) || names.Distinct(StringComparer.Ordinal).Count() != joints)
            throw new ArgumentException("Every final joint needs a unique explicit name.");
        int[] parents = parentIndices.ToArray();
        // Each joint's parent chain is walked until it reaches -1, the only accepted root marker.
        // Any other negative value, an out-of-range index, or a repeated visit throws. For
        // example, parents [-1,0,1] pass, but [1,0] fails because joint 0 leads to 1 and then back
        // to 0.
        for (int joint = 0; joint < joints; joint++)
        {
            var seen = new HashSet<int> { joint };
            int parent = parents[joint];
            while (parent != -1)
            {
                if (parent < 0 || parent >= joints || !seen.Add(parent))
                    throw new ArgumentException("Parent indices must form an acyclic in-frame hierarchy.");
                parent = parents[parent];
            }
        }
        // Serializing and deserializing the profile gives the sequence its own detached object, so
        // later changes to the caller's profile do not reach it.
        var sequence = new PoseQualitySequence
        {
            Profile = profile is null ? null : JsonSerializer.Deserialize<PoseQualityProfile>(
                JsonSerializer.Serialize(profile)),
            SourceRevision = sourceRevision ?? "", PreparedHash = preparedHash ?? "",
            Complete = complete, StageOrder = new List<string> { stage },
        };
        var coverage = new HashSet<string>(StringComparer.Ordinal);
        // These two limits are always reported, because positions carry no depth and joints carry
        // no collision volumes.
        var scope = new HashSet<string>(StringComparer.Ordinal) { PlanarScopeLimit, "joints_only:collision_volumes_not_declared" };
        // Each alias decides where a missing-evidence note goes. If a profile exists and declares
        // no rules of that kind, the note is only a scope limit. Otherwise, including when the
        // profile is null, it is a coverage gap. Rotations count as ruleless only when both
        // Rotations and SwingTwists are empty.
        HashSet<string> contactScope = profile is { Contacts.Count: 0 } ? scope : coverage;
        HashSet<string> collisionScope = profile is { Collisions.Count: 0 } ? scope : coverage;
        HashSet<string> rotationScope = profile is { Rotations.Count: 0, SwingTwists.Count: 0 } ? scope : coverage;
        if (profile is null) coverage.Add("missing_profile");
        if (string.IsNullOrWhiteSpace(sourceRevision)) coverage.Add("missing_source_revision");
        if (string.IsNullOrWhiteSpace(preparedHash)) coverage.Add("missing_prepared_hash");
        if (first.ActorId is null) coverage.Add("missing_actor_identity");
        long vertices = 0L, triangles = 0L;
        // Negative infinity lets the first finite sample time pass the spacing check.
        double previousSeconds = double.NegativeInfinity;
        var frameIdentities = new HashSet<long>();
        foreach (RigPoseQualitySample sample in samples)
        {
            // Times must rise by at least 0.000001 seconds, so 0.5 followed by 0.5000005 is
            // rejected.
            if (sample?.Frame is null || !double.IsFinite(sample.Seconds)
                    || sample.Seconds - previousSeconds < 0.000001)
                throw new ArgumentException("Sample times must be finite and strictly increasing.");
            previousSeconds = sample.Seconds;
            RigPoseFrame frame = sample.Frame;
            if (frame.ActorId != first.ActorId || frame.Bones is null || frame.Bones.Count != joints
                    || !frame.Bones.Select(bone => bone.Name).SequenceEqual(names, StringComparer.Ordinal))
                throw new ArgumentException("One sequence must retain the same actor identity and joint topology.");
            // A reset starts a new identity history, so a frame number may appear again
            // afterwards. Frame numbers of 0 or below are never tracked.
            if (sample.ResetHistory) frameIdentities.Clear();
            if (frame.FrameSequence > 0 && !frameIdentities.Add(frame.FrameSequence))
                throw new ArgumentException("Repeated views of one frame identity are not new animation samples.");
            var pose = new QualityPose();
            for (int joint = 0; joint < joints; joint++)
            {
                RigPoseBone bone = frame.Bones[joint];
                Quaternion world = WorldRotation(bone);
                // When rotations are missing, the joint gets an empty rotation array, and the
                // stage note is recorded once because the target is a set.
                float[] components = sample.RotationsAvailable ? Components(world) : [];
                if (!sample.RotationsAvailable) rotationScope.Add($"final_rotations_not_supplied:{stage}");
                // A valid world rotation is normalized first. For a child joint it is then
                // re-expressed relative to its parent, while a root joint keeps its world rotation
                // as its local rotation.
                if (sample.RotationsAvailable && Valid(world))
                {
                    world = world.Normalized();
                    if (parents[joint] >= 0)
                    {
                        Quaternion parentWorld = WorldRotation(frame.Bones[parents[joint]]);
                        // An unusable parent rotation empties the child's components, so no local
                        // rotation is reported for that joint.
                        if (!Valid(parentWorld)) { coverage.Add($"invalid_parent_world_rotation:{bone.Name}"); components = []; }
                        else
                        {
                            Quaternion parent = parentWorld.Normalized();
                            // Normalizing the parent first makes its conjugate equal its inverse,
                            // so this product gives the child's rotation in the parent frame.
                            Quaternion local = parent.Conjugated() * world;
                            world = local.Normalized();
                        }
                    }
                    if (components.Length != 0) components = Components(world);
                }
                pose.Joints.Add(bone.Name, new QualityJoint
                {
                    Position = [bone.WorldX, bone.WorldY, 0f],
                    LocalRotation = components,
                });
            }
            // An empty or null contact map counts as not supplied.
            if (sample.Contacts is not { Count: > 0 }) contactScope.Add($"contacts_not_supplied:{stage}");
            else
            {
                if (sample.Contacts.Count > 128) throw new ArgumentException("Contact count exceeds 128.");
                // Contact vectors are copied into new arrays, and null entries stay null under
                // their key.
                foreach ((string key, QualityContact? contact) in sample.Contacts)
                {
                    if (contact?.Actual is { Length: > 3 } || contact?.Target is { Length: > 3 })
                        throw new ArgumentException("Contact vectors cannot exceed three components.");
                    pose.Contacts.Add(key, contact is null ? null : new QualityContact
                    {
                        Active = contact.Active,
                        InactiveReason = contact.InactiveReason,
                        Actual = contact.Actual?.ToArray() ?? [],
                        Target = contact.Target?.ToArray() ?? []
                    });
                }
            }
            if (sample.Surfaces is not { Count: > 0 }) collisionScope.Add($"final_surfaces_not_supplied:{stage}");
            else
            {
                if (sample.Surfaces.Count > 128) throw new ArgumentException("Surface count exceeds 128.");
                foreach ((string key, QualitySurface? surface) in sample.Surfaces)
                {
                    if (surface is null) { pose.Surfaces.Add(key, null); continue; }
                    int surfaceVertices = surface.Vertices?.Length ?? 0;
                    int surfaceTriangles = surface.Triangles?.Length ?? 0;
                    // These totals live outside the sample loop, so the 2,000,000-vertex and
                    // 12,000,000-triangle caps apply across the whole sequence. The 50,000 and
                    // 300,000 caps apply to each surface.
                    vertices += surfaceVertices; triangles += surfaceTriangles;
                    if (surfaceVertices > 50000 || surfaceTriangles > 300000 || vertices > 2000000
                            || triangles > 12000000 || surface.Vertices?.Any(vertex => vertex is { Length: > 3 }) == true)
                        throw new ArgumentException("Supplied final surfaces exceed the bounded quality geometry budget.");
                    // Vertex arrays are copied one by one, and a null vertex becomes an empty
                    // array.
                    pose.Surfaces.Add(key, new QualitySurface
                    {
                        Closed = surface.Closed,
                        Vertices = surface.Vertices?.Select(vertex => vertex?.ToArray() ?? []).ToArray() ?? [],
                        Triangles = surface.Triangles?.ToArray() ?? []
                    });
                }
            }
            // Each frame stores exactly one stage, keyed by the stage name that is also the only
            // entry in StageOrder.
            sequence.Frames.Add(new QualityFrame
            {
                Seconds = sample.Seconds,
                Phase = sample.Phase ?? "",
                ResetHistory = sample.ResetHistory,
                Stages = new Dictionary<string, QualityPose> { [stage] = pose },
            });
        }
        // Ordinal sorting makes the note order depend only on the notes themselves, not on the
        // order in which they were added.
        sequence.CoverageNotes = coverage.OrderBy(note => note, StringComparer.Ordinal).ToList();
        sequence.ScopeLimits = scope.OrderBy(note => note, StringComparer.Ordinal).ToList();
        return sequence;
    }

    /// <summary>
    /// The bone's four rotation fields are read in X, Y, Z, W order, unchanged.
    /// </summary>
    private static Quaternion WorldRotation(RigPoseBone bone) => new(bone.QuatX, bone.QuatY, bone.QuatZ, bone.QuatW);
    private static float[] Components(Quaternion q) => [q.X, q.Y, q.Z, q.W];
    /// <summary>
    /// A rotation is usable only if every component is finite and its squared length lies strictly
    /// between 0.000001 and 1,000,000. The identity (0,0,0,1) gives 1 and passes, while the zero
    /// quaternion fails.
    /// </summary>
    private static bool Valid(Quaternion q)
        => float.IsFinite(q.X) && float.IsFinite(q.Y) && float.IsFinite(q.Z) && float.IsFinite(q.W)
            && q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W is > 0.000001f and < 1000000f;
}
