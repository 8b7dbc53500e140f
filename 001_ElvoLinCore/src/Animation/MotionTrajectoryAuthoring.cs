using ElvoLin.Core.IK;
using ElvoLin.Core.Interop;
using ElvoLin.Core.Math;
using ElvoLin.Core.Models;
using ElvoLin.Core.Serialization;

namespace ElvoLin.Core.Animation;

/// <summary>
/// A clip authored as a sequence of poses with optional world-space effector targets. Compiling it
/// solves the targets into each pose and stores the poses as the clip's stances.
/// </summary>
public sealed class MotionTrajectoryClip
{
    public string Name { get; set; } = "";
    public float DurationSeconds { get; set; }
    public bool Loop { get; set; }
    public List<MotionTrajectoryPhase> Phases { get; set; } = [];
    public Dictionary<string, float> Events { get; set; } = [];
}

public sealed class MotionTrajectoryPhase
{
    public string Name { get; set; } = "";
    /// <summary>Relative share of the clip; the compiled fractions are normalized to sum to 1.</summary>
    public float Fraction { get; set; }
    public StanceData Pose { get; set; } = new();
    public List<MotionEffectorTarget> Targets { get; set; } = [];
}

/// <summary>
/// A two-bone chain (Start → Pivot → End) whose End should reach <see cref="Position"/> in world
/// space, bending toward <see cref="Pole"/>. <see cref="BindPlaneNormal"/> is the chain's bind-pose
/// plane normal, cross(end − start, pivot − start), which fixes the twist about the limb.
/// <see cref="WorldRotation"/> (x, y, z, w), when set, is the End bone's world rotation.
/// </summary>
public sealed class MotionEffectorTarget
{
    public string Start { get; set; } = "";
    public string Pivot { get; set; } = "";
    public string End { get; set; } = "";
    public float[] Position { get; set; } = [0f, 0f, 0f];
    public float[] Pole { get; set; } = [0f, 0f, 1f];
    public float[]? BindPlaneNormal { get; set; }
    public float[]? WorldRotation { get; set; }
}

public static class MotionTrajectoryAuthoring
{
    /// <summary>
    /// Returns a copy of <paramref name="project"/> holding the compiled clip: one stance per phase,
    /// named "{clip}.{index}.{phase}" (index from 1), linear phases, the clip's duration, looping
    /// and events. The project's bones must already exist.
    /// </summary>
    public static ElvoLinProject Compile(ElvoLinProject project, MotionTrajectoryClip clip)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(clip);
        if (string.IsNullOrWhiteSpace(clip.Name)) throw new ArgumentException("Trajectory clip needs a name.");
        if (!float.IsFinite(clip.DurationSeconds) || clip.DurationSeconds <= 0f) throw new ArgumentException("Trajectory duration must be finite and positive.");
        if (clip.Phases is not { Count: > 0 } || clip.Phases.Any(p => p is null || p.Pose is null || !float.IsFinite(p.Fraction) || p.Fraction <= 0f))
            throw new ArgumentException("Trajectory phases need a pose and a finite positive fraction.");
        if (project.Bones is not { Count: > 0 }) throw new ArgumentException("Trajectory compilation needs the project's bones.");

