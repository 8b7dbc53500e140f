/*
 * Immutable records for friend roster entries and per-user presence.
 */
namespace Talnodor.Platform.Sdk.Platform;

public sealed record FriendSummary(string UserId, string DisplayName, string Status);
public sealed record PresenceInfo(string UserId, bool Online, string Activity);
