namespace Talnodor.Platform.Sdk.ControlCenter;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>Closed-world SDK mirror of platform.mobile-capability.v1.</summary>
public static class ControlCenterMobileCapabilities
{
    /// <summary>Manifest schema version.</summary>
    public const int SchemaVersion = 1;
    /// <summary>Compatibility version required by the original endpoint posture.</summary>
    public const string LegacyVersion = "1.0.0";
    /// <summary>First version that requires live authorization and approval-lifecycle firewalls.</summary>
    public const string EnforcementVersion = "1.2.0";

    /// <summary>Max/control-center Windows monitor posture.</summary>
    public const string MonitorRead = "awp.monitor.read";
    /// <summary>Documentation library read/search/export.</summary>
    public const string DocumenterRead = "awp.documenter.read";

    /// <summary>Desktop-agent diagnostics.</summary>
    public const string DesktopDiagnostics = "awp.desktop.diagnostics";
    /// <summary>Retrieve bounded desktop elements.</summary>
    public const string DesktopDetect = "awp.desktop.detect";
    /// <summary>Retrieve consented preview data.</summary>
    public const string DesktopPreview = "awp.desktop.preview";
    /// <summary>Create a bounded desktop job.</summary>
    public const string DesktopJobsCreate = "awp.desktop.jobs.create";
    /// <summary>Read a desktop job.</summary>
    public const string DesktopJobsRead = "awp.desktop.jobs.read";
    /// <summary>Read retained desktop events.</summary>
    public const string DesktopEventsRead = "awp.desktop.events.read";
    /// <summary>Cancel a desktop job.</summary>
    public const string DesktopJobsCancel = "awp.desktop.jobs.cancel";
    /// <summary>Read supervisor session history.</summary>
    public const string SessionsRead = "awp.sessions.read";
    /// <summary>Retry a supervisor task.</summary>
    public const string TasksRetry = "awp.tasks.retry";
    /// <summary>Read permission approvals.</summary>
    public const string ApprovalsRead = "awp.approvals.read";
    /// <summary>Authorize an AWP approval through its existing signed envelope.</summary>
    public const string ApprovalsDecide = "awp.approvals.decide";
    /// <summary>Read project documents.</summary>
    public const string ProjectsRead = "awp.projects.read";
    /// <summary>Export a project document.</summary>
    public const string ProjectsExport = "awp.projects.export";
    /// <summary>Share a project document.</summary>
    public const string ProjectsShare = "awp.projects.share";
    /// <summary>Process/merge project documents.</summary>
    public const string ProjectsProcess = "awp.projects.process";
    /// <summary>Run document smell analysis.</summary>
    public const string ProjectsAnalyze = "awp.projects.analyze";
    /// <summary>Trainer check-in. Talnodor capabilities use the talnodor. namespace.</summary>
    public const string TrainerCheckin = "talnodor.trainer.checkin";
    /// <summary>Read trainer progression state.</summary>
    public const string TrainerState = "talnodor.trainer.state";
    /// <summary>Request trainer progression.</summary>
    public const string TrainerTrain = "talnodor.trainer.train";

    /// <summary>Read the provider-neutral Android approval hub.</summary>
    public const string ApprovalsHubRead = "awp.approvals.hub.read";
    /// <summary>Post a v1.2 signed task confirmation.</summary>
    public const string ApprovalsDecideSigned = "awp.approvals.decide.signed";
    /// <summary>Authorize a local desktop session.</summary>
    public const string DesktopArm = "awp.desktop.arm";
    /// <summary>Read owner supervisor questions.</summary>
    public const string SupervisorRead = "awp.supervisor.read";
    /// <summary>Answer an owner supervisor question.</summary>
    public const string SupervisorAnswer = "awp.supervisor.answer";
    /// <summary>Submit a fresh Android owner-device proof to enroll that key as a one-shot answer device.</summary>
    public const string OwnerDeviceEnroll = "awp.owner-device.enroll";
    /// <summary>Cancel a running AWP task. This is distinct from <see cref="TasksRetry"/>.</summary>
    public const string TasksCancel = "awp.tasks.cancel";
    /// <summary>Create a digest-bound Android authorization challenge.</summary>
    public const string HubApprovalChallenge = "awp.approvals.hub.challenge";
    /// <summary>Arm Android approval execution.</summary>
    public const string HubApprovalArm = "awp.approvals.hub.arm";
    /// <summary>Execute an armed Android approval decision.</summary>
    public const string HubApprovalDecision = "awp.approvals.hub.decide";

    /// <summary>
    /// Placeholder path segments such as "{id}" are replaced with this fixed value so every
    /// templated capability yields a concrete, comparable sample path.
    /// </summary>
    const string SampleId = "sample-id";

    /// <summary>
    /// Legacy entries pin IntroducedIn to LegacyVersion and never require the live manifest; Live
    /// entries pin EnforcementVersion and always require it.
    /// </summary>
    static ControlCenterMobileCapabilityEntry Legacy(string key, string method, string pathTemplate)
        => new(key, method, pathTemplate, LegacyVersion, false);
    static ControlCenterMobileCapabilityEntry Live(string key, string method, string pathTemplate)
        => new(key, method, pathTemplate, EnforcementVersion, true);

