/*
 * Builds forward-kinematics skeletons from one of two fixed humanoid layouts, or from a project's
 * bone definitions. Project definitions are first migrated and canonicalized in place, then
 * checked for dangling parents and parent cycles. A hand-target solver poses a skeleton from a
 * stance's 3D channels and can re-express the target in an anchor bone's frame. It then turns the
 * shoulder and then the elbow so that a two-bone IK solution lands on the target, and writes the
 * resulting local rotations back into the stance as Euler degrees. Records and an options class
 * carry segment scales, support contacts, hand targets and an up vector for proportion edits.
 */
using ElvoLin.Core.IK;
using ElvoLin.Core.Math;
using ElvoLin.Core.Models;
using ElvoLin.Core.Validation;

namespace ElvoLin.Core.Animation;

/// <summary>
/// <para>
/// Authoritative source for the canonical platform-fighter humanoid
/// skeleton, built by <see cref="BuildPlatformHumanoid"/>.
/// </para>
/// <para>
/// The body is a 20-node FK tree.
/// </para>
/// <para>
/// For the top-down "street" camera, <see cref="BuildTopDownHumanoid"/>
/// rotates the attack plane 90° CCW so X becomes depth (forward /
/// back) and Y becomes sideways (left / right). The arm tree
/// translates into a "frontarm → hand → grip" chain.
/// </para>
/// </summary>
public static class SkeletonBuilder
{
    /// <summary>
    /// Build the canonical platform-fighter humanoid (stage = XY plane,
    /// Z is depth). Returns a configured 20-node skeleton ready for FK
    /// solving.
    /// </summary>
    /// <remarks>
    /// Topology:
    /// <code>
    ///   origin
    ///     └─ hips
    ///          ├─ spine → chest
    ///          │         ├─ neck → head
    ///          │         ├─ l_shoulder → l_upperarm → l_forearm → l_hand
    ///          │         └─ r_shoulder → r_upperarm → r_forearm → r_hand
    ///          ├─ l_thigh → l_shin → l_foot
    ///          └─ r_thigh → r_shin → r_foot
    /// </code>
    /// </remarks>
    public static Skeleton BuildPlatformHumanoid()
    {
        // Each Add passes a bone name, its offset from the parent and the parent's name, and every
        // parent here is added before its children.
        var skeleton = new Skeleton();

        // Root pivot.
        skeleton.Add("origin", new Vec3(0.0f, 0.0f, 0.0f));

        // Hips above ground level.
        skeleton.Add("hips", new Vec3(0.0f, 0.95f, 0.0f), "origin");

        // Torso.
        skeleton.Add("spine", new Vec3(0.0f, 0.12f, 0.0f), "hips");
        // Under identity rotations the offsets simply add along the chain, so the head rests at
        // 0.95 + 0.12 + 0.16 + 0.10 + 0.10 = 1.43 above origin.
        skeleton.Add("chest", new Vec3(0.0f, 0.16f, 0.0f), "spine");
        skeleton.Add("neck", new Vec3(0.0f, 0.10f, 0.0f), "chest");
        skeleton.Add("head", new Vec3(0.0f, 0.10f, 0.0f), "neck");

        // Left arm.
        skeleton.Add("l_shoulder", new Vec3(0.18f, 0.08f, 0.0f), "chest");
        // The left arm extends along +X, and its joints sit 0.12, 0.40 and 0.50 out from the
        // shoulder joint.
        skeleton.Add("l_upperarm", new Vec3(0.12f, 0.0f, 0.0f), "l_shoulder");
        skeleton.Add("l_forearm", new Vec3(0.28f, 0.0f, 0.0f), "l_upperarm");
        skeleton.Add("l_hand", new Vec3(0.10f, 0.0f, 0.0f), "l_forearm");

        // Right arm.
        skeleton.Add("r_shoulder", new Vec3(-0.18f, 0.08f, 0.0f), "chest");
        // Mirrors the left arm by negating X, so both chains have identical segment lengths.
        skeleton.Add("r_upperarm", new Vec3(-0.12f, 0.0f, 0.0f), "r_shoulder");
        skeleton.Add("r_forearm", new Vec3(-0.28f, 0.0f, 0.0f), "r_upperarm");
        skeleton.Add("r_hand", new Vec3(-0.10f, 0.0f, 0.0f), "r_forearm");

        // Left leg.
        skeleton.Add("l_thigh", new Vec3(0.09f, -0.04f, 0.0f), "hips");
        // The foot rests at 0.95 − 0.04 − 0.42 − 0.40 = 0.09 above origin when no rotation is
        // applied.
        skeleton.Add("l_shin", new Vec3(0.0f, -0.42f, 0.0f), "l_thigh");
        skeleton.Add("l_foot", new Vec3(0.0f, -0.40f, 0.0f), "l_shin");

        // Right leg.
        skeleton.Add("r_thigh", new Vec3(-0.09f, -0.04f, 0.0f), "hips");
        // Mirrors the left leg by negating X.
        skeleton.Add("r_shin", new Vec3(0.0f, -0.42f, 0.0f), "r_thigh");
        skeleton.Add("r_foot", new Vec3(0.0f, -0.40f, 0.0f), "r_shin");

        return skeleton;
    }

