using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

public sealed record AgentAdministrationView(
    string Provider,
    string Model,
    decimal SpentUsd,
    decimal ReservedUsd,
    decimal DailyLimitUsd,
    string Health,
    AgentMemoryView[] Agents)
{
    public AgentInferenceHealth? Inference { get; init; }
    /// <summary>
    /// Left out of JSON when null, unlike Inference, which is written as an explicit null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AgentMemoryReceipt? MemoryReceipt { get; init; }
    public AgentWorldCharacter[] Characters { get; init; } = [];
}

/// <summary>One agent's memory, as the administration view lists it.</summary>
public sealed record AgentMemoryView(string AgentKey, string Name, AgentMemoryDocument Memory);

/// <summary>One character an agent plays in the world.</summary>
public sealed record AgentWorldCharacter(string AgentKey, int ActorId, string Name);