    /// <summary>Closed, ordered descriptor list. Changing any field changes the manifest hash.</summary>
    public static IReadOnlyList<ControlCenterMobileCapabilityEntry> Entries { get; } =
    [
        Legacy(MonitorRead, "GET", "/api/doctor"),
        Legacy(DocumenterRead, "GET", "/api/documenter/status"),
        Legacy(DesktopDiagnostics, "GET", "/api/desktop-agent/diagnostics"),
        Legacy(DesktopDetect, "POST", "/api/desktop-agent/detections"),
        Legacy(DesktopPreview, "GET", "/api/desktop-agent/detections/{id}/preview"),
        Legacy(DesktopJobsCreate, "POST", "/api/desktop-agent/jobs"),
        Legacy(DesktopJobsRead, "GET", "/api/desktop-agent/jobs/{id}"),
        Legacy(DesktopEventsRead, "GET", "/api/desktop-agent/jobs/{id}/events"),
        Legacy(DesktopJobsCancel, "POST", "/api/desktop-agent/jobs/{id}/cancel"),
        Legacy(SessionsRead, "GET", "/v1/history"), Legacy(TasksRetry, "POST", "/v1/tasks/{id}/retry"),
        Legacy(ApprovalsRead, "GET", "/v1/history"), Legacy(ApprovalsDecide, "POST", "/v1/tasks/{id}/confirm"),
        Legacy(ProjectsRead, "GET", "/projects"), Legacy(ProjectsExport, "POST", "/api/awp/{id}/export"),
        Legacy(ProjectsShare, "POST", "/api/awp/{id}/share"), Legacy(ProjectsProcess, "POST", "/api/awp/{id}/process"),
        Legacy(ProjectsAnalyze, "POST", "/api/awp/{id}/analyzer/smell"), Legacy(TrainerCheckin, "POST", "/api/trainer/checkin"),
        Legacy(TrainerState, "GET", "/api/trainer/state"), Legacy(TrainerTrain, "POST", "/api/trainer/train"),
        Live(ApprovalsHubRead, "GET", "/api/approvals/mobile"), Live(ApprovalsDecideSigned, "POST", "/v1/tasks/{id}/confirm"),
        Live(DesktopArm, "POST", "/api/desktop-agent/arm"), Live(SupervisorRead, "GET", "/api/supervisor/questions"),
        Live(SupervisorAnswer, "POST", "/api/supervisor/questions/{id}/answer"),
        Live(OwnerDeviceEnroll, "POST", "/api/supervisor/devices/enroll"),
        Live(TasksCancel, "POST", "/v1/tasks/{id}/cancel"),
        Live(HubApprovalChallenge, "POST", "/api/approvals/hub/challenge"),
        Live(HubApprovalArm, "POST", "/api/approvals/hub/arm"),
        Live(HubApprovalDecision, "POST", "/api/approvals/hub/decide")
    ];

    /// <summary>Returns the unique descriptor for a capability key.</summary>
    public static ControlCenterMobileCapabilityEntry? Find(string key)
    {
        // A null or empty key returns null instead of throwing, so callers treat an absent key the
        // same as an unknown one.
        if (string.IsNullOrEmpty(key)) return null;
        // The scan is linear and ordinal, so lookup is case-sensitive. It returns the first match,
        // which makes unique keys an unchecked rule of Entries.
        foreach (var entry in Entries)
            if (string.Equals(entry.Key, key, StringComparison.Ordinal)) return entry;
        return null;
    }

    /// <summary>Returns the path template with each placeholder segment replaced by a sample id.</summary>
    public static string? SamplePath(ControlCenterMobileCapabilityEntry entry)
    {
        // A null entry throws, but the result is never null for a non-null entry, despite the
        // nullable return type.
        ArgumentNullException.ThrowIfNull(entry);
        // Only a whole segment wrapped in braces with at least one inner character is replaced;
        // "{}" and braces embedded inside a longer segment stay as they are. For example,
        // "/v1/tasks/{id}/retry" becomes "/v1/tasks/sample-id/retry".
        var segments = entry.PathTemplate.Split('/');
        for (var index = 0; index < segments.Length; index++)
            if (segments[index].Length > 2 && segments[index][0] == '{' && segments[index][^1] == '}')
                segments[index] = SampleId;
        return string.Join('/', segments);
    }

    /// <summary>Canonical digest of the ordered descriptor fields.</summary>
    public static string ManifestHash { get; } = ComputeManifestHash(Entries);

    /// <summary>
    /// Lines are sorted ordinally before hashing, so reordering Entries leaves the hash unchanged
    /// even though the list itself is ordered; changing any field or adding or removing an entry
    /// does change it.
    /// </summary>
    internal static string ComputeManifestHash(IEnumerable<ControlCenterMobileCapabilityEntry> entries)
    {
        // Each line is "key|METHOD|path|version|flag", for example
        // "awp.tasks.cancel|POST|/v1/tasks/{id}/cancel|1.2.0|1". Upper-casing the method makes
        // "post" and "POST" hash alike, while the path and key stay case-sensitive.
        var lines = entries.Select(entry => string.Join('|', [
            entry.Key, entry.Method.ToUpperInvariant(), entry.PathTemplate, entry.IntroducedIn, entry.RequiresLiveManifest ? "1" : "0"
        ])).Order(StringComparer.Ordinal);
        // The sorted lines are joined with '\n' and no trailing newline, UTF-8 encoded, SHA-256
        // hashed, and rendered as 64 lowercase hex characters; any consumer recomputing the hash
        // must follow the same byte layout.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', lines))));
    }

}