    /// <summary>
    /// Build the canonical top-down-fighter humanoid. The FK tree starts
    /// at <c>origin</c>, descends through a <c>body</c> joint, and forks
    /// into two symmetric arm chains with grip anchors at fist
    /// positions.
    /// </summary>
    public static Skeleton BuildTopDownHumanoid()
    {
        var skeleton = new Skeleton();

        skeleton.Add("origin", new Vec3(0.0f, 0.0f, 0.0f));
        // The body joint is pushed 0.03 along X, which this layout treats as depth.
        skeleton.Add("body", new Vec3(0.03f, 0.0f, 0.0f), "origin");

        // The shoulders sit 0.05 to either side along Y, the sideways axis here.
        skeleton.Add("l_shoulder", new Vec3(0.03f, 0.05f, 0.0f), "body");
        skeleton.Add("r_shoulder", new Vec3(0.03f, -0.05f, 0.0f), "body");

        // The same lengths drive both arms with the sign flipped on the right, so each chain
        // reaches 0.09 + 0.10 + 0.08 + 0.04 = 0.31 from its shoulder.
        const float ArmLength = 0.09f;
        const float FrontarmLength = 0.10f;
        const float HandLength = 0.08f;
        const float GripLength = 0.04f;

        // Left arm.
        skeleton.Add("l_arm", new Vec3(0.0f, ArmLength, 0.0f), "l_shoulder");
        skeleton.Add("l_frontarm", new Vec3(0.0f, FrontarmLength, 0.0f), "l_arm");
        skeleton.Add("l_hand", new Vec3(0.0f, HandLength, 0.0f), "l_frontarm");
        skeleton.Add("l_grip", new Vec3(0.0f, GripLength, 0.0f), "l_hand");

        // Right arm.
        skeleton.Add("r_arm", new Vec3(0.0f, -ArmLength, 0.0f), "r_shoulder");
        skeleton.Add("r_frontarm", new Vec3(0.0f, -FrontarmLength, 0.0f), "r_arm");
        skeleton.Add("r_hand", new Vec3(0.0f, -HandLength, 0.0f), "r_frontarm");
        skeleton.Add("r_grip", new Vec3(0.0f, -GripLength, 0.0f), "r_hand");

        return skeleton;
    }

    /// <summary>
    /// Backwards-compat alias for <see cref="BuildPlatformHumanoid"/>.
    /// </summary>
    public static Skeleton BuildHumanoid() => BuildPlatformHumanoid();

