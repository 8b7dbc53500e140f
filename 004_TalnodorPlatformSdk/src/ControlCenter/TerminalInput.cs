/*
 * Builds a newline-joined text payload that binds an owner's answer to a terminal input request
 * and a challenge, but only after checking that all three agree. TryBuild leaves the payload empty
 * and returns false when any check fails.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.ControlCenter;

public static class TerminalInputOwnerPayload
{
    public const string Version = "awp-input-owner-answer-v1";

    public static bool TryBuild(TerminalInputRequest request, TerminalInputAnswer answer, TerminalInputChallenge challenge, out string payload)
    {
        payload = "";
        // The challenge must be ok, match the request's id, revision and target digest, and carry
        // the answer's digest. Its expiry must fall within the next two minutes. Each field must
        // pass IsSafeField and hold no control characters, so no field can contain the newline
        // separator.
        if (
            !challenge.Ok ||
            challenge.RequestId != request.RequestId ||
            challenge.Revision != request.Revision ||
            challenge.TargetDigest != request.TargetDigest ||
            answer.RequestId != request.RequestId ||
            answer.Revision != request.Revision ||
            challenge.AnswerDigest != answer.Digest() ||
            challenge.ExpiresUtc <= DateTimeOffset.UtcNow ||
            challenge.ExpiresUtc > DateTimeOffset.UtcNow.AddMinutes(2) ||
            new[] { challenge.DeviceId, request.RequestId, request.Revision, request.TargetDigest, challenge.AnswerDigest, challenge.Nonce }.Any(x => !OwnerDeviceProofPayloads.IsSafeField(x) || x.Any(char.IsControl)))
            return false;
        Span<char> separator = stackalloc char[1]; separator[0] = (char)10;
        string[] values = new string[8];
        // The field order is fixed. The expiry is written as Unix seconds with the invariant
        // culture, so an expiry 90 seconds past the epoch becomes "90".
        values[0] = Version; values[1] = challenge.DeviceId; values[2] = request.RequestId; values[3] = request.Revision; values[4] = request.TargetDigest; values[5] = challenge.AnswerDigest; values[6] = challenge.Nonce; values[7] = challenge.ExpiresUtc.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        payload = string.Join(separator[0], values);
        return true;
    }
}
