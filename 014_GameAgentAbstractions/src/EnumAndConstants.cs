/*
 * Holds shared enums for events, privilege levels, rejection codes, expectations, planner tiers,
 * resident activities and decisions, skill purposes, experience and model plan outcomes. It also
 * declares interfaces for looking up a numeric fact for an actor and for reading a policy
 * revision.
 */
using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

public enum EventType : byte
{
    /// <summary>
    /// None is 0, which is what a default EventType holds, so an unset value reads as no event.
    /// </summary>
    None = 0,

    SelfResourceChanged = 1,
    SelfStatusEffectChanged = 2,
    SelfDied = 3,
    SelfRespawned = 4,

    CombatTargetEnteredRange = 5,
    CombatTargetLost = 6,
    CombatHitCommitted = 7,
    CombatDamageTaken = 8,
    CombatDamageDealt = 9,

    NavigationArrived = 10,
    NavigationPathFailed = 11,

    WaveStateChanged = 12,
    WaveStarted = 13,
    WaveCompleted = 14,

    QuestAvailable = 15,
    QuestAccepted = 16,
    QuestClaimable = 17,
    QuestClaimed = 18,

    InventoryChanged = 19,
    EquipmentChanged = 20,
    ShopOpened = 21,
    ShopClosed = 22,
    CraftingOpened = 23,
    CraftingClosed = 24,

    PickupSpawned = 25,
    PickupClaimed = 26,

    ExpectationSatisfied = 27,
    ExpectationExpired = 28,
    ActionAccepted = 29,
    ActionRejected = 30,

    SessionCreated = 31,
    SessionDestroyed = 32,

    DialogOpened = 33,
    DialogClosed = 34,
    DialogChanged = 35,
    DialogResolved = 36,
}

public enum PrivilegeLevel : byte
{
    Normal = 0,
    Elevated = 1,
    Admin = 2,
    TestOnly = 3,

    // The capability default's name for no elevated privilege.
    None = Normal,
}

public enum RejectionCode : byte
{
    /// <summary>
    /// None at 0 means no rejection. The real codes run from 1 to 11.
    /// </summary>
    None = 0,
    StaleSnapshot = 1,
    ActionForbidden = 2,
    TargetNotVisible = 3,
    TargetNotReachable = 4,
    CooldownActive = 5,
    ActorNotAlive = 6,
    SessionNotOwner = 7,
    ExpectationConflict = 8,
    RateLimited = 9,
    InvalidArguments = 10,
    InternalRuntimeError = 11,
}

public enum ExpectationStatus : byte
{
    /// <summary>
    /// Pending is 0, so a default status reads as still pending.
    /// </summary>
    Pending = 0,
    Satisfied = 1,
    Expired = 2,
    Cancelled = 3,
}

public enum ExpirePolicy : byte
{
    Notify = 0,
    Cancel = 1,
    Retry = 2,
}

public enum PlannerTier : byte
{
    Reflex = 0,
    Tactical = 1,
    Strategic = 2,
}

public interface IFactProvider
{
    /// <summary>
    /// Follows the Try pattern: the return value says whether the fact was found, and the out value
    /// only counts when it is true.
    /// </summary>
    bool TryGetFact(int actorId, string factName, out double value);
}

/// <summary>
/// Declared without explicit values, so Onboarding is 0 and each later member counts up by one.
/// Reordering the members changes their numbers.
/// </summary>
public enum ResidentActivity
{
    Onboarding,
    Explore,
    Fight,
    Loot,
    Equip,
    Quest,
    Supply,
    Craft,
    Build,
    Rest,
    Recover,
}

public enum ResidentDecisionKind
{
    Routine,
    Reflection,
    Combat,
    Danger,
    Conversation,
}

/// <summary>
/// Game-declared intent class for a skill slot. The game asserts this;
/// the agent never infers it from names. Games that don't declare purposes
/// degrade availability-only with an explicit coverage gap.
/// </summary>
public enum SkillPurpose
{
    /// <summary>
    /// Unknown is 0, so a slot whose purpose was never set reads as Unknown.
    /// </summary>
    Unknown = 0,
    Damage = 1,
    Heal = 2,
    Evade = 3,
    Control = 4,
    Buff = 5,
    WeaponSwap = 6,
}

public enum ExperienceDomain
{
    Combat,
    Building,
    Economy,
    Exploration,
    Relationships,
}

public enum ExperienceEvidenceKind
{
    Observed,
    DialogueClaim,
}

/// <summary>
/// The members are byte-backed and unnumbered, so they take 0 to 8 in declared order, and Disabled
/// is the default.
/// </summary>
public enum ModelPlanStatus : byte
{
    Disabled,
    Skipped,
    Succeeded,
    RateLimited,
    TimedOut,
    Refused,
    HttpError,
    InvalidOutput,
    Error,
}

public interface IModelPolicyRevision
{
    long PolicyRevision { get; }
}
