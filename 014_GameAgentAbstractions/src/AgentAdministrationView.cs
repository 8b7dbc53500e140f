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