    /// <summary>
    /// Construct a skeleton from arbitrary <see cref="BoneDefinition"/>
    /// list.
    /// </summary>
    public static Skeleton BuildFromDefinitions(IEnumerable<BoneDefinition> boneDefinitions)
    {
        // Fails before any bone is added, so a null list never yields a partial skeleton.
        ArgumentNullException.ThrowIfNull(boneDefinitions);

        var skeleton = new Skeleton();

        foreach (var definition in boneDefinitions)
        {
            // Missing components default to zero and anything past the third is ignored, so an
            // offset of [0.2] becomes (0.2, 0, 0).
            var offset = new Vec3(
                definition.Offset.Length > 0 ? definition.Offset[0] : 0.0f,
                definition.Offset.Length > 1 ? definition.Offset[1] : 0.0f,
                definition.Offset.Length > 2 ? definition.Offset[2] : 0.0f);

            // Bones are added in input order, and unlike BuildFromProject no parent or cycle check
            // runs first.
            skeleton.Add(definition.Name, offset, definition.Parent);
        }

        return skeleton;
    }

    /// <summary>
    /// Convenience: build from a <see cref="ElvoLinProject"/>'s
    /// bone definitions if present; otherwise fall back
    /// to the default platform humanoid.
    /// </summary>
    public static Skeleton BuildFromProject(ElvoLinProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Both passes mutate the project in place before its bones are read, so validation and
        // construction see the migrated definitions.
        TopDownRigMigrator.MigrateInPlace(project);
        OrientationCanonicalizer.CanonicalizeModelRelativeSides(project);

        // A null or empty bone list falls through to the platform humanoid.
        if (project.Bones is { Count: > 0 })
        {
            ValidateBoneHierarchy(project.Bones);
            return BuildFromDefinitions(project.Bones);
        }

        return BuildPlatformHumanoid();
    }

    /// <summary>
    /// Checks every parent reference first and only then looks for cycles, so the cycle walk never
    /// has to handle unresolved parents.
    /// </summary>
    private static void ValidateBoneHierarchy(
        IReadOnlyList<BoneDefinition> bones)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var bone in bones)
        {
            if (!string.IsNullOrWhiteSpace(bone.Name))
            {
                names.Add(bone.Name);
            }
        }

        // Gathers every dangling link before throwing so a single message lists them all, in the
        // form 'child' -> 'parent'.
        var missing = new List<string>();
        foreach (var bone in bones)
        {
            if (!string.IsNullOrWhiteSpace(bone.Parent) && !names.Contains(bone.Parent!))
            {
                missing.Add($"'{bone.Name}' -> '{bone.Parent}'");
            }
        }
        if (missing.Count > 0)
        {
            throw new InvalidDataException(
                "Skeleton has bones with missing parents: " +
                string.Join(", ", missing) + ".");
        }

        // The cycle check runs only after all parent names have been shown to resolve.
        var cycles = DetectBoneCycles(bones);
        if (cycles.Count > 0)
        {
            throw new InvalidDataException(
                "Skeleton has parent cycles involving bones: " +
                string.Join(", ", cycles) + ".");
        }
    }

    private static List<string> DetectBoneCycles(
        IReadOnlyList<BoneDefinition> bones)
    {
        // A duplicate bone name overwrites the earlier entry, so the last definition's parent wins
        // during the walk.
        var parents = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var b in bones)
        {
            if (string.IsNullOrWhiteSpace(b.Name))
            {
                continue;
            }
            parents[b.Name] = b.Parent;
        }

        var cyclic = new HashSet<string>(StringComparer.Ordinal);
        foreach (var b in bones)
        {
            if (string.IsNullOrWhiteSpace(b.Name))
            {
                continue;
            }
            // Walk from each starting bone toward root; record the
            // starting bone when the walk revisits a bone.
            var seen = new HashSet<string>(StringComparer.Ordinal) { b.Name };
            // Each walk also flags bones that merely lead into a loop: with c→a, a→b and b→a, the
            // walk from c visits a, b and then a again, so c is reported too.
            string? current = b.Parent;
            while (!string.IsNullOrWhiteSpace(current))
            {
                if (!seen.Add(current))
                {
                    cyclic.Add(b.Name);
                    break;
                }
                if (!parents.TryGetValue(current, out var next))
                {
                    break; // dangling — covered by the missing-parent check.
                }
                current = next;
            }
        }

        // Sorting ordinally keeps the exception text the same for the same input.
        return cyclic.OrderBy(name => name, StringComparer.Ordinal).ToList();
    }
}

