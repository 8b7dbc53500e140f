/*
 * Reflects points and rotations across a plane, and builds a joint's world rotation from the chain
 * of its parents. ReflectPoint and ReflectRotation reject non-finite or near-zero input by
 * throwing ArgumentException. TryWorldRotation walks from a joint up to the root through a
 * requirement set's parent map. It reports failure by returning false rather than by throwing.
 */
using System.Collections.Generic;
using ElvoLin.Core.Math;

namespace ElvoLin.Core.Quality;

public static class MotionRequirementGeometry
{
    public static Vec3 ReflectPoint(Vec3 point, Vec3 origin, Vec3 planeNormal)
    {
        // The normal may have any nonzero length because it is normalized below. Example: point
        // (1,2,3), origin (0,0,0), normal (0,2,0) gives dot 2 and the result (1,-2,3).
        if (!Finite(point) || !Finite(origin) || !Finite(planeNormal) || !float.IsFinite(planeNormal.LengthSquared()) || planeNormal.LengthSquared() < 1e-12f) throw new ArgumentException("Reflection needs finite points and a nonzero plane normal.");
        var n = planeNormal.Normalized();
        return point - n * (2 * Vec3.Dot(point - origin, n));
    }

    public static Quaternion ReflectRotation(Quaternion rotation, Vec3 planeNormal)
    {
        if (!float.IsFinite(rotation.Length()) || rotation.Length() < 1e-6f || !Finite(planeNormal) || !float.IsFinite(planeNormal.LengthSquared()) || planeNormal.LengthSquared() < 1e-12f)
            throw new ArgumentException("Rotation reflection needs a finite quaternion and nonzero plane normal.");
        var q = rotation.Normalized(); var n = planeNormal.Normalized();
        var axis = new Vec3(q.X, q.Y, q.Z);
        // This negates the vector part and adds twice its component along the normal, while W is
        // kept. Example: with normal (1,0,0), the quaternion (x,y,z,w) becomes (x,-y,-z,w).
        var rotatedAxis = -axis + n * (2 * Vec3.Dot(axis, n));
        return new Quaternion(rotatedAxis.X, rotatedAxis.Y, rotatedAxis.Z, q.W).Normalized();
    }

    internal static bool TryWorldRotation(string joint, QualityPose pose, MotionRequirementSet set, bool bind, out Quaternion rotation)
    {
        // `seen` stops the walk on a parent cycle, and the 512 cap bounds chain depth. Every joint
        // on the path, the root included, must have an entry in set.Parents; a null parent ends
        // the walk.
        rotation = Quaternion.Identity; var chain = new List<Quaternion>(); var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var cur = joint; cur != null; )
        {
            if (!seen.Add(cur) || seen.Count > 512 || !set.Parents.TryGetValue(cur, out var parent)) return false;
            // The rotation comes from the bind-pose table when `bind` is set, otherwise from the
            // sampled pose. A joint missing from the chosen source fails through the
            // QualityGeometry.Rotation check below.
            var local = bind ? set.BindLocalRotations.GetValueOrDefault(cur) : pose.Joints.GetValueOrDefault(cur)?.LocalRotation!;
            if (!QualityGeometry.Rotation(local)) return false;
            chain.Add(new Quaternion(local[0], local[1], local[2], local[3]).Normalized()); cur = parent;
        }
        // The chain is stored child-first, so it is multiplied from the root down, giving root * …
        // * joint.
        for (var i = chain.Count - 1; i >= 0; i--) rotation = (rotation * chain[i]).Normalized();
        return true;
    }

    internal static bool Finite(Vec3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);
}
