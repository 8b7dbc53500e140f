/*
 * Immutable record that describes one agent session capability, with its availability, status,
 * version, reason and resume, cancel and approve flags.
 */
namespace Talnodor.Platform.Sdk.ControlCenter;

public sealed record AgentSessionCapability(
    string Id,
    string Name,
    bool Available,
    string Status,
    bool CanResume,
    bool CanCancel,
    bool CanApprove,
    string Version,
    string Reason);
