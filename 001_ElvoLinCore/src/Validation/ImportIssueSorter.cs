/*
 * Returns a new list ordered by severity rank, highest first, then by ordinal path; ties keep
 * input order.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

internal static class ImportIssueSorter
{
    public static List<ProjectValidationIssue> Sort(IEnumerable<ProjectValidationIssue> issues)
    {
        return issues
            .OrderByDescending(issue => ImportValidationIssueFactory.SeverityRank(issue.Severity))
            .ThenBy(issue => issue.Path, StringComparer.Ordinal)
            .ToList();
    }
}