/// <summary>
/// A world-space hand constraint. The two-bone solve runs after the
/// body's ordinary FK pass and patches only the chain's local
/// rotations, leaving root motion and segment lengths intact.
/// </summary>
public sealed record SkeletonHandTarget(
    string Stance,
    string Shoulder,
    string Elbow,
    string Wrist,
    float[] Target,
    float[] Pole,
    string? AnchorBone = null);

/// <summary>
/// Apply must pose the full stance first, because IK reads world positions from that pose and its
/// output is written back into the same stance.
/// </summary>
internal static class SkeletonHandTargetSolver
{
    public static void Apply(ElvoLinProject project, SkeletonHandTarget target)
    {
        // An unknown stance name throws before any skeleton is built.
        if (!project.Stances.TryGetValue(target.Stance, out var stance))
        {
            throw new ArgumentException($"Unknown hand-target stance '{target.Stance}'.");
        }

        // This builds directly from project.Bones, with no migration, validation or humanoid
        // fallback.
        var skeleton = SkeletonBuilder.BuildFromDefinitions(project.Bones);
        var shoulder = skeleton[target.Shoulder];
        var elbow = skeleton[target.Elbow];
        var wrist = skeleton[target.Wrist];
        // The three bones must be linked by direct parent links, elbow under shoulder and wrist
        // under elbow, or the two-segment lengths below would be wrong.
        if (shoulder is null || elbow?.Parent != shoulder.Name || wrist?.Parent != elbow.Name)
        {
            throw new ArgumentException("A hand target must declare a connected shoulder/elbow/wrist chain.");
        }

        foreach (var bone in skeleton.Bones)
        {
            // Bones without a channel keep the rest offset they were built with.
            if (!stance.D3.TryGetValue(bone.Name, out var rotation))
            {
                continue;
            }
            var translation = rotation.ToPosition();
            // A root translation replaces the origin's offset outright, while any other bone's
            // translation is added to its rest offset.
            var local = translation is null
                ? bone.Offset
                : bone.Name.Equals("origin", StringComparison.OrdinalIgnoreCase)
                    ? translation.Value
                    : bone.Offset + translation.Value;
            bone.ApplyPose(rotation.ToQuaternion(), local);
        }

        // Snapshots world transforms keyed by bone name, and this snapshot is refreshed after each
        // chain rotation.
        var pose = skeleton.GetWorldPose().ToDictionary(b => b.Name);
        var worldTarget = Vector(target.Target);
        var pole = Vector(target.Pole);
        if (target.AnchorBone is not null)
        {
            if (!pose.TryGetValue(target.AnchorBone, out var anchor))
            {
                throw new ArgumentException("Unknown grip anchor.");
            }
            // Anchoring to one of the driven bones would make the target move with the solve.
            if (target.AnchorBone == target.Shoulder ||
                target.AnchorBone == target.Elbow ||
                target.AnchorBone == target.Wrist)
            {
                throw new ArgumentException("A grip anchor cannot be on the driven chain.");
            }
            // Walks upward from the anchor toward the root; if the shoulder appears, rotating the
            // arm would also move the anchor.
            for (var ancestor = skeleton[target.AnchorBone];
                ancestor is not null;
                ancestor = ancestor.Parent is null ? null : skeleton[ancestor.Parent])
            {
                if (ancestor.Name == target.Shoulder)
                {
                    throw new ArgumentException(
                        "A grip anchor cannot descend from the driven chain.");
                }
            }
            // When an anchor is set, the target is read as anchor-local: it is rotated by the
            // anchor's world rotation and then offset by its world position.
            worldTarget = anchor.WorldPosition + anchor.WorldRotation.Rotate(worldTarget);
        }

        // The wrist's world rotation is captured before anything moves, so it can be restored at
        // the end.
        var shoulderPose = pose[shoulder.Name];
        var wristPose = pose[wrist.Name];
        var reach = worldTarget - shoulderPose.WorldPosition;
        var distance = reach.Length();
        // The segment lengths come from the elbow's and wrist's local offsets; with upper 0.28 and
        // lower 0.10, only distances from 0.18 to 0.38 (give or take 1e-5) pass.
        var upper = elbow.LocalPosition.Length();
        var lower = wrist.LocalPosition.Length();
        if (upper < 1e-6f || lower < 1e-6f || distance < 1e-6f ||
            distance > upper + lower + 1e-5f ||
            distance < MathF.Abs(upper - lower) - 1e-5f)
        {
            throw new ArgumentException(
                $"Required grip '{target.Stance}/{target.Wrist}' is unreachable after resizing.");
        }
        var direction = reach.Normalized();
        // Removes the pole's component along the reach direction, and a near-zero remainder means
        // the pole gives no bending plane.
        var upperPole = pole - direction * Vec3.Dot(pole, direction);
        if (upperPole.Length() < 1e-6f)
        {
            throw new ArgumentException("Elbow pole must not be parallel to the hand target.");
        }
        // The solver supplies the desired elbow world position, and a false result becomes an
        // argument error.
        if (!TwoBoneIk.Solve(
                shoulderPose.WorldPosition,
                worldTarget,
                upper,
                lower,
                pole,
                out var desiredElbow,
                out _))
        {
            throw new ArgumentException("Invalid required hand target.");
        }

        // The shoulder turns first so that the elbow lands on its solved spot; the pose is then
        // recomputed because the elbow's world frame has changed.
        RotateTo(
            shoulder,
            shoulderPose.WorldPosition,
            pose[elbow.Name].WorldPosition,
            desiredElbow);
        pose = skeleton.GetWorldPose().ToDictionary(b => b.Name);
        // The elbow then turns so that the wrist lands exactly on the target.
        RotateTo(
            elbow,
            pose[elbow.Name].WorldPosition,
            pose[wrist.Name].WorldPosition,
            worldTarget);
        // SetWorld reads parent rotations from this refreshed pose.
        pose = skeleton.GetWorldPose().ToDictionary(b => b.Name);
        // Converts a world rotation to a local one by premultiplying the conjugate of the parent's
        // world rotation, leaving the local position untouched.
        void SetWorld(Bone bone, Quaternion rotation)
        {
            var parent = !string.IsNullOrEmpty(bone.Parent)
                ? pose[bone.Parent!].WorldRotation
                : Quaternion.Identity;
            bone.ApplyPose((parent.Conjugated() * rotation).Normalized(), bone.LocalPosition);
        }

        void RotateTo(Bone bone, Vec3 origin, Vec3 from, Vec3 to)
        {
            // Premultiplies the aligning delta onto the bone's current world rotation, so the turn
            // is applied in world space.
            SetWorld(bone, (Align(from - origin, to - origin) *
                pose[bone.Name].WorldRotation).Normalized());
        }

        // Restores the wrist's original world orientation, because rotating its parents would
        // otherwise have carried the hand around with them.
        SetWorld(wrist, wristPose.WorldRotation);

        foreach (var bone in new[]
                 {
                     shoulder,
                     elbow,
                     wrist
                 })
        {
            if (!stance.D3.TryGetValue(bone.Name, out var channel))
            {
                // A missing channel is created and stored, so every chain bone ends up with 3D
                // values.
                stance.D3[bone.Name] = channel = new();
            }
            ToEuler(bone.LocalRotation, channel);
            // The 2D table is updated only when the stance already uses it, and it receives the Z
            // rotation in degrees.
            if (stance.D2.Count > 0)
            {
                stance.D2[bone.Name] = channel.Rz;
            }
        }
    }

