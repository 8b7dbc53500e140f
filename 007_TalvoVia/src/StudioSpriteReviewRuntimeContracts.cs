/*
 * Immutable records carry a sprite review's data: a present request with a study, instance IDs and
 * image candidates, select and decision requests, and the status returned.
 */
using System.Collections.Generic;

namespace TalvoVia;

public sealed record StudioSpriteReviewCandidate(string NodeId, string ImageBase64, int Width, int Height, string? BranchId = null, string? Alias = null);
public sealed record StudioSpriteReviewPresentRequest(string StudyId, IReadOnlyList<string> InstanceIds, IReadOnlyList<StudioSpriteReviewCandidate> Candidates);
/// <summary>
/// Index is optional and Delta defaults to zero, so a request can name a position, a step, both or
/// neither.
/// </summary>
public sealed record StudioSpriteReviewSelectRequest(int? Index = null, int Delta = 0);
public sealed record StudioSpriteReviewDecisionRequest(string Action, string Actor, string? Reason = null);
public sealed record StudioSpriteReviewStatus(string StudyId, string Room, int SelectedIndex, int CandidateCount, string? SelectedNodeId, IReadOnlyList<string> InstanceIds, StudioSpriteReviewDecisionRequest? Decision);
