/*
 * Enumerations for motion profiles: limb chain kind, contact state, and issue severity.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Motion;

public enum LimbChainKind
{
    Endpoint,
    Articulated
}

public enum ContactState
{
    Support,
    Swing,
    Airborne,
    Landing
}

public enum MotionProfileIssueSeverity
{
    Warning,
    Error
}
