namespace GameAgent.Abstractions;

/// <summary>The playing-body inference lanes. A lane is a routing contract, not a mandatory residency.</summary>
public enum AgentInferenceLane
{
    Resident,
    Conversation,
    Commander,
    Tactical,
    Doctrine
}

/// <summary>Operator-owned inference policy. Secret values remain outside persisted state.</summary>
public sealed record AgentInferenceConfiguration(
    string Provider = "none",
    string LocalModel = "",
    string LocalBaseUrl = "http://127.0.0.1:11434/v1")
{
    public int PolicyVersion { get; init; } = 1;

    public const string LiveWorldMode = "live";
    public const string SealedWorldMode = "sealed";

    /// <summary>Existing installations remain live until the operator chooses a sealed measurement.</summary>
    public string WorldMode { get; init; } = LiveWorldMode;

    /// <summary>Resident models are explicitly disabled until local accelerator pressure has been observed.</summary>
    public bool ResidentModels { get; init; }

    public bool ConversationModels { get; init; }
    public bool CommanderModels { get; init; }
    public bool TacticalModels { get; init; }
    public bool DoctrineModels { get; init; }

    /// <summary>
    /// Returns null when the lane may call the provider, otherwise a refusal code. The checks run
    /// in this order, so a sealed world reports sealed_world even when no provider is set.
    /// </summary>
    public string? Refusal(AgentInferenceLane lane)
    {
        // Mode and provider names are compared ordinally and case-sensitively, so any other mode
        // value counts as live.
        if (WorldMode == SealedWorldMode)
            return "sealed_world";
        if (Provider == "none")
            return "rules_only";
        // A lane value outside the enum counts as disabled.
        var laneEnabled = lane switch
        {
            AgentInferenceLane.Resident => ResidentModels,
            AgentInferenceLane.Conversation => ConversationModels,
            AgentInferenceLane.Commander => CommanderModels,
            AgentInferenceLane.Tactical => TacticalModels,
            AgentInferenceLane.Doctrine => DoctrineModels,
            _ => false
        };
        if (!laneEnabled)
            return "lane_disabled";
        // The openai provider serves only the Tactical and Doctrine lanes. Any other provider name
        // serves every enabled lane.
        var openAiLane = lane is AgentInferenceLane.Tactical or AgentInferenceLane.Doctrine;
        if (!openAiLane && Provider == "openai")
            return "provider_not_applicable";
        return null;
    }
}

/// <summary>Per-lane host measurement. It is observability, not an authorization channel.</summary>
public sealed record AgentInferenceLaneHealth(AgentInferenceLane Lane, bool Enabled, string Status);

/// <summary>Read-only advisory provider state. No secret, prompt body, or notebook text belongs here.</summary>
public sealed record AgentInferenceHealth(
    AgentInferenceConfiguration Configuration,
    string Model,
    string Status,
    long Calls,
    long Failures,
    DateTimeOffset? LastSuccessUtc)
{
    public bool ConfigurationPersisted { get; init; }
    public string Admission { get; init; } = "not_checked";
    public string Effect { get; init; } = "not_observed";
    public DateTimeOffset? LastAppliedUtc { get; init; }
    public decimal DailyLimitUsd { get; init; }
    public decimal MonthlyLimitUsd { get; init; }
    public bool LegacyProviderAvailable { get; init; }
    public decimal LegacyDailyLimitUsd { get; init; }
    public int LegacyMaxCallsPerMinute { get; init; }
    public IReadOnlyList<AgentInferenceLaneHealth> Lanes { get; init; } = Array.Empty<AgentInferenceLaneHealth>();
}
