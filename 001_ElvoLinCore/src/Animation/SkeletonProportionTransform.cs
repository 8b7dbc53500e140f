/*
 * Resizes chosen bone segments on a copy of a project and reports how the rig changed. Preview
 * validates the options and the hierarchy, then scales each selected child offset and its stance
 * positions. It then applies hand targets and can lift the root so the lowest support contact
 * keeps its height along the up axis. Pose is called once before and twice after the edits to
 * build world joints, and it feeds the contact heights, the bounds and the reference joint lists.
 */
using System.Text.Json;
using ElvoLin.Core.Math;
using ElvoLin.Core.Models;
using ElvoLin.Core.Motion;
using ElvoLin.Core.Validation;

namespace ElvoLin.Core.Animation;

public sealed record BoneLengthChange(string Parent, string Child, float Before, float After);
public sealed record ContactClearance(string Bone, float Before, float After);
public sealed record RigReferenceJoint(string Bone, string? Parent, float[] Position);
public sealed record RigBounds(float[] Minimum, float[] Maximum);

public sealed record SkeletonProportionResult(
    ElvoLinProject Project,
    IReadOnlyList<BoneLengthChange> LengthChanges,
    RigBounds Before,
    RigBounds After,
    float[] RootTranslation,
    IReadOnlyList<ContactClearance> ContactClearances,
    bool ConstraintReacquisitionRequired,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<RigReferenceJoint> BaselineForwardKinematics,
    IReadOnlyList<RigReferenceJoint> ResultForwardKinematics);

