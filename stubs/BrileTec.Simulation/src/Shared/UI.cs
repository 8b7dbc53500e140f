// A stand-in for the BrileTec simulation engine's HUD readouts, written from the callers in this repository.
namespace BrileTec.Shared.UI;

public enum ActionReadiness
{
    Ready,
    AutoAttacking,
    Cooldown,
    Unaffordable,
    Empty,
}

/// <summary>What the HUD shows for one hotbar slot on one tick.</summary>
public sealed class SkillActionReadout
{
    public int HotbarSlot { get; init; }
    public int SkillId { get; init; }
    public ActionReadiness Readiness { get; init; }
    public float Range { get; init; }
    public float ResourceCost { get; init; }
    public int? CooldownDurationTicks { get; init; }
    public int? CooldownUntilTick { get; init; }
}
