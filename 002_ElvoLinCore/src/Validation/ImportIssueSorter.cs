/*
 * Returns a new list ordered by descending SeverityRank, then by ordinal Path, with ties keeping
 * their input order.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

internal static class ImportIssueSorter
{
    public static List<ProjectValidationIssue> Sort(IEnumerable<ProjectValidationIssue> issues)
        => issues
            .OrderByDescending(issue => ImportValidationIssueFactory.SeverityRank(issue.Severity))
            .ThenBy(issue => issue.Path, StringComparer.Ordinal)
            .ToList();
}