public static class SkeletonProportionTransform
{
    /// <summary>
    /// Returns the edited copy together with the length changes, the root lift and the contact
    /// heights measured before and after, so a caller can preview the result without touching the
    /// baseline.
    /// </summary>
    public static SkeletonProportionResult Preview(ElvoLinProject baseline, SkeletonProportionOptions options)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(options);
        if (options.Segments is null || options.Contacts is null || options.HandTargets is null)
            throw new ArgumentException("Segments, contacts and handTargets must be arrays.");
        var up = Vector(options.Up, "up");
        // Near-zero up vectors are rejected before normalizing, because Height projects onto the
        // normalized axis.
        if (up.Length() < 1e-6f) throw new ArgumentException("Up must be nonzero.");
        up = up.Normalized();
        // The JSON round trip builds new objects, so every edit below lands on the copy and the
        // baseline stays as passed in.
        var project = JsonSerializer.Deserialize<ElvoLinProject>(JsonSerializer.Serialize(baseline))!;
        if (project.Bones is null || project.Bones.Count == 0) throw new ArgumentException("Explicit bones are required.");
        var boneLookup = project.Bones.ToDictionary(b => b.Name, StringComparer.Ordinal);
        if (boneLookup.Count != project.Bones.Count) throw new ArgumentException("Bone names must be unique.");
        var roots = project.Bones.Where(b => string.IsNullOrEmpty(b.Parent)).ToArray();
        if (roots.Length != 1) throw new ArgumentException("Exactly one rig root is required.");
        var rootName = roots[0].Name;
        // The pose is taken before any edit, so it is the reference for the ground lift and for
        // every Before value.
        var before = Pose(project, options.ReferenceStance);
        var changes = new List<BoneLengthChange>();
        var changedBones = new HashSet<string>(StringComparer.Ordinal);
        foreach (var segment in options.Segments)
        {
            // Valid scales lie in (0, 10]; NaN, infinities, zero and negatives are all rejected.
            if (!float.IsFinite(segment.Scale) || segment.Scale <= 0 || segment.Scale > 10) throw new ArgumentException("Segment scales must be finite, greater than zero and at most ten.");
            // The child is recorded before the scale-1 check, so an unchanged segment still counts
            // as changed for the motion-chain check when another segment did change.
            if (!changedBones.Add(segment.Child)) throw new ArgumentException("A segment may be selected only once.");
            // The parent must match the child's own Parent exactly (ordinal), so only direct
            // parent-child pairs are accepted.
            if (!boneLookup.TryGetValue(segment.Child, out var bone) || bone.Parent != segment.Parent) throw new ArgumentException($"'{segment.Parent}' -> '{segment.Child}' is not a rig segment.");
            var offset = Vector(bone.Offset, segment.Child);
            if (offset.Length() < 1e-6f) throw new ArgumentException($"'{segment.Child}' has no segment length.");
            // A scale of 1 makes no edit and adds no BoneLengthChange entry.
            if (segment.Scale == 1f) continue;
            bone.Offset = Array(offset * segment.Scale);
            if (bone.Length is { } explicitLength) bone.Length = explicitLength * segment.Scale;
            // Stance Px/Py/Pz values for the bone are scaled too, so a stance that moves the joint
            // keeps the same proportion to the new segment.
            foreach (var stance in project.Stances.Values)
                if (stance.D3.TryGetValue(bone.Name, out var rotation))
                {
                    rotation.Px = rotation.Px * segment.Scale;
                    rotation.Py = rotation.Py * segment.Scale;
                    rotation.Pz = rotation.Pz * segment.Scale;
                }
            // For example, an offset of length 0.5 with scale 1.2 is reported as Before 0.5 and
            // After 0.6.
            changes.Add(new BoneLengthChange(segment.Parent, segment.Child, offset.Length(), offset.Length() * segment.Scale));
        }
        foreach (var hand in options.HandTargets) SkeletonHandTargetSolver.Apply(project, hand);
        // The 2D stance projection is refreshed only when at least one hand target ran.
        if (options.HandTargets.Count > 0) StanceD2Projection.Refresh(project);
        var resized = Pose(project, options.ReferenceStance);
        var rootTranslation = Vec3.Zero;
        // The lift runs only when a segment actually changed; hand targets alone never move the
        // root.
        if (options.PreserveGroundClearance && options.Contacts.Count > 0 && changes.Count > 0)
        {
            var originalLowest = options.Contacts.Min(c => Height(before, c, up));
            var resizedLowest = options.Contacts.Min(c => Height(resized, c, up));
            // For example, with up (0,1,0), the lowest contact at height 0 before and -0.12 after
            // gives a root translation of (0, 0.12, 0).
            rootTranslation = up * (originalLowest - resizedLowest);
            roots[0].Offset = Array(Vector(roots[0].Offset, rootName) + rootTranslation);
            // Pose replaces, rather than adds to, the offset of a bone named origin with its
            // stance position, so that position has to be shifted as well or the lift would have
            // no effect.
            if (rootName.Equals("origin", StringComparison.OrdinalIgnoreCase))
                foreach (var stance in project.Stances.Values)
                    if (stance.D3.TryGetValue(rootName, out var position) && position.HasPosition)
                    {
                        position.Px = (position.Px ?? 0) + rootTranslation.X;
                        position.Py = (position.Py ?? 0) + rootTranslation.Y;
                        position.Pz = (position.Pz ?? 0) + rootTranslation.Z;
                    }
        }
        if (changes.Count > 0 && project.MotionProfile is not null)
            foreach (var chain in project.MotionProfile.Chains)
                if (changedBones.Contains(chain.Endpoint) || chain.Bones.Any(changedBones.Contains)) chain.ReachLimit = 0;
        var after = Pose(project, options.ReferenceStance);
        var clearance = options.Contacts.Select(c => new ContactClearance(c.Bone, Height(before, c, up), Height(after, c, up))).ToArray();
        var warnings = new List<string>();
        // Only the contact that set the lift keeps its height exactly; any contact that moved by
        // more than 0.0001 triggers this warning, including every contact when no lift was
        // applied.
        if (clearance.Any(c => MathF.Abs(c.After - c.Before) > 0.0001f))
            warnings.Add("Asymmetric support lengths: the lowest contact preserves its margin; reacquire other contacts with the host's support solver.");
        return new SkeletonProportionResult(project, changes, Bounds(before), Bounds(after), Array(rootTranslation), clearance,
            changes.Count > 0, warnings,
            project.Bones.Select(b => new RigReferenceJoint(b.Name, b.Parent, Array(before[b.Name].Position))).ToArray(),
            project.Bones.Select(b => new RigReferenceJoint(b.Name, b.Parent, Array(after[b.Name].Position))).ToArray());
    }

    private sealed record Joint(Vec3 Position, Quaternion Rotation);

    /// <summary>World joints for one pose.</summary>
    private static Dictionary<string, Joint> Pose(ElvoLinProject project, string? reference)
    {
        StanceData? stance = null;
        if (reference is not null && !project.Stances.TryGetValue(reference, out stance)) throw new ArgumentException($"Unknown reference stance '{reference}'.");
        var definitions = project.Bones!.ToDictionary(b => b.Name, StringComparer.Ordinal);
        var resolved = new Dictionary<string, Joint>(StringComparer.Ordinal);
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        Joint Resolve(string name)
        {
            if (resolved.TryGetValue(name, out var known)) return known;
            if (!visiting.Add(name)) throw new ArgumentException("Rig hierarchy contains a cycle.");
            if (!definitions.TryGetValue(name, out var bone)) throw new ArgumentException($"Unknown bone '{name}'.");
            var local = Vector(bone.Offset, name);
            BoneRotation3D? rotation = null;
            stance?.D3.TryGetValue(name, out rotation);
            var rotationQuat = rotation?.ToQuaternion() ?? Quaternion.Identity;
            // The stance position is added to the bone offset, except for a bone named origin,
            // where it takes the place of the offset.
            if (rotation?.ToPosition() is { } position) local = name.Equals("origin", StringComparison.OrdinalIgnoreCase) ? position : local + position;
            // A root joint is placed at its local offset. Any other joint is placed at the parent
            // position plus the local offset turned by the parent rotation, and its rotation is
            // parent times local, renormalized.
            Joint joint = string.IsNullOrEmpty(bone.Parent) ? new(local, rotationQuat) : Resolve(bone.Parent) is var parent
                ? new(parent.Position + parent.Rotation.Rotate(local), (parent.Rotation * rotationQuat).Normalized()) : default!;
            // The name leaves visiting only after it is fully resolved, so siblings that share a
            // parent do not look like a cycle.
            visiting.Remove(name);
            resolved.Add(name, joint);
            return joint;
        }
        foreach (var name in definitions.Keys) Resolve(name);
        return resolved;
    }

    /// <summary>
    /// Gives the contact point's height along up: the joint position plus the offset turned by the
    /// joint rotation, dotted with up. For example, with identity rotation, joint (0,0.3,0) and
    /// offset (0,-0.1,0), the height is 0.2.
    /// </summary>
    private static float Height(Dictionary<string, Joint> pose, RigSupportContact contact, Vec3 up)
    {
        if (!pose.TryGetValue(contact.Bone, out var joint)) throw new ArgumentException($"Unknown contact '{contact.Bone}'.");
        var offset = contact.Offset is null ? Vec3.Zero : Vector(contact.Offset, "contact offset");
        return Vec3.Dot(joint.Position + joint.Rotation.Rotate(offset), up);
    }

    /// <summary>
    /// Null, a length other than three and NaN or infinite components all raise the same error,
    /// which names the field.
    /// </summary>
    private static Vec3 Vector(float[]? value, string name) => value is null || value.Length != 3 || value.Any(v => !float.IsFinite(v)) ? throw new ArgumentException($"'{name}' must be a finite three-component vector.") : new(value[0], value[1], value[2]);
    private static float[] Array(Vec3 value) => [value.X, value.Y, value.Z];
    /// <summary>
    /// Gives the axis-aligned min and max of all joint positions; the pose is never empty, because
    /// Preview requires at least one bone.
    /// </summary>
    private static RigBounds Bounds(Dictionary<string, Joint> pose) => new([pose.Values.Min(p => p.Position.X), pose.Values.Min(p => p.Position.Y), pose.Values.Min(p => p.Position.Z)], [pose.Values.Max(p => p.Position.X), pose.Values.Max(p => p.Position.Y), pose.Values.Max(p => p.Position.Z)]);
}
