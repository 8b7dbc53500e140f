/*
 * Immutable record naming a shop, its NPC and its item count.
 */
namespace GameAgent.Abstractions;

public sealed record ShopSummary(
    int NpcId,
    int ShopId,
    string ShopName,
    int ItemCount);
