using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

/// <summary>How a resident fights: its stance and the health fraction it retreats at.</summary>
public sealed record CombatStrategy(string Stance, float RetreatHealthFraction);

/// <summary>One fight a resident took part in.</summary>
public sealed record CombatExperience(long Tick, int OpponentTemplateId, bool Won, float DamageDealt, float DamageTaken);

/// <summary>One thing a resident learned, and whether it saw it or was told it.</summary>
public sealed record ResidentExperience(ExperienceDomain Domain, ExperienceEvidenceKind Evidence, string Summary, long Tick);

/// <summary>What a resident concluded in one domain, and from how many experiences.</summary>
public sealed record ResidentConclusion(string Summary, int EvidenceCount);

/// <summary>The model a resident's decisions prefer.</summary>
public sealed record ResidentModelPreference(string Provider, string Model);

/// <summary>A resident's current aim; the id is the one decision stamps carry.</summary>
public sealed record ResidentGoal(string Id, ResidentActivity Activity, string Reason);

/// <summary>Where a building resident works.</summary>
public sealed record ResidentBuildSite(int SettlementId, float X, float Z);

/// <summary>How a past goal ended.</summary>
public sealed record ResidentGoalOutcome(string GoalId, string Outcome, long Tick);
