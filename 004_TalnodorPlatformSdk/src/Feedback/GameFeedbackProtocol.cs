/*
 * Defines a versioned feedback wire format: constants, shared Web-style JSON options that reject
 * unknown members, the submission, sample and receipt records, and a validator. Validate checks
 * top-level fields, then each sample, then serializes the whole submission and checks its size.
 * Any failure throws ArgumentException with a generic message that does not name the failing
 * field.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Talnodor.Platform.Sdk.Feedback;
/// <summary>
/// IsKey accepts 1 to 100 characters that start with an ASCII letter or digit, followed by letters,
/// digits, underscore, dot or hyphen. For example, "run_2.a" passes, while ".run" and "" fail.
/// MaxSubmissionBytes is 20 MiB (20 × 1048576).
/// </summary>
public static class GameFeedbackProtocol{public const string Name="GAME-FEEDBACK-V1";public const string Route="/api/game-feedback/v1";public const int MaxSubmissionBytes=20971520;public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,MaxDepth=16};public static readonly string[] Categories=["gameplay","navigation","progression","inventory","construction","ui","animation","performance","crash","other"];public static bool IsKey(string value)=>value is {Length:>0 and <=100} && System.Text.RegularExpressions.Regex.IsMatch(value,"^[a-zA-Z0-9][a-zA-Z0-9_.-]*$",System.Text.RegularExpressions.RegexOptions.CultureInvariant);
/// <summary>
/// RunId, ScenarioId and ScenarioRevision are checked only when non-null. Category must match a
/// list entry exactly, including case. BuildSha256 must be 64 hex digits in either case. ItemId and
/// the boolean flags are not checked.
/// </summary>
public static void Validate(FeedbackSubmission submission){if(submission is null||submission.SchemaVersion!=1||submission.SubmissionId==Guid.Empty||!IsKey(submission.GameId)||submission.Title is not{Length:>0 and <=160}||submission.Comment is not{Length:>0 and <=4000}||Array.IndexOf(Categories,submission.Category)<0||submission.Origin is not ("live-game" or "human-lab" or "agent-lab")||submission.ExpectedScreenshotCount is< 0 or >8||submission.BuildSha256 is not {Length:64} s||!s.All(char.IsAsciiHexDigit)||(submission.RunId is {} run && !IsKey(run))||(submission.ScenarioId is {} scenario && !IsKey(scenario))||(submission.ScenarioRevision is {} scenarioRevision && !IsKey(scenarioRevision))||submission.Samples is null||submission.Samples.Count>3600)throw new ArgumentException("Invalid or oversized feedback submission.");
// IsFinite rejects NaN and infinity, which would otherwise slip past the range comparisons.
// FrameMs and TickMs have no upper bound, and X and Z may be negative.
foreach(FeedbackSample sample in submission.Samples)if(sample is null||!double.IsFinite(sample.SecondsAgo)||sample.SecondsAgo<0||sample.SecondsAgo>7200||!double.IsFinite(sample.FrameMs)||sample.FrameMs<0||(sample.TickMs is {} tick&&(!double.IsFinite(tick)||tick<0))||!double.IsFinite(sample.X)||!double.IsFinite(sample.Z)||!IsKey(sample.EventCode))throw new ArgumentException("Invalid diagnostic sample.");
// This costly serialization runs only after every cheaper check has passed. The 1 MiB limit is far
// below MaxSubmissionBytes.
if(JsonSerializer.SerializeToUtf8Bytes(submission,Json).Length>1048576)throw new ArgumentException("Diagnostic summary exceeds 1 MiB.");}}
public sealed record FeedbackSample(double SecondsAgo,double FrameMs,double? TickMs,double X,double Z,string EventCode);
/// <summary>
/// The attribute rejects unknown JSON properties even when these records are read with options
/// other than GameFeedbackProtocol.Json. The empty-string defaults fail Validate until they are
/// set.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FeedbackSubmission{public int SchemaVersion{get;init;}=1;public Guid SubmissionId{get;init;}=Guid.NewGuid();public Guid?ItemId{get;init;}public string GameId{get;init;}=string.Empty;public string Title{get;init;}=string.Empty;public string Comment{get;init;}=string.Empty;public string Category{get;init;}="gameplay";public string Origin{get;init;}="live-game";public string BuildSha256{get;init;}=string.Empty;public string?RunId{get;init;}public string?ScenarioId{get;init;}public string?ScenarioRevision{get;init;}public bool StillHappens{get;init;}public bool EvidenceTruncated{get;init;}public int ExpectedScreenshotCount{get;init;}public IReadOnlyList<FeedbackSample>Samples{get;init;}=Array.Empty<FeedbackSample>();}
public sealed record FeedbackReceipt(Guid SubmissionId,Guid ItemId,long Version,string Status);
