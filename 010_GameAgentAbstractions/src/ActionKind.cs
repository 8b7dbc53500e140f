/*
 * Defines the identifiers for agent actions as string constants. Each is a lowercase dotted name
 * whose first segment groups it by domain, such as move, combat, inventory, quest or admin.
 * Because they are const fields, any code that references them has the literal built into it at
 * compile time, so changing a value here needs every consumer to be rebuilt.
 */
namespace GameAgent.Abstractions;

public static class ActionKind
{
    /// <summary>
    /// Code matches on the exact spelling of these strings, so a typo or renamed value does not
    /// fail to compile; the match just stops succeeding.
    /// </summary>
    public const string MoveToPoint = "move.to_point";
    public const string MoveToEntity = "move.to_entity";
    public const string MoveFollowPath = "move.follow_path";
    public const string MoveStop = "move.stop";

    public const string CombatAttackTarget = "combat.attack_target";
    public const string CombatAttackDirection = "combat.attack_direction";

    public const string SkillCastSlot = "skill.cast_slot";

    public const string InventoryUseSlot = "inventory.use_slot";
    public const string InventoryEquipSlot = "inventory.equip_slot";
    public const string InventoryUnequipSlot = "inventory.unequip_slot";
    public const string InventoryDropSlot = "inventory.drop_slot";
    public const string PickupClaim = "pickup.claim";

    public const string NpcInteract = "npc.interact";
    public const string DialogChoose = "dialog.choose";

    public const string QuestAccept = "quest.accept";
    public const string QuestClaim = "quest.claim";
    public const string ShopBuy = "shop.buy";
    public const string ShopSell = "shop.sell";
    public const string CraftRecipe = "craft.recipe";

    public const string SocialSay = "social.say";
    public const string MetaWait = "meta.wait";
    public const string MetaSetGoal = "meta.set_goal";

    /// <summary>battle 沙盒调试扩展；常规 NPC 看不到（按权限过滤）。</summary>
    public const string AdminWaveStart = "admin.wave_start";
    /// <summary>
    /// These three share the admin prefix with AdminWaveStart, but the summary above is attached
    /// only to that one constant.
    /// </summary>
    public const string AdminWaveReset = "admin.wave_reset";
    public const string AdminPlayerRespawn = "admin.player_respawn";
    public const string AdminTeleportArena = "admin.teleport_arena";
}
