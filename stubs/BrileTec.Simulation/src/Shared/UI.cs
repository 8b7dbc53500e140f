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
    public int HotbarSlot { get; internal init; }
    public int SkillId { get; internal init; }
    public ActionReadiness Readiness { get; internal init; }
    public float Range { get; internal init; }
    public float ResourceCost { get; internal init; }
    public int? CooldownDurationTicks { get; internal init; }
    public int? CooldownUntilTick { get; internal init; }
}
