/*
 * Builds newline-separated canonical payloads for owner-device proofs, and holds the denial codes
 * and challenge records around them. Each builder sets its out payload to empty and validates
 * every field first. On any bad field it returns false. Otherwise it joins a fixed prefix and the
 * fields in a fixed order. TryParsePrefixed splits a "code: detail" message so a caller can match
 * the code against the constants above it.
 */
using System.Diagnostics.CodeAnalysis;

namespace Talnodor.Platform.Sdk.ControlCenter;

/// <summary>Safe owner-device proof material embedded in mobile sensitive requests.</summary>
public sealed record OwnerDeviceProof(
    string Version,
    string DeviceId,
    string Signature,
    string? Nonce = null);

/// <summary>Canonical signing payloads for owner-device proofs (v1).</summary>
public static class OwnerDeviceProofPayloads
{
    /// <summary>
    /// Applies to each field separately, so a 128-character field passes and a 129-character one
    /// fails.
    /// </summary>
    public const int MaxFieldLength = 128;

    /// <summary>
    /// Carriage returns and line feeds are refused because newline separates fields in every
    /// payload. A value containing one could shift the fields that follow it.
    /// </summary>
    public static bool IsSafeField([NotNullWhen(true)] string? value) =>
        !string.IsNullOrEmpty(value)
        && value.Length <= MaxFieldLength
        && value.IndexOfAny(['\n', '\r']) < 0;

    public static bool TryBuildSupervisorAnswer(
        string qid,
        bool proceed,
        string nonce,
        string deviceId,
        out string payload)
    {
        // Assigned before validation so the out parameter is always set, even on the false path.
        payload = string.Empty;
        if (!IsSafeField(qid) || !IsSafeField(nonce) || !IsSafeField(deviceId))
            return false;
        // The boolean becomes a word rather than true/false, so a proceed answer and a fail-closed
        // answer sign different text.
        payload = $"awp-supervisor-answer-v1\n{qid}\n{(proceed ? "proceed" : "fail-closed")}\n{nonce}\n{deviceId}";
        return true;
    }

    public static bool TryBuildDesktopAgentArm(string challenge, string deviceId, out string payload)
    {
        payload = string.Empty;
        if (!IsSafeField(challenge) || !IsSafeField(deviceId))
            return false;
        payload = $"awp-arm-v1\n{challenge}\n{deviceId}";
        return true;
    }

    public static bool TryBuildExecConfirm(
        string taskId,
        bool approve,
        string nonce,
        string deviceId,
        out string payload)
    {
        payload = string.Empty;
        // The task id is checked by the route policy's task-id rule instead of IsSafeField.
        if (!ControlCenterMobileRoutePolicy.IsTaskId(taskId) || !IsSafeField(nonce) || !IsSafeField(deviceId))
            return false;
        payload = $"awp-approve-v1\n{taskId}\n{(approve ? "approve" : "deny")}\n{nonce}\n{deviceId}";
        return true;
    }

    public static bool TryBuildHubAction(
        string providerKey,
        string itemId,
        string revision,
        string action,
        string nonce,
        string deviceId,
        out string payload)
    {
        payload = string.Empty;
        // The revision must be exactly 64 ASCII hex digits, in either case. The action must match
        // one of three lowercase literals exactly, so "Approve" is rejected.
        if (!IsSafeField(providerKey) || !IsSafeField(itemId) || !IsSafeField(revision) || revision.Length is not 64 ||
            revision.Any(static c => !char.IsAsciiHexDigit(c)) ||
            action is not ("arm" or "approve" or "deny") ||
            !IsSafeField(nonce) || !IsSafeField(deviceId))
            return false;
        // Approve and deny share one prefix, but the action itself is still written into the
        // payload, so the two decisions remain distinct.
        var prefix = action == "arm"
            ? "awp-hub-arm-v1"
            : "awp-hub-decision-v1";
        payload = $"{prefix}\n{providerKey}\n{itemId}\n{revision}\n{action}\n{nonce}\n{deviceId}";
        return true;
    }
}

/// <summary>Stable Control Center owner-device and supervisor-proof denial codes.</summary>
public static class OwnerDeviceProofCodes
{
    public const string ProofRequired = "owner_device_proof_required";
    public const string Unenrolled = "owner_device_unenrolled";
    public const string Pending = "owner_device_pending";
    public const string Revoked = "owner_device_revoked";
    public const string BadSignature = "owner_device_bad_signature";
    public const string ChallengeInvalid = "owner_device_challenge_invalid";
    public const string VersionUnsupported = "owner_device_proof_version_unsupported";
    public const string DecisionMismatch = "owner_device_decision_mismatch";
    public const string ScopeInsufficient = "owner_device_scope_insufficient";
    public const string RequestInvalid = "owner_device_request_invalid";
    public const string RegistryUnavailable = "owner_devices_unavailable";
    public const string UpdateControlCenter = "update_control_center";

    private const int MaxCodeLength = 64;

    /// <summary>
    /// For "owner_device_revoked: removed", code is "owner_device_revoked" and detail is "removed".
    /// Only the first ": " splits, so the detail may contain more of them.
    /// </summary>
    public static bool TryParsePrefixed(string? message, out string code, out string detail)
    {
        code = string.Empty;
        detail = string.Empty;
        if (string.IsNullOrEmpty(message))
            return false;
        var split = message.IndexOf(": ", StringComparison.Ordinal);
        // A split of 0 means an empty code. A code longer than 64 characters is treated as an
        // unprefixed message.
        if (split <= 0 || split > MaxCodeLength)
            return false;
        // Only lowercase ASCII letters and underscores are accepted, so a digit, space or capital
        // letter before the separator makes the whole parse fail.
        for (var i = 0; i < split; i++)
        {
            var ch = message[i];
            if ((ch >= 'a' && ch <= 'z') || ch == '_')
                continue;
            return false;
        }

        code = message[..split];
        // The detail is empty when the message ends right after ": ".
        detail = message[(split + 2)..];
        return true;
    }
}

/// <summary>Requests a single-purpose proof challenge from Control Center.</summary>
public sealed record OwnerDeviceChallengeRequest(
    string Purpose,
    string DeviceId,
    string? TaskId = null);

/// <summary>Short-lived proof challenge with canonical payload preview for client signing.</summary>
public sealed record OwnerDeviceChallengeResponse(
    bool Ok,
    string Purpose,
    string DeviceId,
    string? TaskId,
    string Nonce,
    DateTimeOffset ExpiresUtc,
    string PayloadApprove,
    string PayloadDeny);
