/*
 * Models a skeleton joint with a fixed rest offset and an optional parent name. Its local pose
 * changes only through ApplyPose, which falls back to the rest offset.
 */
using ElvoLin.Core.Math;

namespace ElvoLin.Core.Animation;

public sealed class Bone
{
    public string Name { get; }
    public string? Parent { get; }
    public Vec3 Offset { get; }
    public Quaternion LocalRotation { get; private set; } = Quaternion.Identity;
    public Vec3 LocalPosition { get; private set; }

    public Bone(string name, Vec3 offset, string? parent = null)
    {
        Name = name; Offset = offset; Parent = parent;
        LocalPosition = offset;
    }

    public void ApplyPose(Quaternion rot, Vec3? pos)
    {
        LocalRotation = rot;
        LocalPosition = pos ?? Offset;
    }
}
