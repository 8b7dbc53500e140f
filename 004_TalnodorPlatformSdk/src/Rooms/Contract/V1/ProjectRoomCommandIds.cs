/*
 * Names the fixed lowercase strings that identify project room commands, and gathers them in one
 * read-only list for code that needs every ID.
 */
namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

public static class ProjectRoomCommandIds
{
    public const string Categorize = "categorize";
    public const string NotNew = "notnew";
    public const string NotWork = "notwork";
    public const string ChatOnly = "chatonly";
    public const string RejectProposal = "rejectproposal";
    public const string Retry = "retry";
    public const string Clean = "clean";
    public const string Alter = "alter";
    public const string Restore = "restore";
    public const string Link = "link";
    public const string Unlink = "unlink";
    public const string Propose = "propose";
    /// <summary>
    /// The wire value is the shortened "recatall", not the member name in lowercase.
    /// </summary>
    public const string RecategorizeAll = "recatall";
    public const string RecheckAll = "recheckall";
    public const string CleanAll = "cleanall";

    /// <summary>
    /// Holds each of the fifteen IDs once, in an order that differs from the declarations, with
    /// NotWork, ChatOnly and RejectProposal at the end.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Categorize,
        NotNew,
        Retry,
        Clean,
        Alter,
        Restore,
        Link,
        Unlink,
        Propose,
        RecategorizeAll,
        RecheckAll,
        CleanAll,
        NotWork,
        ChatOnly,
        RejectProposal
    ];
}
