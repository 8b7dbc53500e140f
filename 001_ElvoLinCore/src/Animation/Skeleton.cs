using ElvoLin.Core.Math;

namespace ElvoLin.Core.Animation;

/// <summary>
/// A named bone hierarchy. Each bone holds its local pose; <see cref="GetWorldPose"/> runs
/// forward kinematics from the roots down.
/// </summary>
public sealed class Skeleton
{
    private readonly List<Bone> _bones = [];
    private readonly Dictionary<string, Bone> _byName = new(StringComparer.Ordinal);

    public IReadOnlyList<Bone> Bones => _bones;

    /// <summary>The bone with this exact name, or null.</summary>
    public Bone? this[string name] => _byName.TryGetValue(name, out var bone) ? bone : null;

    /// <summary>Adds a bone; a null or blank parent makes it a root.</summary>
    public void Add(string name, Vec3 offset, string? parent = null)
    {
        var bone = new Bone(name, offset, string.IsNullOrWhiteSpace(parent) ? null : parent);
        _bones.Add(bone);
        _byName[name] = bone;
    }

    /// <summary>
    /// World transforms in bone order: world rotation = parent world rotation × local rotation,
    /// world position = parent world position + parent world rotation applied to the local position.
    /// A bone whose parent is unknown is placed as a root.
    /// </summary>
    public IReadOnlyList<BonePoseSnapshot> GetWorldPose()
    {
        var world = new Dictionary<string, (Vec3 Position, Quaternion Rotation)>(StringComparer.Ordinal);
        var visiting = new HashSet<string>(StringComparer.Ordinal);

        (Vec3 Position, Quaternion Rotation) Resolve(Bone bone)
        {
            if (world.TryGetValue(bone.Name, out var done)) return done;
            (Vec3 Position, Quaternion Rotation) result;
            // The visiting set stops a parent cycle from recursing forever; the bone then acts as a root.
            if (bone.Parent is { } parentName && _byName.TryGetValue(parentName, out var parent) && visiting.Add(bone.Name))
            {
                var (parentPosition, parentRotation) = Resolve(parent);
                visiting.Remove(bone.Name);
                result = (parentPosition + parentRotation.Rotate(bone.LocalPosition),
                    (parentRotation * bone.LocalRotation).Normalized());
            }
            else
            {
                result = (bone.LocalPosition, bone.LocalRotation.Normalized());
            }
            world[bone.Name] = result;
            return result;
        }

        var pose = new List<BonePoseSnapshot>(_bones.Count);
        foreach (var bone in _bones)
        {
            var (position, rotation) = Resolve(bone);
            pose.Add(new BonePoseSnapshot(bone.Name, bone.Parent, bone.LocalPosition, bone.LocalRotation, position, rotation));
        }
        return pose;
    }
}
