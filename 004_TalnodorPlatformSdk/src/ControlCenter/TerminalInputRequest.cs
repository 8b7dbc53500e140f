/*
 * Bundles one input request: its kind, choices, fields, credential references, owner-approval
 * flag, expiry, state and reason code.
 */
namespace Talnodor.Platform.Sdk.ControlCenter;

/// <summary>
/// PreparedAnswer, Purpose and DestinationOrigin default to null, so callers may omit them.
/// </summary>
public sealed record TerminalInputRequest(string RequestId, string Revision, string TargetDigest, TerminalInputKind Kind, IReadOnlyList<TerminalInputChoice> Choices, IReadOnlyList<TerminalInputField> Fields, IReadOnlyList<string> CredentialReferences, bool OwnerApprovalRequired, DateTimeOffset ExpiresUtc, string State, string ReasonCode, TerminalInputAnswer? PreparedAnswer = null, string? Purpose = null, string? DestinationOrigin = null);
