/*
 * Holds one skeletal node: its name, its parent's name, its rest offset, and a mutable local
 * rotation and position that start at identity and at the offset.
 */
using ElvoLin.Core.Math;
using Q = ElvoLin.Core.Math.Quaternion;

namespace ElvoLin.Core.Animation;

/// <summary>Runtime skeletal node. Offset is the rest-space offset from parent.</summary>
public sealed class Bone
{
    public string      Name          { get; }
    public string?     Parent        { get; }
    public Vec3        Offset        { get; }
    public Vec3        LocalPosition { get; private set; }
    public Q           LocalRotation { get; private set; } = Q.Identity;

    public Bone(string name, Vec3 offset, string? parent = null)
    {
        Name          = name;
        Offset        = offset;
        Parent        = parent;
        LocalPosition = offset;
    }

    public void ApplyPose(Q rot, Vec3? pos)
    {
        LocalRotation = rot;
        // A null position resets the bone to its rest Offset instead of keeping the previous
        // position.
        LocalPosition = pos ?? Offset;
    }
}
