/*
 * Places the middle and end joints of a two-segment chain analytically. The end joint sits on the
 * line toward the target at a distance clamped into the reachable shell, and the middle joint lies
 * on the circle where spheres around both ends intersect, on the side of a pole hint.
 * SolveWithDiagnostics wraps Solve and reports reach, clamping, residual, fallback reason and bend
 * conditioning. TryClampGripAlongShaft separately shortens a slide along a shaft so the grip point
 * stays inside a reach sphere.
 */
using System;
using ElvoLin.Core.Math;

namespace ElvoLin.Core.IK;

public static class TwoBoneIk
{
    /// <summary>
    /// Exact trigonometric two-bone solve with explicit finite-input, target,
    /// pole, and convergence diagnostics. A negative or non-finite tolerance is
    /// rejected as invalid input.
    /// </summary>
    public static IkSolveDiagnostics SolveWithDiagnostics(
        Vec3 shoulder,
        Vec3 target,
        float upperLength,
        float forearmLength,
        Vec3 poleHint,
        out Vec3 elbow,
        out Vec3 wrist,
        float reachInset = .0015f,
        float tolerance = .0005f)
    {
        float requestedDistance = (target - shoulder).Length();
        // Squaring the lengths also rejects magnitudes whose squares overflow float. Non-positive
        // lengths are left for Solve to reject.
        if (!float.IsFinite(tolerance) || tolerance < 0f || !float.IsFinite(requestedDistance) ||
            !float.IsFinite(upperLength * upperLength) ||
            !float.IsFinite(forearmLength * forearmLength))
        {
            elbow = shoulder; wrist = target;
            return new IkSolveDiagnostics { Fallback = "invalid_input" };
        }
        if (!Solve(shoulder, target, upperLength, forearmLength, poleHint,
                out elbow, out wrist, reachInset))
        {
            // Solve has already reset the outputs, putting elbow at the shoulder and wrist at the
            // target.
            return new IkSolveDiagnostics { Fallback = "invalid_input" };
        }
        float minimumReach = MathF.Abs(upperLength - forearmLength);
        float maximumReach = upperLength + forearmLength;
        Vec3 direction = requestedDistance > .00001f ? (target - shoulder) / requestedDistance : Vec3.UnitZ;
        // This test mirrors Solve's own threshold, so "pole_perpendicular" marks exactly the cases
        // where Solve substituted a cross-product pole.
        bool projectedPole = (poleHint - direction * Vec3.Dot(poleHint, direction)).LengthSquared() < 1e-6f;
        float residual = (wrist - target).Length();
        return new IkSolveDiagnostics
        {
            Accepted = true,
            Reachable = requestedDistance >= minimumReach && requestedDistance <= maximumReach,
            // Clamp is measured from the returned wrist.
            Clamped = MathF.Abs((wrist - shoulder).Length() - requestedDistance) > 1e-7f,
            Converged = residual <= tolerance,
            Residual = residual,
            TargetDistance = requestedDistance,
            MinimumReach = minimumReach,
            MaximumReach = maximumReach,
            Iterations = 0,
            Fallback = projectedPole ? "pole_perpendicular" :
                       requestedDistance <= .00001f ? "zero_target_axis" : "none",
            Conditioning = System.Math.Clamp(Vec3.Cross((elbow - shoulder) / upperLength,
                                                 (wrist - elbow) / forearmLength).Length(), 0f, 1f)
        };
    }
    public static bool Solve(Vec3 shoulder, Vec3 target, float upperLength, float forearmLength,
                             Vec3 poleHint, out Vec3 elbow, out Vec3 wrist,
                             float reachInset = .0015f)
    {
        // The outputs are preset so that every false return leaves elbow at the shoulder and wrist
        // at the target.
        elbow = shoulder; wrist = target;
        if (!IsFinite(shoulder) || !IsFinite(target) || !IsFinite(poleHint) ||
            !float.IsFinite(upperLength) || !float.IsFinite(forearmLength) ||
            upperLength <= .0001f || forearmLength <= .0001f) return false;
        Vec3 toTarget = target - shoulder;
        float rawDistance = toTarget.Length();
        // A non-finite inset becomes 0.0015, and the result is limited to a quarter of the shorter
        // bone (0.0625 for bones of 0.3 and 0.25).
        float inset = System.Math.Clamp(float.IsFinite(reachInset) ? reachInset : .0015f,
                                 0f, MathF.Min(upperLength, forearmLength) * .25f);
        float max = upperLength + forearmLength;
        float min = MathF.Abs(upperLength - forearmLength);
        // Example: bones 0.3 and 0.25 with inset 0.0015 give the range [0.0515, 0.5485]. The 1e-7
        // floor keeps the division below nonzero.
        float distance = System.Math.Clamp(rawDistance, MathF.Max(1e-7f, min + inset), max - inset);
        Vec3 dir = rawDistance > .00001f ? toTarget / rawDistance : Vec3.UnitZ;
        wrist = shoulder + dir * distance;

        // a is the distance from the shoulder to the elbow circle's centre. Example: u=0.3,
        // f=0.25, d=0.4 gives a=0.2344, radiusSq ≈ 0.0351 and radius ≈ 0.187.
        float a = (upperLength * upperLength - forearmLength * forearmLength + distance * distance) / (2f * distance);
        float radiusSq = upperLength * upperLength - a * a;
        // Rounding near the reach limits can make radiusSq slightly negative, which is treated as
        // a straight chain.
        float radius = radiusSq > 0f ? MathF.Sqrt(radiusSq) : 0f;
        Vec3 center = shoulder + dir * a;
        Vec3 pole = poleHint - dir * Vec3.Dot(poleHint, dir);
        if (pole.LengthSquared() < 1e-6f)
        {
            // Crossing with UnitY fails when dir is vertical, so UnitX is the second fallback.
            pole = Vec3.Cross(dir, Vec3.UnitY);
            if (pole.LengthSquared() < 1e-6f) pole = Vec3.Cross(dir, Vec3.UnitX);
        }
        pole = pole.Normalized();
        elbow = center + pole * radius;
        if (!IsFinite(elbow) || !IsFinite(wrist))
        {
            elbow = shoulder;
            wrist = target;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Clamps a grip's separation along a shaft so that the resulting grip
    /// point stays within the given reach of the shoulder.
    /// </summary>
    public static bool TryClampGripAlongShaft(
        Vec3 shoulder,
        Vec3 shaftGripPoint,
        Vec3 shaftDirection,
        float requestedSeparation,
        float maxReach,
        out float clampedSeparation)
    {
        clampedSeparation = requestedSeparation;
        // A negative separation is solved as a positive one along the reversed shaft, and the
        // result is negated. A NaN separation skips this and fails the check below.
        if (float.IsFinite(requestedSeparation) && requestedSeparation < 0f)
        {
            bool okay = TryClampGripAlongShaft(shoulder, shaftGripPoint, -shaftDirection,
                                               -requestedSeparation, maxReach,
                                               out float flipped);
            clampedSeparation = -flipped;
            return okay;
        }
        if (!IsFinite(shoulder) || !IsFinite(shaftGripPoint) || !IsFinite(shaftDirection) ||
            !float.IsFinite(requestedSeparation) || !float.IsFinite(maxReach) ||
            maxReach <= .0001f || MathF.Abs(shaftDirection.LengthSquared() - 1f) > .01f) return false;
        Vec3 toGrip = shaftGripPoint - shoulder;
        if ((toGrip + shaftDirection * requestedSeparation).LengthSquared() <= maxReach * maxReach) return true;
        // The code solves |toGrip + s·dir|² = R², that is s² + 2·along·s + c = 0, with roots
        // -along ± root. A negative discriminant means the shaft line never enters the sphere.
        float along = Vec3.Dot(toGrip, shaftDirection);
        float c = toGrip.LengthSquared() - maxReach * maxReach;
        float discriminant = along * along - c;
        if (discriminant < 0f) return false;
        float root = MathF.Sqrt(discriminant);
        // Example: shoulder at the origin, grip (0.5,0,0), dir +X, request 0.3, reach 0.6. Then
        // along=0.5, c=-0.11, root=0.6, bounds [0, 0.1], and the result is 0.1, which puts the
        // grip exactly at reach.
        float lowerBound = MathF.Max(0f, -along - root);
        float upperBound = MathF.Min(requestedSeparation, -along + root);
        if (upperBound < lowerBound) return false;
        clampedSeparation = MathF.Min(upperBound, requestedSeparation);
        return true;
    }

    private static bool IsFinite(Vec3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
}
