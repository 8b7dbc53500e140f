namespace Talnodor.Platform.Sdk.ControlCenter;

/// <summary>
/// Shared proof-version strings for the owner-device signing surface.
/// </summary>
public static class OwnerDeviceProofVersions
{
    /// <summary>Supervisor answer envelope.</summary>
    public const string SupervisorAnswer = "awp-supervisor-answer-v1";

    /// <summary>Desktop agent ARM-confirmation envelope (loadout exec).</summary>
    public const string DesktopAgentArm = "awp-arm-v1";

    /// <summary>Exec confirmation envelope.</summary>
    public const string ExecConfirm = "awp-approve-v1";

    /// <summary>Hub action-UI owner decision envelope.</summary>
    public const string HubDecision = "awp-hub-decision-v1";

    /// <summary>Hub action-UI ARM envelope.</summary>
    public const string HubArm = "awp-hub-arm-v1";
}

/// <summary>
/// Shared verb strings for the owner-device challenge endpoint.
/// </summary>
public static class OwnerDeviceChallengePurposes
{
    public const string ExecConfirm = "exec-confirm";
}
