namespace Galtarex.Net;

/// The skill hotbar's size on the wire.
public static class WireLoadout
{
    /// <summary>
    /// TryReadCastSkill refuses a slot at or above this value, so valid hotbar slots are 0 to 3.
    /// </summary>
    public const int SkillSlots = 4;
}
