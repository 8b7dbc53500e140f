using System.Globalization;
using Talnodor.TopDown.Aldeto;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// One attributable grip fault: which clip, at which swing stage and with which outcome,
/// on how many frames, over which progress window, how many of those frames would have
/// resolved alone, and how far the worst locked anchor had travelled.
/// </summary>
public readonly record struct GripFault(
    string Family,
    string Clip,
    SwingStage Stage,
    GripOutcome Outcome,
    int Frames,
    float FirstProgress,
    float LastProgress,
    int FitsAlone,
    float Worst)
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark on any locale. For example, a progress of
    /// 0.5 prints as "0.50" and a worst of 3 prints as "3".
    /// </summary>
    public override string ToString()
    {
        return string.Create(CultureInfo.InvariantCulture,
            $"family={Family} clip={Clip} stage={Stage} kind={Outcome} frames={Frames} " +
            $"progress={FirstProgress:0.00}..{LastProgress:0.00} fitsAlone={FitsAlone} worst={Worst:0.##}");
    }
}
