/*
 * Defines the accepted backend mode strings, records for a transport preference update, the
 * current preference with its instance choices, and an engine approval configuration that checks
 * its own thresholds.
 */
namespace Talnodor.Platform.Sdk.Documentation;

public static class DocumentationBackendModes
{
    public const string Automatic = "automatic";
    public const string ControlCenter = "control-center";
    public const string Hosted = "hosted";
    /// <summary>
    /// Ordinal, case-sensitive match, so "Hosted" or null is rejected.
    /// </summary>
    public static bool IsValid(string? value) => value is Automatic or ControlCenter or Hosted;
}

public sealed record DocumentationTransportUpdate(string? Mode = null, long? ExpectedRevision = null, bool? UsePersonal = null, Guid? PreferredInstanceId = null);

public sealed record DocumentationTransportPreference(string Mode, long Revision, bool UsePersonal, string SelectedSource, string? Error = null, bool CanReview = false, bool CanOperate = false, bool CanConfigure = false, string[]? CancelWarnings = null, string? AccountId = null, string? DisplayName = null, bool CanSelectSource = false, Guid? PreferredInstanceId = null, DocumentationInstanceChoice[]? Instances = null);

public sealed record DocumentationInstanceChoice(Guid Id, string? Name, string? State, bool EndpointVerified);

public sealed record DocumentationEngineConfiguration(string ApprovalMode, double AnswerThreshold, double AutoApproveThreshold, long Revision)
{
    /// <summary>
    /// Both thresholds must be finite and within 0 to 1, and the auto-approve threshold must be at
    /// least the answer threshold. So answer 0.5 with auto-approve 0.6 passes, but answer 0.6 with
    /// auto-approve 0.5 fails. Revision cannot be negative.
    /// </summary>
    public bool IsValid => ApprovalMode is "Always" or "Auto" or "Never" && double.IsFinite(AnswerThreshold) && double.IsFinite(AutoApproveThreshold) && AnswerThreshold is >= 0 and <= 1 && AutoApproveThreshold is >= 0 and <= 1 && AutoApproveThreshold >= AnswerThreshold && Revision >= 0;
}
