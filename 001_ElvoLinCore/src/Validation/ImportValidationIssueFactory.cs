/*
 * Builds validation issues tagged with one of three lowercase severity strings, and maps any
 * severity string to a numeric rank so issues can be ordered.
 */
using System;
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

internal static class ImportValidationIssueFactory
{
    public static ProjectValidationIssue Error(string code, string message, string path, string suggestedFix = null)
        => Create("error", code, message, path, suggestedFix);

    public static ProjectValidationIssue Warning(string code, string message, string path, string suggestedFix = null)
        => Create("warning", code, message, path, suggestedFix);

    public static ProjectValidationIssue Suggestion(string code, string message, string path, string suggestedFix = null)
        => Create("suggestion", code, message, path, suggestedFix);

    /// <summary>
    /// Ranks case-insensitively: "Error" gives 3, "warning" gives 2, and anything else, including
    /// "suggestion" or an unknown string, gives 1. A null severity throws, because Equals is called
    /// on it.
    /// </summary>
    public static int SeverityRank(string severity)
        => severity.Equals("error", StringComparison.OrdinalIgnoreCase)
            ? 3
            : severity.Equals("warning", StringComparison.OrdinalIgnoreCase)
                ? 2
                : 1;

    private static ProjectValidationIssue Create(string severity, string code, string message, string path, string suggestedFix)
        => new()
        {
            Severity = severity,
            Code = code,
            Message = message,
            Path = path,
            SuggestedFix = suggestedFix
        };
}
