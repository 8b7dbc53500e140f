namespace Talnodor.Platform.Sdk.ControlCenter;

/// <summary>Owner approval response after Control Center verifies the action.</summary>
public sealed record HubApprovalActionResponse(
    bool Ok,
    string Code,
    string Message,
    string? ItemId = null,
    DateTimeOffset? ExpiresUtc = null);