    private static Vec3 Vector(float[] data)
    {
        // A target or pole must be exactly three finite numbers, and NaN or infinity is rejected.
        if (data is null || data.Length != 3 || data.Any(v => !float.IsFinite(v)))
        {
            throw new ArgumentException("Hand target and pole must be finite vectors.");
        }
        return new(data[0], data[1], data[2]);
    }

    private static Quaternion Align(Vec3 from, Vec3 to)
    {
        var f = from.Normalized();
        var t = to.Normalized();
        var dot = Vec3.Dot(f, t);
        // For nearly opposite vectors, turns 180° about an axis perpendicular to f, built from a
        // helper axis that is not close to f, with w = 0.
        if (dot < -0.99999f)
        {
            var axis = Vec3.Cross(f, MathF.Abs(f.X) < 0.8f ? new(1, 0, 0) : new(0, 1, 0)).Normalized();
            return new(axis.X, axis.Y, axis.Z, 0);
        }
        var cross = Vec3.Cross(f, t);
        // Builds a half-angle quaternion: for f = (1,0,0) and t = (0,1,0), cross is (0,0,1) and
        // dot is 0, so (0,0,1,1) normalizes to a 90° turn about Z.
        return new Quaternion(cross.X, cross.Y, cross.Z, 1 + dot).Normalized();
    }

