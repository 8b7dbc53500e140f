/*
 * Separate planner roles: one chooses a goal and the other plans output.
 */
namespace GameAgent.Abstractions;

public interface IStrategicPlanner
{
    AgentGoal ChooseGoal(PlannerContext context);
}

public interface ITacticalPlanner
{
    PlannerOutput Plan(PlannerContext context);
}
