/*
 * Solves a two-bone IK chain for one hand target and writes the result into a stance. Apply poses
 * a skeleton built from the project's bones with the stance's 3D channels and resolves the target
 * to world space. It bends the elbow toward the pole using the law of cosines, rotates the
 * shoulder and then the elbow, and restores the wrist's prior world rotation. Finally it stores
 * the three bones' local rotations as Euler degrees.
 */
using System.Linq;
using ElvoLin.Core.Math;
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Animation;

internal static class SkeletonHandTargetSolver
{
    public static void Apply(ElvoLinProject project, SkeletonHandTarget target)
    {
        if (!project.Stances.TryGetValue(target.Stance, out StanceData? stance))
            throw new ArgumentException($"Unknown hand-target stance '{target.Stance}'.");

        var skeleton = SkeletonBuilder.BuildFromDefinitions(project.Bones);
        Bone? shoulder = skeleton[target.Shoulder], elbow = skeleton[target.Elbow], wrist = skeleton[target.Wrist];
        // A missing elbow or wrist makes its null-conditional comparison true, so absent bones and
        // non-adjacent bones both throw.
        if (shoulder is null || elbow?.Parent != shoulder.Name || wrist?.Parent != elbow.Name)
            throw new ArgumentException("A hand target must declare a connected shoulder/elbow/wrist chain.");

        foreach (Bone bone in skeleton.Bones)
        {
            if (stance.D3.TryGetValue(bone.Name, out BoneRotation3D? channel))
            {
                // Only the root named origin takes an explicit position as-is; other bones add it
                // to their offset.
                Vec3 position = channel.ToPosition() is { } explicit3D
                    ? bone.Name.Equals("origin", StringComparison.OrdinalIgnoreCase)
                        ? explicit3D
                        : bone.Offset + explicit3D
                    : bone.Offset;
                bone.ApplyPose(channel.ToQuaternion(), position);
            }
        }

        var pose = skeleton.GetWorldPose().ToDictionary(b => b.Name);
        Vec3 hand = Vector(target.Target), pole = Vector(target.Pole);
        if (target.AnchorBone is not null)
        {
            if (!pose.TryGetValue(target.AnchorBone, out BonePoseSnapshot? anchor))
                throw new ArgumentException("Unknown grip anchor.");
            // The anchor's pose is captured before solving, so an anchor on or below the shoulder
            // would move with the arm; the walk to the root rejects such descendants.
            if (target.AnchorBone == target.Shoulder || target.AnchorBone == target.Elbow || target.AnchorBone == target.Wrist)
                throw new ArgumentException("A grip anchor cannot be on the driven chain.");
            Bone? cursor = skeleton[target.AnchorBone];
            while (cursor is not null)
            {
                if (cursor.Name == target.Shoulder)
                    throw new ArgumentException("A grip anchor cannot descend from the driven chain.");
                cursor = cursor.Parent is null ? null : skeleton[cursor.Parent];
            }
            // The target is given in the anchor's frame.
            hand = anchor.WorldPosition + anchor.WorldRotation.Rotate(hand);
        }

        // The wrist's pre-solve world rotation is kept so the hand's orientation can be restored
        // later.
        BonePoseSnapshot shoulderPose = pose[shoulder.Name], wristPose = pose[wrist.Name];
        Vec3 toTarget = hand - shoulderPose.WorldPosition;
        float distance = toTarget.Length();
        float upper = elbow.LocalPosition.Length(), lower = wrist.LocalPosition.Length();
        // Triangle inequality with slack: an upper length of 0.3 and a lower length of 0.25 allow
        // distances from 0.05 to 0.55.
        if (upper < 0.000001f || lower < 0.000001f || distance < 0.000001f ||
            distance > upper + lower + .00001f || distance < MathF.Abs(upper - lower) - .00001f)
            throw new ArgumentException($"Required grip '{target.Stance}/{target.Wrist}' is unreachable after resizing.");

        // Two-bone IK: place the elbow on the pole side of the shoulder-to-hand axis,
        // aim the upper arm at it, then aim the forearm at the target.
        Vec3 axis = toTarget.Normalized();
        // Dropping the pole's component along the axis leaves the direction the elbow bends
        // toward.
        Vec3 poleFromAxis = pole - axis * Vec3.Dot(pole, axis);
        if (poleFromAxis.Length() < 0.000001f) throw new ArgumentException("Elbow pole must not be parallel to the hand target.");
        // Shoulder-to-elbow distance along the axis: upper 0.3, lower 0.25 and distance 0.4 give
        // 0.1875 / 0.8 ≈ 0.234 and a radius of about 0.187; Max absorbs tiny negatives near full
        // extension.
        float axisDistance = (upper * upper - lower * lower + distance * distance) / (2f * distance);
        float radius = MathF.Sqrt(MathF.Max(0, upper * upper - axisDistance * axisDistance));
        Vec3 elbowPosition = shoulderPose.WorldPosition + axis * axisDistance + poleFromAxis.Normalized() * radius;
        RotateTo(shoulder, shoulderPose.WorldPosition, pose[elbow.Name].WorldPosition, elbowPosition);
        // Rotating the shoulder moved the elbow and wrist, so world poses are refreshed before
        // each next step.
        pose = skeleton.GetWorldPose().ToDictionary(b => b.Name);
        RotateTo(elbow, pose[elbow.Name].WorldPosition, pose[wrist.Name].WorldPosition, hand);
        pose = skeleton.GetWorldPose().ToDictionary(b => b.Name);
        // The local functions capture pose as a variable and read its latest snapshot. SetWorld
        // turns a world rotation into a local one through the parent's conjugate and keeps the
        // local position.
        void SetWorld(Bone bone, Quaternion rotation)
        {
            Quaternion parentRotation = !string.IsNullOrEmpty(bone.Parent) ? pose[bone.Parent].WorldRotation : Quaternion.Identity;
            bone.ApplyPose((parentRotation.Conjugated() * rotation).Normalized(), bone.LocalPosition);
        }
        void RotateTo(Bone bone, Vec3 origin, Vec3 from, Vec3 to)
        {
            SetWorld(bone, (Align(from - origin, to - origin) * pose[bone.Name].WorldRotation).Normalized());
        }
        // Restored against the solved elbow, so the hand keeps its original world orientation.
        SetWorld(wrist, wristPose.WorldRotation);

        foreach (Bone bone in new[] { shoulder, elbow, wrist })
        {
            if (!stance.D3.TryGetValue(bone.Name, out BoneRotation3D? channel))
                stance.D3[bone.Name] = channel = new BoneRotation3D();
            ToEuler(bone.LocalRotation, channel);
            // Legacy 2D rotation is dimension-specific and must track the edited pose:
            // sharing the pre-solve rotation would retarget 2D-only shapes wholesale.
            if (stance.D2.Count > 0) stance.D2[bone.Name] = channel.Rz;
        }
    }
    private static Vec3 Vector(float[]? data)
    {
        // Rejects null, lengths other than three, NaN and infinity.
        if (data is null || data.Length != 3 || data.Any(v => !float.IsFinite(v)))
            throw new ArgumentException("Hand target and pole must be finite vectors.");
        return new Vec3(data[0], data[1], data[2]);
    }
    private static Quaternion Align(Vec3 from, Vec3 to)
    {
        // Shortest arc: (cross, 1 + dot) normalized is the half-angle quaternion, so going from +X
        // to +Y gives (0, 0, 1, 1) normalized, which is 90 degrees about Z.
        Vec3 f = from.Normalized(), t = to.Normalized();
        float dot = Vec3.Dot(f, t);
        // Near-opposite vectors make that form degenerate, so a half-turn is taken about an axis
        // perpendicular to from.
        if (dot < -.99999f)
        {
            Vec3 axis = Vec3.Cross(f, MathF.Abs(f.X) < .8f ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0)).Normalized();
            return new Quaternion(axis.X, axis.Y, axis.Z, 0);
        }
        Vec3 cross = Vec3.Cross(f, t);
        return new Quaternion(cross.X, cross.Y, cross.Z, 1 + dot).Normalized();
    }
    private static void ToEuler(Quaternion q, BoneRotation3D channel)
    {
        // Clamping stops rounding past ±1 from turning Asin into NaN.
        float pitch = MathF.Asin(System.Math.Clamp(2 * (q.X * q.Z + q.W * q.Y), -1, 1));
        float roll, yaw;
        // At gimbal lock (pitch = +/-90 degrees) roll and yaw are coupled; pin roll to 0 so
        // the degenerate axis is fully determined instead of dependent on atan2 round-off,
        // which made generated displayed rotations vary by compiler/platform.
        if (MathF.Abs(MathF.Cos(pitch)) > 1e-5f)
        {
            roll = MathF.Atan2(2 * (q.W * q.X - q.Y * q.Z), 1 - 2 * (q.X * q.X + q.Y * q.Y));
            yaw = MathF.Atan2(2 * (q.W * q.Z - q.X * q.Y), 1 - 2 * (q.Y * q.Y + q.Z * q.Z));
        }
        else
        {
            roll = MathF.Atan2(2 * (q.W * q.X + q.Y * q.Z), 1 - 2 * (q.X * q.X + q.Z * q.Z));
            yaw = 0;
        }
        channel.Rx = roll * 180 / MathF.PI; channel.Ry = pitch * 180 / MathF.PI; channel.Rz = yaw * 180 / MathF.PI;
    }
}
