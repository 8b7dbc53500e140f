/*
 * Immutable records for a balance assessment: the input gathered from an engine run, each finding
 * with its severity and advice, and the result that bundles findings with a status, summary,
 * counts and next actions.
 */
using System.Collections.Generic;
using RelationshipEngine.Core;

namespace RelationshipEngine.Diagnostics;

public sealed record BalanceFinding(
    string Key,
    BalanceFindingSeverity Severity,
    string Title,
    string Summary,
    string Recommendation);

public sealed record BalanceAssessment(
    BalanceAssessmentProfile Profile,
    BalanceAssessmentStatus Status,
    string Summary,
    int FindingCount,
    int CriticalFindingCount,
    IReadOnlyList<BalanceFinding> Findings,
    IReadOnlyList<string> NextActions);

/// <summary>
/// Either snapshot may be null, and PotentialWitnessCount is zero when a caller leaves it out.
/// </summary>
public sealed record BalanceAssessmentInput(
    BalanceAssessmentProfile Profile,
    EngineSnapshot? InitialSnapshot,
    EngineSnapshot? FinalSnapshot,
    int AuthoredEvents,
    int RelationshipUpdates,
    int ChangedRelationships,
    IReadOnlyDictionary<string, int> PerspectiveCounts,
    int PotentialWitnessCount = 0);
