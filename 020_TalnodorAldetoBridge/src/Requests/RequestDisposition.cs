namespace Talnodor.Aldeto.Bridge.Requests;

/// <summary>Mirrors Godot <c>RequestDisposition</c> (§UC-2.17.2.A.7).</summary>
public enum RequestDisposition
{
    /// <summary>
    /// Pending is 0 and therefore the default for an uninitialised value.
    /// </summary>
    Pending,
    Accepted,
    Declined,
}
