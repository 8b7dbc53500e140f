/*
 * Numbers event kinds with explicit, contiguous byte values from 0 to 36, grouped by area: self,
 * combat, navigation, wave, quest, inventory, shop, crafting, pickup, expectation, action, session
 * and dialog.
 */
namespace GameAgent.Abstractions;

public enum EventType : byte
{
    /// <summary>
    /// None is zero, so an EventType field that was never set reads as None rather than as a real
    /// event.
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

    /// <summary>
    /// New members must continue after 36, because reusing or renumbering a value would change the
    /// meaning of any byte already recorded for it.
    /// </summary>
    DialogOpened = 33,
    DialogClosed = 34,
    DialogChanged = 35,
    DialogResolved = 36,
}
