/*
 * Checks that a reviewer call has exactly the shape its operation expects, and builds the
 * canonical text that attests a call. Attestation validates without the proof check and serializes
 * the call with Proof cleared, so the text can be built before any proof is attached.
 */
using System.Text.Json;

namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>Reviewer subscription discovery result.</summary>
public sealed record DocumentationHistoryReviewerSubscription(string OwnerId, string Project, string ScopeId, Guid StoreId, Guid InstanceId);

/// <summary>Bounded authority-scoped reviewer discovery page.</summary>
public sealed record DocumentationHistoryReviewerSubscriptions(DocumentationHistoryReviewerSubscription[] Items, string? NextCursor, DateTimeOffset ObservedUtc);

public static class DocumentationHistoryReviewerProtocol
{
    public const int MaxRequestBytes = 16 * 1024;
    public const int MaxSubscriptionsPerPage = 50;

    public static void Validate(string operation, DocumentationHistoryReviewerCall call, bool requireProof = true)
    {
        ArgumentNullException.ThrowIfNull(call);
        // Applies to every operation: all three ids must be non-empty and IssuedUtc set. A null
        // Cursor passes, but one over 4000 characters fails. With requireProof, a null, empty or
        // over-1024-character Proof fails.
        if (call.StoreId == Guid.Empty || call.InstanceId == Guid.Empty || call.Nonce == Guid.Empty ||
            call.IssuedUtc == default || call.Cursor?.Length > 4000 ||
            requireProof && call.Proof?.Length is null or 0 or > 1024)
            throw new ArgumentException("Exact reviewer store/instance and bounded request required.");

        if (operation == "subscriptions")
        {
            // Discovery may page by Cursor but carries no owner or other payload. Project must be
            // exactly "", so a null Project also fails.
            if (call.OwnerId is not null || call.Project != "" || call.Acknowledgement is not null || call.Revalidation is not null)
                throw new ArgumentException("Subscription discovery cannot supply another operation.");
            return;
        }

        if (string.IsNullOrWhiteSpace(call.OwnerId))
            throw new ArgumentException("An explicit subscribed owner is required.");
        DocumentationHistoryAttestation.Scope(call.OwnerId, call.Project);

        // Only changes may page by Cursor. Acknowledgements and revalidation need their own
        // payload bound to the same StoreId, and an acknowledgement needs a 1 to 4000 character
        // cursor. Unknown operations fail.
        var valid = operation switch
        {
            "changes" => call.Acknowledgement is null && call.Revalidation is null,
            "acknowledgements" => call.Cursor is null && call.Revalidation is null &&
                call.Acknowledgement is { } acknowledgement && acknowledgement.StoreId == call.StoreId &&
                acknowledgement.Cursor is { Length: > 0 and <= 4000 },
            "revalidation" => call.Cursor is null && call.Acknowledgement is null &&
                call.Revalidation is { } revalidation && revalidation.StoreId == call.StoreId,
            _ => false
        };
        if (!valid)
            throw new ArgumentException("Reviewer operation or request shape is invalid.");
    }

    public static string Attestation(string actor, string operation, DocumentationHistoryReviewerCall call)
    {
        DocumentationHistoryAttestation.Scope(actor, "");
        Validate(operation, call, requireProof: false);
        // Fields are newline-joined in a fixed order, and invariant culture keeps the text
        // independent of machine locale.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"documentation-history-reviewer-v1\n{DocumentationHistoryAttestation.Scope(actor, "")}\n{operation}\n{JsonSerializer.Serialize(call with { Proof = null }, DocumentationHistoryReviewerJsonContext.Default.DocumentationHistoryReviewerCall)}");
    }
}
