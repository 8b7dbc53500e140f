/*
 * An immutable value record of seven integer counts from unit rendering, such as culled units and
 * batch runs.
 */
namespace Talnodor.TopDown.ElvoLin;

public readonly record struct UnitRenderDiagnostics(
    int Visible,
    int Culled,
    int Posed,
    int Fallback,
    int Bones,
    int Vertices,
    int BatchRuns);
