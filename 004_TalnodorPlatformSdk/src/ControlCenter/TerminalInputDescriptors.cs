/*
 * Declares the terminal input request and answer kinds and a result record, and builds the
 * owner-device proof payload that binds a request, its answer and a challenge into one
 * newline-joined string.
 */
using System.Text.Json;

namespace Talnodor.Platform.Sdk.ControlCenter;

public enum TerminalInputKind
{
    Credential, Text, Choice, Parameters, Acknowledgement, Authorization,
}

public enum TerminalInputAnswerKind
{
    Choice, Text, Parameters, CredentialReference, Decline, Cancel,
}

public sealed record TerminalInputResult(bool Ok, string Code);

public static class TerminalInputOwnerPayload
{
    public const string Version = "awp-input-owner-answer-v1";
    public static bool TryBuild(TerminalInputRequest request, TerminalInputAnswer answer, TerminalInputChallenge challenge, out string payload)
    {
        payload = "";
        // Fails unless the challenge is ok, matches the request and the answer's Digest(), expires
        // within the next two minutes, and all joined fields pass IsSafeField with no control
        // characters, so no field can add a line.
        if (!challenge.Ok || challenge.RequestId != request.RequestId || challenge.Revision != request.Revision || challenge.TargetDigest != request.TargetDigest ||
            answer.RequestId != request.RequestId || answer.Revision != request.Revision || challenge.AnswerDigest != answer.Digest() ||
            challenge.ExpiresUtc <= DateTimeOffset.UtcNow || challenge.ExpiresUtc > DateTimeOffset.UtcNow.AddMinutes(2) ||
            new[] { challenge.DeviceId, request.RequestId, request.Revision, request.TargetDigest, challenge.AnswerDigest, challenge.Nonce }
                .Any(x => !OwnerDeviceProofPayloads.IsSafeField(x) || x.Any(char.IsControl))) return false;
        payload = string.Join('\n', Version, challenge.DeviceId, request.RequestId, request.Revision, request.TargetDigest, challenge.AnswerDigest, challenge.Nonce,
            challenge.ExpiresUtc.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture));
        return true;
    }
}
