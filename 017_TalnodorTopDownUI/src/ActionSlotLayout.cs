/*
 * Validates equipped action slots and lays them out as equal square cells in one row, each placed
 * at the bounds' Y and centered horizontally.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talnodor.TopDown.UI;

/// <summary>Arranges fixed-width equipped-action cells.</summary>
public static class ActionSlotLayout {
  /// <summary>Returns action cells centered within the bounds, in the order given.</summary>
  public static IReadOnlyList<ActionSlotCell> Arrange(IReadOnlyList<ActionSlotState> slots, UiRect bounds, float preferredSize = 64f, float gap = 8f) {
    // Runs before the empty check, so an empty list returns without its bounds being validated.
    if (slots.Select(s => s.Slot).Distinct().Count() != slots.Count || slots.Any(s => s.Slot < 0))
      throw new ArgumentException("Action slots require unique nonnegative dispatch indices.");
    if (slots.Count == 0) return Array.Empty<ActionSlotCell>();
    if (!float.IsFinite(bounds.Width) || !float.IsFinite(bounds.Height) || bounds.Width <= 0 || bounds.Height <= 0 || !float.IsFinite(preferredSize) || preferredSize <= 0 || !float.IsFinite(gap) || gap < 0)
      throw new ArgumentException("Action bar dimensions must be finite and positive.");
    // Capping the gap at width/(2n) keeps the total gap under half the width, so the cell size
    // stays positive.
    gap = Math.Min(gap, bounds.Width / (2 * slots.Count));
    float size = Math.Min(Math.Min(preferredSize, bounds.Height), (bounds.Width - gap * (slots.Count - 1)) / slots.Count);
    // Example: width 300, four slots, gap 8 and height 64 or more give size 64 and a left offset
    // of (300-256-24)/2 = 10.
    float left = bounds.X + (bounds.Width - slots.Count * size - (slots.Count - 1) * gap) / 2f;
    return slots.Select((slot, index) => new ActionSlotCell(slot, new UiRect(left + index * (size + gap), bounds.Y, size, size))).ToArray();
  }
}
