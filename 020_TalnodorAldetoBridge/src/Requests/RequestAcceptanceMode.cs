namespace Talnodor.Aldeto.Bridge.Requests;

/// <summary>Mirrors Godot <c>RequestAcceptanceMode</c> — wire-safe for sim tests.</summary>
public enum RequestAcceptanceMode
{
    /// <summary>
    /// Implicit ordinals depend on declaration order, so new modes must be appended.
    /// </summary>
    Manual,
    AcceptUnder,
    AcceptAll,
    DeclineAll,
}
