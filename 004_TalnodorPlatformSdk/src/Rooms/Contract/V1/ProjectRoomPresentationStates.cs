/*
 * Defines the fixed set of lowercase, hyphenated string tokens that label a project room's
 * presentation state. All exposes those same tokens in declaration order for callers that
 * enumerate or validate them.
 */
using System;
using System.Collections.Generic;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

/// <summary>
/// Stable closed state vocabulary for project-room presentation DTO and snapshot <c>lane.id</c>.
/// </summary>
public static class ProjectRoomPresentationStates
{
    /// <summary>
    /// All is a hand-written array, not built by reflection, so a constant added here is missing
    /// from All until it is also listed there.
    /// </summary>
    public const string Queued = "queued";
    public const string Held = "held";
    public const string Paused = "paused";
    public const string Working = "working";
    public const string Retrying = "retrying";
    /// <summary>
    /// The values are the wire tokens and differ from the C# names: RetryScheduled is sent as
    /// retry-scheduled, so compare against the constant, not the member name.
    /// </summary>
    public const string RetryScheduled = "retry-scheduled";
    public const string NeedsSetup = "needs-setup";
    public const string Inbox = "inbox";
    public const string InboxScheduled = "inbox-scheduled";
    public const string SkippedByYou = "skipped-by-you";
    public const string NotProjectWork = "not-project-work";
    public const string PolicyRefused = "policy-refused";
    public const string MessageGone = "message-gone";
    public const string Filed = "filed";
    public const string Cleaned = "cleaned";
    public const string Proposed = "proposed";
    public const string AwaitingLearn = "awaiting-learn";
    public const string Learned = "learned";
    public const string Completed = "completed";
    /// <summary>
    /// All wraps its array with Array.AsReadOnly, so callers cannot change the shared list; it
    /// holds each of these twenty constants exactly once.
    /// </summary>
    public const string Failed = "failed";

    /// <summary>Enumerates every currently defined project-room presentation state token.</summary>
    public static IReadOnlyList<string> All { get; } =
        Array.AsReadOnly(new[]
        {
            Queued,
            Held,
            Paused,
            Working,
            Retrying,
            RetryScheduled,
            NeedsSetup,
            Inbox,
            InboxScheduled,
            SkippedByYou,
            NotProjectWork,
            PolicyRefused,
            MessageGone,
            Filed,
            Cleaned,
            Proposed,
            AwaitingLearn,
            Learned,
            Completed,
            Failed,
        });
}
