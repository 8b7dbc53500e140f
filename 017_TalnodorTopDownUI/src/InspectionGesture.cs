/*
 * Inspection stays on while alt is held, or from an alt-press until the button fully releases.
 */
namespace Talnodor.TopDown.UI;

public sealed class InspectionGesture
{
    private bool _captured;
    public bool Update(bool alt, bool pressed, bool down)
    {
        if (pressed && alt) _captured = true;
        if (!pressed && !down) _captured = false;
        return alt || _captured;
    }
}
