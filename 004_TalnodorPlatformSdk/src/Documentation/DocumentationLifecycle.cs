/*
 * Maps raw instance state strings, matched case-insensitively, to canonical codes and display
 * labels, and decides from state, health and an operator pause whether a request may be submitted.
 */
namespace Talnodor.Platform.Sdk.Documentation;

public static class DocumentationLifecycle
{
    /// <summary>
    /// An operator pause always blocks. For a hosted backend with a recognized state, only
    /// Sleeping, Ready or Busy allow submission, so hosted "Starting" gives false. Otherwise health
    /// decides, so hosted "foo" with healthy true gives true.
    /// </summary>
    public static bool CanSubmit(bool? healthy, string? state, bool hosted, bool? operatorPaused = null) => operatorPaused != true && (hosted && Code(state) is { } code ? code is "Sleeping" or "Ready" or "Busy" : healthy == true);
    public static string? Code(string? state) => state?.ToLowerInvariant() switch { "sleeping" => "Sleeping", "starting" => "Starting", "ready" => "Ready", "busy" => "Busy", "waitingforcapacity" or "waiting-for-capacity" => "WaitingForCapacity", "draining" => "Draining", "unavailable" => "Unavailable", _ => null };
    /// <summary>
    /// Unrecognized states pass through unchanged, and null becomes Unknown.
    /// </summary>
    public static string Label(string? state) => state?.ToLowerInvariant() switch { "sleeping" => "Sleeping", "starting" => "Starting", "ready" => "Ready", "busy" => "Busy", "waitingforcapacity" or "waiting-for-capacity" => "Waiting for capacity", "draining" => "Draining", "unavailable" => "Unavailable", _ => state ?? "Unknown" };
    /// <summary>
    /// True exactly for the states Code recognizes; null or unknown input gives false.
    /// </summary>
    public static bool IsPassive(string? state) => state?.ToLowerInvariant() is "sleeping" or "starting" or "draining" or "ready" or "busy" or "waitingforcapacity" or "waiting-for-capacity" or "unavailable";
}
