using System.Collections.Generic;

namespace ElvoLin.Core.Motion;

/// <summary>Single profile validation message for export-time diagnostics.</summary>
public sealed class MotionProfileIssue
{
    /// <summary>Construct one validation message.</summary>
    public MotionProfileIssue(MotionProfileIssueSeverity severity, string path, string message)
    {
        // Arguments are stored without checks. The path and message may be null.
        Severity = severity;
        Path = path;
        Message = message;
    }

    /// <summary>Whether the import must fail or merely report non-fatal guidance.</summary>
    public MotionProfileIssueSeverity Severity { get; }

    /// <summary>JSON-style path to the offending setting (e.g. <c>chains[0].Bones</c>).</summary>
    public string Path { get; }

    /// <summary>Human-readable description suitable for editor UI and diagnostics.</summary>
    public string Message { get; }

    /// <summary>Readable diagnostic format.</summary>
    public override string ToString() => $"{(Severity == MotionProfileIssueSeverity.Error ? "Error" : "Warning")}: {Path} — {Message}";
}

/// <summary>Outcome of strict motion-profile validation.</summary>
public sealed class MotionProfileValidationResult
{
    /// <summary>Construct a validation result.</summary>
    public MotionProfileValidationResult(MotionProfile? profile, IReadOnlyList<MotionProfileIssue> issues)
    {
        // A non-null profile is what makes IsValid true. Callers must pass null whenever a hard
        // rule failed.
        Profile = profile;
        Issues = issues;
    }

    /// <summary>Normalised safe copy when every hard rule passed; otherwise null.</summary>
    public MotionProfile? Profile { get; }

    /// <summary>All diagnostics in profile order.</summary>
    public IReadOnlyList<MotionProfileIssue> Issues { get; }

    /// <summary>True when a normalised <see cref="Profile"/> is available.</summary>
    public bool IsValid => Profile is not null;

    /// <summary>True when any issue has error severity.</summary>
    public bool HasErrors
    {
        // HasErrors can be true even when IsValid is true, because it depends only on the issue
        // list.
        get
        {
            foreach (var issue in Issues)
                if (issue.Severity == MotionProfileIssueSeverity.Error)
                    return true;
            return false;
        }
    }
}
