/*
 * Moves a joint chain in place so its last joint reaches a target, keeping the root fixed and the
 * bone lengths measured from the incoming pose. SolveCore validates the input and then picks a
 * path. A target at or past full reach lays the chain straight, a three-joint chain lying on the
 * target line is solved analytically, and every other case runs alternating FABRIK passes.
 * SolveWithDiagnostics measures the reach limits before solving, then reports the residual, passes
 * used, path label and bend conditioning.
 */
using ElvoLin.Core.Math;

namespace ElvoLin.Core.IK;

/// <summary>
/// N-joint FABRIK solver. Joints from root to effector; bone lengths are preserved and the root is
/// never moved. Deterministic; no allocations beyond a temp array for bone lengths on long chains.
/// </summary>
public static class ChainIkSolver
{
    public const int DefaultIterations = 12;
    public const float DefaultToleranceMeters = 0.0005f;  // 0.5 mm

    /// <summary>Solve in place. Returns <c>false</c> when the input is invalid.</summary>
    public static bool Solve(Span<Vec3> joints, Vec3 target, int iterations = DefaultIterations, float tolerance = DefaultToleranceMeters)
        => SolveCore(joints, target, iterations, tolerance, out _, out _);

    public static IkSolveDiagnostics SolveWithDiagnostics(Span<Vec3> joints, Vec3 target,
        int iterations = DefaultIterations, float tolerance = DefaultToleranceMeters)
    {
        float total = 0f, longest = 0f;
        // Bone lengths are measured here, before SolveCore moves the joints, so the reach limits
        // describe the incoming pose.
        bool valid = joints.Length is >= 2 and <= 256 && IsFinite(target);
        for (int i = 0; valid && i < joints.Length; i++)
        {
            valid = IsFinite(joints[i]);
            if (i == 0) continue;
            float length = (joints[i] - joints[i - 1]).Length();
            total += length;
            longest = MathF.Max(longest, length);
        }
        float dist = valid ? (target - joints[0]).Length() : 0f;
        // The effector can't come closer to the root than the longest bone minus all the others.
        // For bones of 0.3 and 0.5, total is 0.8 and min is 0.2, so distances from 0.2 to 0.8
        // count as reachable.
        float min = MathF.Max(0f, 2f * longest - total);
        if (!SolveCore(joints, target, iterations, tolerance, out int used, out string fallback))
            return new IkSolveDiagnostics { Fallback = "invalid_input" };
        float residual = (joints[^1] - target).Length();
        return new IkSolveDiagnostics
        {
            Accepted = true, Reachable = dist >= min && dist <= total, Clamped = dist < min || dist > total,
            Converged = residual <= tolerance, Residual = residual, TargetDistance = dist, MinimumReach = min,
            MaximumReach = total, Iterations = used, Fallback = fallback, Conditioning = Conditioning(joints)
        };
    }

    private static bool SolveCore(Span<Vec3> joints, Vec3 target, int iterations, float tolerance,
        out int usedIterations, out string fallback)
    {
        usedIterations = 0;
        fallback = "none";
        if (joints.Length < 2 || joints.Length > 256 || !IsFinite(target) || !float.IsFinite(tolerance) || tolerance < 0f) return false;
        int count = joints.Length;
        // Chains of up to 32 joints use a stack buffer, and longer ones up to 256 allocate. This
        // avoids a large stackalloc.
        Span<float> lengths = count <= 32 ? stackalloc float[count - 1] : new float[count - 1];
        float total = 0f;
        for (int i = 0; i < count - 1; i++)
        {
            if (!IsFinite(joints[i]) || !IsFinite(joints[i + 1])) return false;
            lengths[i] = (joints[i + 1] - joints[i]).Length();
            total += lengths[i];
        }
        // A chain whose bones sum to almost nothing has no usable directions, so it is rejected.
        if (!float.IsFinite(total) || total < 0.0001f) return false;
        Vec3 root = joints[0];
        Vec3 toTarget = target - root;
        float dist = toTarget.Length();
        if (!float.IsFinite(dist)) return false;

        // Exactly full reach is labelled full_extension, and beyond it outer_reach_clamp. Either
        // way each joint is placed in a straight line toward the target.
        if (dist >= total)
        {
            fallback = dist > total ? "outer_reach_clamp" : "full_extension";
            Vec3 dir = dist > 1e-6f ? toTarget / dist : SafeDirection(joints[1] - root);
            for (int i = 1; i < count; i++) joints[i] = joints[i - 1] + dir * lengths[i - 1];
            return true;
        }
        // This path applies only when a three-joint chain lies on the root-to-target line, where
        // FABRIK has no side to bend toward.
        if (count == 3 && TrySolveCollinearLimb(joints, target, lengths[0], lengths[1], dist))
        {
            fallback = "collinear_analytic";
            return true;
        }

        // The pass count is clamped to 1..64, so a request of 0 still runs one pass and 100 runs
        // 64.
        for (int pass = 0; pass < System.Math.Clamp(iterations, 1, 64); pass++)
        {
            usedIterations = pass + 1;
            // Backward: snap effector to target, push back.
            joints[count - 1] = target;
            // The backward pass keeps each joint at its bone length from its successor, along its
            // current direction. SafeDirection substitutes +Y when two joints coincide.
            for (int i = count - 2; i >= 0; i--)
                joints[i] = joints[i + 1] + SafeDirection(joints[i] - joints[i + 1]) * lengths[i];

            // Forward: re-anchor root, pull forward.
            joints[0] = root;
            // The forward pass restores the root and re-spaces the chain outward, so bone lengths
            // hold exactly after every pass.
            for (int i = 1; i < count; i++)
                joints[i] = joints[i - 1] + SafeDirection(joints[i] - joints[i - 1]) * lengths[i - 1];

            // Squared distances avoid a square root. The default 0.0005 tolerance compares against
            // 2.5e-7.
            if ((joints[^1] - target).LengthSquared() <= tolerance * tolerance) break;
        }
        return true;
    }

