using Galtarex.Net;

namespace Galtarex.Game;

/// <summary>
/// A refusal as the player reads it. Refusals arrive in English with a code; the catalog's
/// <c>server.join.&lt;code&gt;.message</c> and <c>.fix</c> translate them when they still say what the catalog says.
/// </summary>
public static class JoinText
{
    public static string Message(JoinIssue issue) => Loc.Content($"server.join.{issue.Code}.message", issue.Message ?? string.Empty);

    public static string? Fix(JoinIssue issue) =>
        string.IsNullOrEmpty(issue.FixHint) ? null : Loc.Content($"server.join.{issue.Code}.fix", issue.FixHint);
}
