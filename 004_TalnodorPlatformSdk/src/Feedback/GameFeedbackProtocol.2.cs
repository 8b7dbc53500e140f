/*
 * Checks a feedback submission against the feedback contract's bounds and throws ArgumentException
 * on the first failing group of checks. The Json options it defines are the same ones used to
 * measure the final payload size. Top-level fields are checked first, then each diagnostic sample,
 * and the 1 MiB size limit is checked last.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Talnodor.Platform.Sdk.Feedback;

/// <summary>Shared bounds and JSON settings for the server-to-server game feedback contract.</summary>
public static class GameFeedbackProtocol
{
    public const string Name = "GAME-FEEDBACK-V1";
    public const string Route = "/api/game-feedback/v1";
    public const int MaxSubmissionBytes = 20 * 1024 * 1024;

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads. Disallow makes
    /// deserialization throw when the JSON has a property with no matching member. MaxDepth caps
    /// nesting at 16 levels.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16,
    };

    public static readonly string[] Categories =
    [
        "gameplay", "navigation", "progression", "inventory", "construction",
        "ui", "animation", "performance", "crash", "other",
    ];

    /// <summary>
    /// A key is 1 to 100 characters, starts with a letter or digit, and may then contain letters,
    /// digits, underscore, dot or hyphen. For example "run_1.a" passes, while ".run" and "" fail.
    /// </summary>
    public static bool IsKey(string? value) =>
        value is { Length: > 0 and <= 100 } &&
        Regex.IsMatch(value, "^[a-zA-Z0-9][a-zA-Z0-9_.-]*$", RegexOptions.CultureInvariant);

    public static void Validate(FeedbackSubmission submission)
    {
        // A null submission fails the first pattern. Optional ids may be null, but they may not be
        // empty, because IsKey rejects "". BuildSha256 must be exactly 64 hex characters, in
        // either case.
        if (submission is not { SchemaVersion: 1 } ||
            submission.SubmissionId == Guid.Empty ||
            !IsKey(submission.GameId) ||
            submission.Title is not { Length: > 0 and <= 160 } ||
            submission.Comment is not { Length: > 0 and <= 4000 } ||
            !Categories.Contains(submission.Category) ||
            submission.Origin is not ("live-game" or "human-lab" or "agent-lab") ||
            submission.ExpectedScreenshotCount is < 0 or > 8 ||
            submission.BuildSha256 is not { Length: 64 } || !submission.BuildSha256.All(char.IsAsciiHexDigit) ||
            submission.RunId is not null && !IsKey(submission.RunId) ||
            submission.ScenarioId is not null && !IsKey(submission.ScenarioId) ||
            submission.ScenarioRevision is not null && !IsKey(submission.ScenarioRevision) ||
            submission.Samples is null || submission.Samples.Count > 3600)
        {
            throw new ArgumentException("Invalid or oversized feedback submission.");
        }

        // Each sample needs finite numbers, a SecondsAgo value from 0 to 7200, and a valid
        // EventCode. TickMs may be absent, but if it is present it must be finite and
        // non-negative.
        foreach (var sample in submission.Samples)
        {
            if (sample is null ||
                !double.IsFinite(sample.SecondsAgo) || sample.SecondsAgo is < 0 or > 7200 ||
                !double.IsFinite(sample.FrameMs) || sample.FrameMs < 0 ||
                sample.TickMs is not null && (!double.IsFinite(sample.TickMs.Value) || sample.TickMs.Value < 0) ||
                !double.IsFinite(sample.X) || !double.IsFinite(sample.Z) ||
                !IsKey(sample.EventCode))
            {
                throw new ArgumentException("Invalid diagnostic sample.");
            }
        }

        // The submission is serialized with the same options here, so the limit applies to the
        // actual UTF-8 JSON bytes.
        if (JsonSerializer.SerializeToUtf8Bytes(submission, Json).Length > 1024 * 1024)
        {
            throw new ArgumentException("Diagnostic summary exceeds 1 MiB.");
        }
    }
}
