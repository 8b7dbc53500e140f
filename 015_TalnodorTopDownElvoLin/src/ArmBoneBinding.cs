namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// The top-down humanoid's bones for one arm, named by the joint each bone starts at: the upper arm
/// runs shoulder to elbow, the forearm elbow to wrist, the hand wrist to palm, and the grip sits beyond.
/// </summary>
public sealed record ArmBoneBinding(string Shoulder, string Elbow, string Wrist, string Palm, string Grip)
{
    public static ArmBoneBinding Left { get; } = new("l_shoulder", "l_arm", "l_frontarm", "l_hand", "l_grip");
    public static ArmBoneBinding Right { get; } = new("r_shoulder", "r_arm", "r_frontarm", "r_hand", "r_grip");
}
