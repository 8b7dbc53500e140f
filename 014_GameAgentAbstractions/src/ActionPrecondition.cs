/*
 * Bit flags for the conditions an action can require, on bits 0 to 11. They combine with OR, and
 * None, zero, requires nothing.
 */
namespace GameAgent.Abstractions;

[Flags]
public enum ActionPrecondition
{
    None = 0,
    EnemyInRange = 1 << 0,
    AttackableStructure = 1 << 1,
    SkillReady = 1 << 2,
    NearbyNpc = 1 << 3,
    NearbyPickup = 1 << 4,
    InventoryItem = 1 << 5,
    InParty = 1 << 6,
    PartyInvitePending = 1 << 7,
    OpenDialog = 1 << 8,
    ClassSelectionPending = 1 << 9,
    Dead = 1 << 10,
    SkillPointAvailable = 1 << 11,
}
