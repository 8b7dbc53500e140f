/*
 * Holds one bone's pose at a single moment, immutably. It stores the transform local to its named
 * parent (null marks a root) alongside the resolved world transform, all set once by the
 * constructor.
 */
using ElvoLin.Core.Math;

namespace ElvoLin.Core.Animation;

public sealed class BonePoseSnapshot
{
    public string Name { get; }
    public string? Parent { get; }
    public Vec3 LocalPosition { get; }
    public Quaternion LocalRotation { get; }
    public Vec3 WorldPosition { get; }
    public Quaternion WorldRotation { get; }

    public BonePoseSnapshot(
        string name,
        string? parent,
        Vec3 localPosition,
        Quaternion localRotation,
        Vec3 worldPosition,
        Quaternion worldRotation)
    {
        Name = name;
        Parent = parent;
        LocalPosition = localPosition;
        LocalRotation = localRotation;
        WorldPosition = worldPosition;
        WorldRotation = worldRotation;
    }
}