    // Conditioning is the worst bend sine in the chain. Lower values are brittle around a straight or folded joint.
    private static float? Conditioning(ReadOnlySpan<Vec3> joints)
    {
        float worst = 1f;
        bool seen = false;
        // Each interior joint contributes the sine between its incoming and outgoing bones. A
        // straight or fully folded joint gives 0 and a right angle gives 1. A two-joint chain has
        // no interior joint and returns null.
        for (int i = 1; i < joints.Length - 1; i++)
        {
            var a = joints[i] - joints[i - 1]; var b = joints[i + 1] - joints[i];
            float al = a.Length(), bl = b.Length();
            // A zero-length bone has no direction, so it is reported as the worst conditioning.
            if (al <= 0.000001f || bl <= 0.000001f) return 0f;
            worst = MathF.Min(worst, System.Math.Clamp(Vec3.Cross(a / al, b / bl).Length(), 0f, 1f));
            seen = true;
        }
        return seen ? worst : null;
    }

    private static bool TrySolveCollinearLimb(Span<Vec3> joints, Vec3 target, float upper, float lower, float targetDistance)
    {
        if (upper <= 0.0001f || lower <= 0.0001f || !float.IsFinite(targetDistance)) return false;
        Vec3 root = joints[0]; Vec3 direction = joints[1] - root;
        // When the target sits on the root, the upper bone's own direction stands in for the
        // target direction.
        Vec3 targetDirection = targetDistance > 0.0000001f ? (target - root) / targetDistance : direction / upper;
        Vec3 bendReference = direction - targetDirection * Vec3.Dot(direction, targetDirection);
        Vec3 elbowReference = joints[2] - root;
        Vec3 elbowAxis = elbowReference - targetDirection * Vec3.Dot(elbowReference, targetDirection);
        float length = upper + lower;
        // The limb counts as collinear only if both the elbow and the hand lie within 1e-4 of bone
        // length off the target line. For a 0.3 upper bone that is 0.03 mm, and anything farther
        // goes to FABRIK.
        if (bendReference.LengthSquared() > upper * upper * 1e-8f || elbowAxis.LengthSquared() > length * length * 1e-8f)
            return false;
        // A target on the root with equal bones folds the hand back onto the root and leaves the
        // elbow unchanged.
        if (targetDistance <= 0.0000001f && upper == lower)
        {
            joints[2] = root;
            return true;
        }
        // With no measurable sideways offset, the bend plane is seeded from the world axis least
        // aligned with the target direction.
        if (bendReference.LengthSquared() <= upper * upper * 1e-12f)
        {
            float absX = MathF.Abs(targetDirection.X), absY = MathF.Abs(targetDirection.Y), absZ = MathF.Abs(targetDirection.Z);
            Vec3 seed = absX <= absY && absX <= absZ ? Vec3.UnitX : absY <= absZ ? Vec3.UnitY : Vec3.UnitZ;
            bendReference = seed - targetDirection * Vec3.Dot(seed, targetDirection);
        }
        bendReference = bendReference.Normalized();
        // For a target on the root, the solve aims at the nearest reachable point, which lies
        // |upper - lower| along the upper bone's direction.
        var solveTarget = targetDistance > 0.0000001f ? target : root + targetDirection * MathF.Abs(upper - lower);
        if (!TwoBoneIk.Solve(root, solveTarget, upper, lower, bendReference, out var elbow, out var hand)) return false;
        joints[1] = elbow; joints[2] = hand;
        return true;
    }

    private static Vec3 SafeDirection(Vec3 v)
    {
        float l = v.Length();
        // Vectors shorter than 1e-6 fall back to +Y, so coincident joints never produce NaN.
        return l > 1e-6f ? v / l : Vec3.UnitY;
    }

    private static bool IsFinite(Vec3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
}
