/*
 * A router that gives both a planner output and a goal from one context.
 */
using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

public interface IPlannerRouter
{
    PlannerOutput Decide(PlannerContext context);
    AgentGoal ChooseGoal(PlannerContext context);
}
