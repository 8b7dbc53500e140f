/*
 * Declares value records for rig asset slots and posed bones.
 */
namespace Talnodor.TopDown.ElvoLin;

public readonly record struct RigAssetSlot(
    int BoneIndex,
    string BoneName,
    string AssetId,
    int RenderOrder,
    bool RequiresSkin
);

/// <summary>
/// Not readonly, so its fields can be reassigned.
/// </summary>
public record struct RigPoseBone(
    string Name,
    float WorldX,
    float WorldY,
    float QuatX,
    float QuatY,
    float QuatZ,
    float QuatW
);
