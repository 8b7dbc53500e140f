/*
 * Result of ChainIkSolver.SolveWithDiagnostics. For invalid input only Fallback is set, to
 * invalid_input, so callers should check Accepted first.
 */
namespace ElvoLin.Core.IK;
public sealed record IkSolveDiagnostics
{
    public bool Accepted { get; init; }
    public bool Reachable { get; init; }
    public bool Clamped { get; init; }
    public bool Converged { get; init; }
    public float? Residual { get; init; }
    public float? TargetDistance { get; init; }
    public float? MinimumReach { get; init; }
    public float? MaximumReach { get; init; }
    public int Iterations { get; init; }
    public string Fallback { get; init; } = "none";
    public float? Conditioning { get; init; }
}
