/*
 * Immutable records for agent sessions: capabilities, a submitted message and tracked operations,
 * with list wrappers carrying a schema version.
 */
using Talnodor.Platform.Sdk.Common;

namespace Talnodor.Platform.Sdk.ControlCenter;

public sealed record AgentSessionCapabilities(int SchemaVersion, IReadOnlyList<AgentSessionCapability> Items, string? Binding = null);
/// <summary>
/// Binding is non-nullable here, unlike the optional Binding on AgentSessionCapabilities.
/// </summary>
public sealed record AgentSessionSubmit(string ClientRequestId, string Adapter, string ProjectId, string SessionId, string Message, DateTimeOffset IssuedUtc, string Binding);
public sealed record AgentSessionOperation(string Id, string ClientRequestId, string Adapter, string ProjectId, string SessionId, string State, string Stage, long Cursor, string? Answer, string? Error, string? ApprovalId, bool SafeToRetry, DateTimeOffset CreatedUtc, DateTimeOffset UpdatedUtc)
{
    /// <summary>
    /// These init-only properties sit outside the positional parameters, so they stay null unless
    /// set in an initializer and are not deconstructed.
    /// </summary>
    public string? EffectiveModel { get; init; }
    public string? EffectiveProvider { get; init; }
    public string? BillingKind { get; init; }
    public string? ReasoningEffort { get; init; }
}
public sealed record AgentSessionOperations(int SchemaVersion, IReadOnlyList<AgentSessionOperation> Items);
