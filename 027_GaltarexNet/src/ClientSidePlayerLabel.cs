namespace Galtarex.Net;

/// <summary>
/// Intent the Match Prep UI requests for one logical seat.
/// </summary>
public readonly record struct SeatIntent(SeatIntentKind Kind, string? ClassId, string? Difficulty);

/// <summary>Normalized seat identity: kind plus optional Talnodor user id.</summary>
public readonly record struct NormalizedIdentity(string Kind, string? TalnodorUserId = null);