    private static void ToEuler(Quaternion q, BoneRotation3D channel)
    {
        // Y comes from a clamped asin, and near ±90° where cos(Y) is about zero the Z angle is
        // fixed at 0 and X absorbs the remaining roll.
        var y = MathF.Asin(System.Math.Clamp(2 * (q.X * q.Z + q.W * q.Y), -1, 1));
        float x, z;
        if (MathF.Abs(MathF.Cos(y)) > 1e-5f)
        {
            x = MathF.Atan2(2 * (q.W * q.X - q.Y * q.Z), 1 - 2 * (q.X * q.X + q.Y * q.Y));
            z = MathF.Atan2(2 * (q.W * q.Z - q.X * q.Y), 1 - 2 * (q.Y * q.Y + q.Z * q.Z));
        }
        else
        {
            x = MathF.Atan2(2 * (q.W * q.X + q.Y * q.Z), 1 - 2 * (q.X * q.X + q.Z * q.Z));
            z = 0;
        }
        // The stored channels are in degrees.
        channel.Rx = x * 180 / MathF.PI;
        channel.Ry = y * 180 / MathF.PI;
        channel.Rz = z * 180 / MathF.PI;
    }
}

/// <summary>
/// Target length for a one-to-one humanoid bone edge in the preserved
/// reference stance.
/// </summary>
public sealed record BoneSegmentScale(
    string Parent,
    string Child,
    float Scale);

/// <summary>
/// Aerial contact that may keep its exact pose-local height above the grounded floor.
/// </summary>
public sealed record RigSupportContact(
    string Bone,
    float[]? Offset = null);

/// <summary>
/// Explicit bone-length edits applied before the final ground plane is fixed.
/// </summary>
public sealed class SkeletonProportionOptions
{
    public string? ReferenceStance { get; set; }
    public List<BoneSegmentScale> Segments { get; set; } = new();
    /// <summary>
    /// Up defaults to +Y, the vertical axis of the platform skeleton.
    /// </summary>
    public float[] Up { get; set; } = { 0, 1, 0 };
    public List<RigSupportContact> Contacts { get; set; } = new();
    public List<SkeletonHandTarget> HandTargets { get; set; } = new();
    public bool PreserveGroundClearance { get; set; } = true;
}
