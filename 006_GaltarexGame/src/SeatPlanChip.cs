/*
 * Names three choices for a seat in a seat plan.
 */
namespace Galtarex.Game;

public enum SeatPlanChip
{
    Open,
    Bot,
    Absent
}
