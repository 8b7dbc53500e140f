/*
 * Holds the fixed limits and the field routing table for the Ask All organizer request as static,
 * read-only data. Each entry in Fields pairs a request field name with a route.
 * ForwardedProxyNames is derived from that table once, when the class is first used, by keeping
 * only the Forward entries in table order. The other lists name the allowed sub-fields of recent
 * rows, projects and context notes, and the accepted context note kinds. Nothing here validates a
 * request; consumers read these values and apply them.
 */
using System.Linq;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

/// <summary>
/// Canonical bounds and proxy-name disposition for the
/// Ask All organizer request.
/// </summary>
public static class ProjectRoomAskWireContract
{
    /// <summary>
    /// Upper bounds for item counts and string lengths in the request. They are const, so code
    /// compiled against them embeds the values, and a change here only takes effect in callers
    /// rebuilt against the new value.
    /// </summary>
    public const int MaxProtectedTerms = 60;
    public const int MaxProtectedTermChars = 100;
    public const int MaxRoomNameChars = 100;
    public const int MaxRoomDescriptionChars = 500;
    public const int MaxRoomCategoryChars = 50;
    public const int MaxRoomInstructionsChars = 1000;
    public const int MaxRehydrateItems = 50;
    public const int MaxRehydrateItemTextChars = 2000;
    public const int MaxRoomBriefChars = 1500;
    public const int MaxProjectBriefChars = 600;
    /// <summary>
    /// Context notes are capped both by how many there are and by the length of each one;
    /// ContextNoteFields below gives each note's shape and ContextNoteKinds its allowed kind.
    /// </summary>
    public const int MaxContextNotes = 6;
    public const int MaxContextNoteChars = 2000;
    public const int MaxOrganizerHintSiblings = 12;
    /// <summary>
    /// The organize limits bound how many inbox rows, projects, sample texts and open proposals are
    /// sent for organizing, with separate character caps for row text and for samples.
    /// </summary>
    public const int MaxOrganizeInboxRows = 40;
    public const int MaxOrganizeProjects = 24;
    public const int MaxOrganizeRowTextChars = 400;
    public const int MaxOrganizeSampleTexts = 3;
    public const int MaxOrganizeSampleChars = 200;
    public const int MaxOrganizeOpenProposals = 8;

    /// <summary>Realtime and hosted-agent chat use the same field authority.</summary>
    public static IReadOnlyList<ProjectRoomAskField> Fields { get; } =
        Array.AsReadOnly(
        [
            new ProjectRoomAskField("subject", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("displayName", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("role", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("text", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("requestedMode", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("requestedScopes", ProjectRoomAskFieldRoute.LegacyChatOnly),
            new ProjectRoomAskField("sessionId", ProjectRoomAskFieldRoute.SessionLaneOwned),
            new ProjectRoomAskField("chainKey", ProjectRoomAskFieldRoute.SessionLaneOwned),
            new ProjectRoomAskField("appOrigin", ProjectRoomAskFieldRoute.SessionLaneOwned),
            new ProjectRoomAskField("scope", ProjectRoomAskFieldRoute.SessionLaneOwned),
            new ProjectRoomAskField("kind", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("jobType", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("roomId", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("rowId", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("observedAt", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("sourceVersion", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("sourceContentHash", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("projects", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("recentRows", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("modelPreference", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("anonymize", ProjectRoomAskFieldRoute.Forward, "anonymizationEnabled"),
            new ProjectRoomAskField("hintRowIds", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("promptSessionId", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("promptContext", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("idempotencyKey", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("actionVocabulary", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("readVocabulary", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("roomName", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("roomDescription", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("roomCategory", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("roomBrief", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("contextNotes", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("organizerHint", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("organize", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("protectedTerms", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("roomInstructions", ProjectRoomAskFieldRoute.Forward),
            new ProjectRoomAskField("rehydrate", ProjectRoomAskFieldRoute.SessionLaneOwned),
        ]);

    /// <summary>
    /// Allowed property names for each entry of the recentRows field, in a fixed order.
    /// </summary>
    public static IReadOnlyList<string> RecentRowFields { get; } =
        Array.AsReadOnly(["rowId", "text", "projectSlug", "status", "updatedUtc"]);

    public static IReadOnlyList<string> ProjectFields { get; } =
        Array.AsReadOnly(["slug", "name", "description", "keywords", "cloudAllowance", "pending", "brief"]);

    public static IReadOnlyList<string> ContextNoteFields { get; } =
        Array.AsReadOnly(["kind", "text"]);

    /// <summary>
    /// Accepted values for a context note's kind; this file only lists them and does not check any
    /// note against them.
    /// </summary>
    public static IReadOnlyList<string> ContextNoteKinds { get; } =
        Array.AsReadOnly(["casebook-brief", "feed-facts", "live-state", "related"]);

    /// <summary>
    /// Built from Fields when the type initializes. Of its 37 entries, 31 are Forward, so this list
    /// has 31 names, each taken from the field's effective proxy name; the anonymize entry is the
    /// only one given a separate third argument, anonymizationEnabled. Static initializers run in
    /// textual order, so Fields must stay declared above this property, or it would still be null
    /// when this line runs.
    /// </summary>
    public static IReadOnlyList<string> ForwardedProxyNames { get; } =
        Array.AsReadOnly(
            Fields
                .Where(field => field.Route == ProjectRoomAskFieldRoute.Forward)
                .Select(field => field.EffectiveProxyName)
                .ToArray());
}
