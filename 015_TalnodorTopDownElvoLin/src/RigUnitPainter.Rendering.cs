/*
 * EnsureBatch begins the bone batch at most once until Flush closes it. WithAlpha multiplies
 * alpha: colour alpha 200 with fade 128 gives 200 * 128 / 255 = 100.
 */
using TalvoVia;
using Talnodor.TopDown.Aldeto;
using SFML.Graphics;
using SFML.System;
using Color = SFML.Graphics.Color;

namespace Talnodor.TopDown.ElvoLin;

public sealed partial class RigUnitPainter
{
    void EnsureBatch()
    {
        if (_batchOpen) return;
        _bones.Begin(_cullView);
        _batchOpen = true;
    }

    /// <remarks>Scales the colour's own alpha by the given fade.</remarks>
    static Color WithAlpha(Color color, byte alpha)
        => alpha == 255 ? color : new(color.R, color.G, color.B, (byte)(color.A * alpha / 255));
}
