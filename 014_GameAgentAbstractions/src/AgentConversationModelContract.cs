namespace GameAgent.Abstractions;

public enum ConversationMessageKind : byte
{
    Speech = 0,
    Emote = 1,
    Receipt = 2,
    Directory = 3,
    Administration = 4,
}

/// <summary>
/// None (0) is the default and means no outcome at all.
/// </summary>
public enum ConversationDisposition : byte
{
    None = 0,
    Queued = 1,
    Processed = 2,
    Declined = 3,
    Unavailable = 4,
    Applied = 5,
}

/// <summary>
/// The cancellation token lets a slow model call be abandoned.
/// </summary>
public interface IAgentConversationModel
{
    Task<AgentConversationModelResult> ConverseAsync(
        AgentConversationContext context,
        CancellationToken cancellationToken);
}

/// <summary>What a conversation model is asked: who speaks, as whom, and what was said.</summary>
public sealed record AgentConversationContext(ConversationRecipient Recipient, string Persona, string Message);

/// <summary>A conversation model's answer: what became of the message and the reply, if any.</summary>
public sealed record AgentConversationModelResult(ConversationDisposition Disposition, string? Reply);
