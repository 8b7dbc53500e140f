namespace Galtarex.Net;

/// <summary>
/// The skill codes a challenger's kit carries: one per hotbar slot, which the number keys cast,
/// and two more that no number key casts.
/// </summary>
public static class SkillCodes
{
    public const int Count = WireLoadout.SkillSlots + 2;
}
