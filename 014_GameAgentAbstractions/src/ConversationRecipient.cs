/*
 * Immutable value identifying a conversation participant and its arena index.
 */
namespace GameAgent.Abstractions;

public sealed record ConversationRecipient(string AgentKey, int EntityId, string Name, int ArenaIndex);
