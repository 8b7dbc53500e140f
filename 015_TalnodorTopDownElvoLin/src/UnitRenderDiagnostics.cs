/*
 * Groups seven integer unit-rendering counters into one immutable value.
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
