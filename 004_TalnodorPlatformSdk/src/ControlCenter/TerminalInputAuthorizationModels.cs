/*
 * Two immutable records: a request carrying an answer digest, and a reply that adds a target
 * digest, nonce and expiry.
 */
using System;

namespace Talnodor.Platform.Sdk.ControlCenter;

public sealed record TerminalInputChallengeRequest(
    string RequestId,
    string Revision,
    string DeviceId,
    string AnswerDigest);

/// <summary>
/// Two instances are equal only if all eight positional values match, including Nonce and
/// ExpiresUtc.
/// </summary>
public sealed record TerminalInputChallenge(
    bool Ok,
    string RequestId,
    string Revision,
    string TargetDigest,
    string DeviceId,
    string AnswerDigest,
    string Nonce,
    DateTimeOffset ExpiresUtc);
