/*
 * Read-only views of action and equipment slot states for UI consumers.
 */
using System.Collections.Generic;

namespace Talnodor.TopDown.UI;
public interface IActionStateSource
{
    IReadOnlyList<ActionSlotState> Actions { get; }
}
public interface IEquipmentStateSource
{
    IReadOnlyList<EquipmentSlotState> Equipment { get; }
}