        var result = ElvoLinJson.Load(ElvoLinJson.Save(project));
        float total = clip.Phases.Sum(p => p.Fraction);
        var compiled = new ClipData { TotalDur = clip.DurationSeconds, Loop = clip.Loop, Events = new(clip.Events ?? []) };
        for (int i = 0; i < clip.Phases.Count; i++)
        {
            var phase = clip.Phases[i];
            var stance = CloneStance(phase.Pose);
            if (phase.Targets is { Count: > 0 }) SolveTargets(result, stance, phase.Targets);
            string stanceName = $"{clip.Name}.{i + 1}.{phase.Name}";
            result.Stances[stanceName] = stance;
            compiled.Phases.Add(new PhaseData { Stance = stanceName, Fraction = phase.Fraction / total, Ease = "linear" });
        }
        result.Clips[clip.Name] = compiled;
        return result;
    }

    /// <summary>
    /// Solves each target in turn on the pose <paramref name="stance"/> gives the project's rig and
    /// writes the Start, Pivot (and, with a world rotation, End) rotations back into the stance.
    /// </summary>
    public static void SolveTargets(ElvoLinProject project, StanceData stance, List<MotionEffectorTarget> targets)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(stance);
        ArgumentNullException.ThrowIfNull(targets);
        foreach (var target in targets)
        {
            var skeleton = SkeletonBuilder.BuildFromDefinitions(project.Bones);
            if (skeleton[target.Start] is not { } start || skeleton[target.Pivot] is not { } pivot || skeleton[target.End] is not { } end
                || pivot.Parent != start.Name || end.Parent != pivot.Name)
                throw new ArgumentException($"Effector chain '{target.Start}' → '{target.Pivot}' → '{target.End}' is not a connected chain of the rig.");
            var position = Vector(target.Position, "position");
            var pole = Vector(target.Pole, "pole");

            // The chain is measured with its own rotations reset, so the bind plane is carried only
            // by the bones above it.
            Apply(skeleton, stance, target.Start, target.Pivot);
            var pose = skeleton.GetWorldPose().ToDictionary(b => b.Name, StringComparer.Ordinal);
            var s = pose[start.Name].WorldPosition;
            var p0 = pose[pivot.Name].WorldPosition;
            var e0 = pose[end.Name].WorldPosition;
            var startRotation = pose[start.Name].WorldRotation;
            var upper0 = p0 - s;
            var lower0 = e0 - p0;
            var bindNormal = target.BindPlaneNormal is { } n
                ? startRotation.Rotate(Vector(n, "bind plane normal"))
                : Vec3.Cross(e0 - s, upper0);
            if (bindNormal.LengthSquared() < 1e-12f) bindNormal = Vec3.Cross(e0 - s, pole);

            if (!TwoBoneIk.Solve(s, position, upper0.Length(), lower0.Length(), pole, out var elbow, out var wrist))
                throw new ArgumentException($"Effector target for '{target.End}' could not be solved.");
            var upper1 = elbow - s;
            var solvedNormal = Vec3.Cross(wrist - s, upper1);
            if (solvedNormal.LengthSquared() < 1e-12f) solvedNormal = RotationBetween(upper0, upper1).Rotate(bindNormal);

            // The start turns its bind frame (upper segment, plane normal) onto the solved one; the
            // pivot then turns about the plane normal until the lower segment meets the wrist.
            var startDelta = FrameRotation(upper0, bindNormal, upper1, solvedNormal);
            var startWorld = (startDelta * startRotation).Normalized();
            var pivotDelta = RotationBetween(startDelta.Rotate(lower0), wrist - elbow);
            var pivotWorld = (pivotDelta * startWorld * pivot.LocalRotation).Normalized();
            var parentWorld = (startRotation * start.LocalRotation.Conjugated()).Normalized();

            Write(stance, start.Name, parentWorld.Conjugated() * startWorld);
            Write(stance, pivot.Name, startWorld.Conjugated() * pivotWorld);
            if (target.WorldRotation is { Length: 4 } r)
                Write(stance, end.Name, pivotWorld.Conjugated() * new Quaternion(r[0], r[1], r[2], r[3]).Normalized());
        }
    }

    /// <summary>Poses the skeleton with the stance, leaving the two named bones at their rest rotation.</summary>
    private static void Apply(Skeleton skeleton, StanceData stance, string start, string pivot)
    {
        foreach (var (name, rotation) in stance.D3)
        {
            if (rotation is null || skeleton[name] is not { } bone) continue;
            var q = name == start || name == pivot ? Quaternion.Identity : rotation.ToQuaternion();
            bone.ApplyPose(q, !rotation.HasPosition ? null : name == "origin" ? rotation.ToPosition() : bone.Offset + rotation.ToPosition()!.Value);
        }
    }

    private static void Write(StanceData stance, string bone, Quaternion local)
    {
        if (!stance.D3.TryGetValue(bone, out var channel) || channel is null) stance.D3[bone] = channel = new BoneRotation3D();
        var (rx, ry, rz) = LegacyEulerCompat.ExtractXyzDegrees(local);
        channel.Rx = rx;
        channel.Ry = ry;
        channel.Rz = rz;
    }

    /// <summary>The rotation taking direction a with normal na onto direction b with normal nb.</summary>
    private static Quaternion FrameRotation(Vec3 a, Vec3 na, Vec3 b, Vec3 nb)
    {
        var first = RotationBetween(a, b);
        // Once the directions agree, the remaining turn is about b, from the carried normal to nb.
        var carried = first.Rotate(na);
        var axis = b.Normalized();
        var from = (carried - axis * Vec3.Dot(carried, axis)).Normalized();
        var to = (nb - axis * Vec3.Dot(nb, axis)).Normalized();
        if (from.LengthSquared() < 0.5f || to.LengthSquared() < 0.5f) return first;
        float angle = MathF.Atan2(Vec3.Dot(Vec3.Cross(from, to), axis), Vec3.Dot(from, to));
        return (AxisAngle(axis, angle) * first).Normalized();
    }

    /// <summary>Shortest-arc rotation from a to b; opposite directions turn half a revolution about a perpendicular.</summary>
    private static Quaternion RotationBetween(Vec3 a, Vec3 b)
    {
        var f = a.Normalized();
        var t = b.Normalized();
        float dot = Vec3.Dot(f, t);
        if (dot < -0.99999f)
        {
            var axis = Vec3.Cross(f, MathF.Abs(f.X) < 0.8f ? Vec3.UnitX : Vec3.UnitY).Normalized();
            return new Quaternion(axis.X, axis.Y, axis.Z, 0f);
        }
        var cross = Vec3.Cross(f, t);
        return new Quaternion(cross.X, cross.Y, cross.Z, 1f + dot).Normalized();
    }

    private static Quaternion AxisAngle(Vec3 axis, float angle)
    {
        float sin = MathF.Sin(angle / 2f);
        return new Quaternion(axis.X * sin, axis.Y * sin, axis.Z * sin, MathF.Cos(angle / 2f));
    }

    private static Vec3 Vector(float[] data, string what)
    {
        if (data is not { Length: 3 } || data.Any(v => !float.IsFinite(v)))
            throw new ArgumentException($"Effector {what} must be three finite numbers.");
        return new(data[0], data[1], data[2]);
    }

    private static StanceData CloneStance(StanceData pose) => new()
    {
        D3 = pose.D3.ToDictionary(p => p.Key, p => new BoneRotation3D { Rx = p.Value.Rx, Ry = p.Value.Ry, Rz = p.Value.Rz, Px = p.Value.Px, Py = p.Value.Py, Pz = p.Value.Pz }),
        D2 = pose.D2 is null ? null : new(pose.D2),
        BoneAssets = pose.BoneAssets is null ? null : new(pose.BoneAssets),
    };
}
