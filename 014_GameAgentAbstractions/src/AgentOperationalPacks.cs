namespace GameAgent.Abstractions;

/// <summary>
/// Named, deterministic or advisory policy that can tune or explain an agent
/// without granting authenticated WoW authority or changing a controller.
/// </summary>
public sealed class AgentArchetype
{
    /// <summary>
    /// Defaults are empty rather than null. Other packs are referenced only by these id strings.
    /// </summary>
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public string RolePackId { get; set; } = "";
    public string UtilityTuningId { get; set; } = "";
    public string PromptPackId { get; set; } = "";
}

/// <summary>
/// Strings and collections default to empty values, so a pack built without setting them has no
/// nulls.
/// </summary>
public sealed class AgentRolePack
{
    public MemorizedStrategy[] MemorizedStrategies { get; set; } = Array.Empty<MemorizedStrategy>();
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> Goals { get; set; } = new();
    public List<string> PreferredActions { get; set; } = new();
    public string UtilityTuningId { get; set; } = "";
}
public sealed class AgentRulePack
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public List<string> Rules { get; set; } = new();
}
public sealed class AgentPromptPack
{
    public string Id { get; set; } = "";
    public string System { get; set; } = "";
    public string Reminder { get; set; } = "";
}
public sealed class AgentSkillPack
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public List<int> SkillTemplateIds { get; set; } = new();
}
public sealed class AgentReminderPack
{
    public string Id { get; set; } = "";
    public List<string> Reminders { get; set; } = new();
}
public sealed class AgentUtilityTuning
{
    /// <summary>
    /// Among the default weights, heal (1.2) is the largest and idle (0.1) the smallest, with
    /// attack at 1.0.
    /// </summary>
    public string Id { get; set; } = "default";
    public double LowHpRetreatRatio { get; set; } = 0.35;
    public double AttackWeight { get; set; } = 1.0;
    public double HealWeight { get; set; } = 1.2;
    public double ClaimQuestWeight { get; set; } = 0.8;
    public double ClaimPickupWeight { get; set; } = 0.6;
    public double InteractNpcWeight { get; set; } = 0.5;
    public double IdleWeight { get; set; } = 0.1;
    /// <summary>
    /// Seconds, 20 by default.
    /// </summary>
    public int PlanTtlSeconds { get; set; } = 20;
    /// <summary>Separate deterministic knobs for reacquisition, newly exposed actions,
    /// progress, alternatives, and distinct-frame evidence requirements.</summary>
    public StrategyTuning StrategyExecution { get; set; } = new();
}
/// <summary>Durable per-conversation agent identity and pack binding.</summary>
public sealed record AgentSession
{
    /// <summary>Stable per-conversation identifier (for example a Discord channel id).</summary>
    public required string SessionId { get; init; }
    public required string GameId { get; init; }
    /// <summary>Omitted for local protocol; the implicit default environment remains compatible.</summary>
    public string? EnvironmentId { get; init; }
    public required string AgentId { get; init; }
    /// <summary>
    /// Required along with ActorKind, so a session can't be built without naming its actor.
    /// </summary>
    public required int ActorId { get; init; }
    public required ActorKind ActorKind { get; init; }
    /// <summary>
    /// Besides LastSeenAtUtc, this is the only settable member, so the role can be rebound while
    /// the identity fields stay init-only.
    /// </summary>
    public string? RolePackId { get; set; }
    public int RulePackVersion { get; init; }
    /// <summary>
    /// Both timestamps default to construction time in UTC.
    /// </summary>
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
    public DateTime LastSeenAtUtc { get; set; } = DateTime.UtcNow;
}
