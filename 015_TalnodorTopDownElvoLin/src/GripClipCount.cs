/*
 * Records per-clip frame tallies and derives a fault total.
 */
using System.Runtime.CompilerServices;

namespace Talnodor.TopDown.ElvoLin;

public readonly record struct GripClipCount(
    string Family,
    string Clip,
    int Frames,
    int Refused,
    int OffSettled,
    int OffBlending
)
{
    /// <summary>
    /// OffBlending frames are not counted.
    /// </summary>
    public int Faults => Refused + OffSettled;
}
