/*
 * Collects the action identifiers as string constants. Each is a lowercase dotted name, and the
 * part before the dot groups it by area: movement, combat, building, skills, player, inventory,
 * pickup, NPC and dialog, quests, shop and crafting, social and party, meta, and admin.
 */
namespace GameAgent.Abstractions;

/// <summary>
/// Each value is const, so it is copied into the code that uses it at compile time. A changed
/// string only reaches those callers once they are rebuilt.
/// </summary>
public static class ActionKind
{
    public const string MoveInput = "move.input";
    public const string MoveToPoint = "move.to_point";
    public const string MoveToEntity = "move.to_entity";
    public const string MoveFollowPath = "move.follow_path";
    public const string MoveStop = "move.stop";

    public const string CombatAttackTarget = "combat.attack_target";
    public const string CombatAttackDirection = "combat.attack_direction";
    public const string CombatSelectTarget = "combat.select_target";

    /// <summary>
    /// Its prefix is player, so grouping by the text before the dot puts it with PlayerSelectClass
    /// and PlayerRespawn rather than with the combat entries around it.
    /// </summary>
    public const string PlayerSetDiplomacy = "player.set_diplomacy";

    public const string BuildPlace = "build.place";
    public const string BuildDemolish = "build.demolish";
    public const string BuildRepair = "build.repair";

    public const string SkillCastSlot = "skill.cast_slot";
    public const string SkillAssignSlot = "skill.assign_slot";
    public const string SkillAssignPassive = "skill.assign_passive";
    public const string SkillUpgrade = "skill.upgrade";

    public const string PlayerSelectClass = "player.select_class";
    public const string PlayerRespawn = "player.respawn";

    public const string InventoryUseSlot = "inventory.use_slot";
    public const string InventoryEquipSlot = "inventory.equip_slot";
    public const string InventoryUnequipSlot = "inventory.unequip_slot";
    public const string InventoryDropSlot = "inventory.drop_slot";
    public const string InventorySwapSlots = "inventory.swap_slots";
    public const string InventorySplitStack = "inventory.split_stack";
    public const string InventorySwitchWeapon = "inventory.switch_weapon";

    public const string PickupClaim = "pickup.claim";

    public const string NpcInteract = "npc.interact";
    public const string DialogChoose = "dialog.choose";
    public const string QuestAccept = "quest.accept";
    public const string QuestClaim = "quest.claim";

    public const string ShopBuy = "shop.buy";
    public const string ShopSell = "shop.sell";
    public const string CraftRecipe = "craft.recipe";

    public const string SocialSay = "social.say";
    public const string PartyInvite = "party.invite";
    public const string PartyAccept = "party.accept";
    public const string PartyDecline = "party.decline";
    public const string PartyLeave = "party.leave";
    public const string PartyKick = "party.kick";

    public const string MetaWait = "meta.wait";
    public const string MetaSetGoal = "meta.set_goal";

    /// <summary>
    /// The admin prefix sets these four apart from the other actions. AdminPlayerRespawn and
    /// PlayerRespawn are different strings, so a match against one never matches the other.
    /// </summary>
    public const string AdminWaveStart = "admin.wave_start";
    public const string AdminWaveReset = "admin.wave_reset";
    public const string AdminPlayerRespawn = "admin.player_respawn";
    public const string AdminTeleportArena = "admin.teleport_arena";
}
