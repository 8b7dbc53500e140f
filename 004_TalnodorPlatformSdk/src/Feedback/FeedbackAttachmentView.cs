/*
 * Immutable attachment record tying an identifier and submission to content type, length and
 * SHA-256 string.
 */
namespace Talnodor.Platform.Sdk.Feedback;

public sealed record FeedbackAttachmentView(Guid Id, Guid SubmissionId, string ContentType, long Length, string Sha256);
