/*
 * Immutable per-NPC count records for quest dialogs and crafting-station recipes.
 */
namespace GameAgent.Abstractions;

public sealed record QuestDialogSummary(int NpcId, int QuestCount, int ClaimableCount);

public sealed record CraftingSummary(int NpcId, int StationId, string StationName, int RecipeCount);
