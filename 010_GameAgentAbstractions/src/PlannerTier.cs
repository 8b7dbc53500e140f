/*
 * Planner levels, ordered Reflex, Tactical and Strategic, with byte values 0 to 2.
 */
namespace GameAgent.Abstractions;

public enum PlannerTier : byte
{
    Reflex = 0,
    Tactical = 1,
    Strategic = 2,
}
