/*
 * Read model bundling one item view with its submissions, events and attachments.
 */
namespace Talnodor.Platform.Sdk.Feedback;

/// <summary>
/// When omitted, HasMoreSubmissions is false and SubmissionOffset is 0.
/// </summary>
public sealed record FeedbackDetail(FeedbackItemView Item, IReadOnlyList<FeedbackReportView> Submissions, IReadOnlyList<FeedbackEventView> Events, IReadOnlyList<FeedbackAttachmentView> Attachments, bool HasMoreSubmissions = false, int SubmissionOffset = 0);
