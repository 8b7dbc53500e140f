/*
 * Lists the control-center mobile route kinds, one value per operation, across desktop agent
 * arming, exec confirmation, supervisor, terminal input and hub approval.
 */
namespace Talnodor.Platform.Sdk.ControlCenter;

public enum ControlCenterMobileRouteKind
{
    /// <summary>
    /// Other is zero, so it is the default value.
    /// </summary>
    Other,
    DesktopAgentArmRedeem,
    DesktopAgentArmChallenge,
    ExecConfirm,
    OwnerDeviceChallenge,
    ApprovalsProjection,
    SupervisorQuestions,
    SupervisorAnswer,
    SupervisorEnroll,
    SupervisorAnswerChallenge,
    TaskCancel,
    TerminalInputRead,
    TerminalInputPrepare,
    TerminalInputAnswer,
    TerminalInputChallenge,
    TerminalInputPause,
    HubApprovalChallenge,
    HubApprovalArm,
    HubApprovalDecision,
}
