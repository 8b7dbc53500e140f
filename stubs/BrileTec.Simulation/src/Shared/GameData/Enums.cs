// A stand-in for the BrileTec simulation engine's game-data enums, written from the callers in this repository.
namespace BrileTec.Shared.GameData;

public enum SkillKind
{
    Passive,
    Active,
}

/// <summary>How a skill takes its aim; Self casts on the caster.</summary>
public enum SkillTargetMode
{
    Self,
    Point,
    Direction,
}

public enum SkillEffectType
{
    Cast,
    Projectile,
    RingTelegraph,
    DeploySentry,
    GroupBuff,
    GroupHeal,
    MapWideStrike,
    PositionSwap,
    SeismicPlunge,
    StatModifier,
    Taunt,
    Transform,
    Trap,
    ViewSwap,
    Warcry,
    WeaponSwap,
}

public enum SkillWeaponRequirement
{
    None,
    Ranged,
}

public enum SkillBasicBehavior
{
    None,
    Blink,
}

public enum SkillCategory
{
    Single,
    Area,
    Hybrid,
    Self,
}

public enum SkillPoseKind
{
    None,
    AttackSwordCleave,
    AttackBowDraw,
    AttackArcaneBurst,
    AttackArcanePulse,
    AttackGuardBrace,
    Brace,
    Ranged,
    Thrust,
    Twohanded,
    SkillBlink,
    SkillSeismic,
    SkillTaunt,
    SkillWeaponSwap,
}

/// <summary>The presentation family of a skill; the client matches these by name.</summary>
public enum SkillPresentationFamily
{
    None,
    Blast,
    FireDome,
    FireColumn,
    Beam,
    ArcBeam,
    Projectile,
    Burst,
    Aura,
    Cleave,
    Guard,
    Lightning,
    Poison,
    Blink,
    Dive,
    Meteors,
    Summon,
}

public enum SkillVisualTheme
{
    Arcane,
    ArcaneArrow,
    Ash,
    Astral,
    Bone,
    FlameSweep,
    Heal,
    Holy,
    Ice,
    IciclePush,
    Judgment,
    Poison,
    PoisonBurst,
    ShadowVanish,
    ShieldWall,
    Storm,
    Sun,
    Taunt,
    ThornHop,
    TwilightBlink,
    Venom,
    Void,
    WarFire,
}
