// A stand-in for the CombatCore enums the BrileTec simulation engine uses, written from the callers in this repository.
namespace CombatCore.Animation
{
    /// <summary>The animation family an attack plays.</summary>
    public enum CombatAnimationPreset
    {
        Unarmed,
        UnarmedCombo,
        Punch,
        LightAttack,
        HeavyAttack,
        Cleave,
        DownwardCleave,
        DirectedThrust,
        Polearm,
        Plunge,
        Bow,
        RangedCharge,
        Throw,
        ThrownShot,
        HybridRanged,
        BasicMirror,
        CastBurst,
        CastGuard,
        CastPulse,
        FocusBurst,
        FocusPulse,
        GuardPulse,
        Add,
    }
}

namespace CombatCore.Attacks
{
    /// <summary>The weapon a fighter holds.</summary>
    public enum WeaponType
    {
        Unarmed,
        Punch,
        Claw,
        Dagger,
        Sword,
        Axe,
        Spear,
        Bow,
    }

    /// <summary>How a fighter holds its weapon.</summary>
    public enum WeaponStance
    {
        Melee,
        Ranged,
        Bow,
    }
}

namespace CombatCore.Damage
{
    public enum DamageType
    {
        Normal,
    }
}

namespace CombatCore.Intents
{
    /// <summary>The phase of an intended action; None when no action runs.</summary>
    public enum Phase
    {
        None,
    }
}
