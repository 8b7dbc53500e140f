/*
 * Immutable, init-only metadata for a conversation message; several optional members are left out
 * of JSON when null or default.
 */
using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

public sealed record ConversationMetadata
{
    /// <summary>
    /// Strings start empty rather than null, so readers need no null checks on these four.
    /// </summary>
    public string MessageId { get; init; } = "";
    public string ReplyTo { get; init; } = "";
    public string AgentKey { get; init; } = "";
    public string RecipientName { get; init; } = "";
    public ConversationMessageKind Kind { get; init; }
    public ConversationDisposition Disposition { get; init; }
    /// <summary>
    /// Starts at -1 rather than 0, so an unset value is distinguishable from zero.
    /// </summary>
    public int Remaining { get; init; } = -1;
    public ConversationRecipient[] Recipients { get; init; } = [];
    public AgentAdministrationView? Administration { get; init; }
    public AgentMemoryResetMode ResetMode { get; init; }
    public bool Reset { get; init; }
    public bool Confirmed { get; init; }
    public int RetentionDays { get; init; }
    public AgentInferenceConfiguration? InferenceConfiguration { get; init; }
    /// <summary>
    /// Written only when true.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CheckInferenceAdmission { get; init; }
    public bool TravelToAgent { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AgentMemoryRequest? MemoryRequest { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MemoryDestination { get; init; }
    /// <summary>
    /// Zero is never written, so a page of 0 and an absent page deserialize alike.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int MemoryPage { get; init; }
}
