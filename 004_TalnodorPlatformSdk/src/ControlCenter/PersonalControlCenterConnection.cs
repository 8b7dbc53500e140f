/*
 * Connection state of a personal control center with its public URL and errors; when omitted, the
 * wake fields default to unavailable and null.
 */
namespace Talnodor.Platform.Sdk.ControlCenter;

public sealed record PersonalControlCenterConnection(
    string State,
    string? PublicUrl,
    DateTime? VerifiedUtc,
    string? InstanceStatus,
    string? PublicationError,
    bool WakeAvailable = false,
    DateTimeOffset? WakeAgentLastSeenUtc = null,
    string? WakeUnavailableReason = null);
