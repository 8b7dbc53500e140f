/*
 * Positional record pairing a long cursor with item views and a boolean flag.
 */
namespace Talnodor.Platform.Sdk.Feedback;

public sealed record FeedbackChanges(long Cursor, IReadOnlyList<FeedbackItemView> Items, bool HasMore);
