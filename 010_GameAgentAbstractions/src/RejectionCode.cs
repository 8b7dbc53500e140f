/*
 * Rejection reasons for actions, numbered 0 to 11 as bytes.
 */
namespace GameAgent.Abstractions;

public enum RejectionCode : byte
{
    /// <summary>
    /// None is zero, so a RejectionCode that was never set reads as None.
    /// </summary>
    None = 0,
    StaleSnapshot = 1,
    ActionForbidden = 2,
    TargetNotVisible = 3,
    TargetNotReachable = 4,
    CooldownActive = 5,
    ActorNotAlive = 6,
    SessionNotOwner = 7,
    ExpectationConflict = 8,
    RateLimited = 9,
    InvalidArguments = 10,
    InternalRuntimeError = 11,
}
