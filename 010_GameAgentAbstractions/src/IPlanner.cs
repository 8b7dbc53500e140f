/*
 * Planner contracts: the strategic one picks a goal, the tactical one produces output, and the
 * router exposes both operations over one PlannerContext.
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

public interface IPlannerRouter
{
    PlannerOutput Decide(PlannerContext context);
    AgentGoal ChooseGoal(PlannerContext context);
}
