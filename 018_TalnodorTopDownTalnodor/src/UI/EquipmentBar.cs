using Talnodor.TopDown.UI;
using TalvoVia;
using SFML.System;

namespace Talnodor.TopDown.Talnodor.UI;

/// <summary>
/// Presents equipment as already-assigned action items only.  The
/// caller may supply a picker for the whole row, but this class never
/// enumerates an unassigned item source.
/// </summary>
public sealed class EquipmentBar : IDisposable
{
    private readonly ActionBar _bar;
    private IReadOnlyList<EquipmentSlotState> _equipment;

    public EquipmentBar(FontAsset font, WidgetTheme theme)
    {
        _bar = new ActionBar(font, theme);
        _equipment = [];
    }

    public ActionBar Renderer => _bar;

    public void Draw(Game game, IReadOnlyList<EquipmentSlotState> equipment, UiRect bounds,
        float size = 56)
    {
        // The list is kept so Pick can map a picked slot index back to the equipment entry.
        _equipment = equipment;
        _bar.Draw(game, equipment.Select((s, i) =>
            new ActionSlotState(i, s.Label, s.Slot, s.Icon, s.Description, s.CanChange)).ToArray(),
            bounds, size, 8);
    }

    public EquipmentSlotState? Pick(Vector2f pointer)
        => _bar.Pick(pointer) is { } slot ? _equipment[slot.Slot] : null;

    public void Dispose() => _bar.Dispose();
}
