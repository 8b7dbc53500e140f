/*
 * Checks an action intent against a session and the current world version, and returns an
 * ActionResult.
 */
namespace GameAgent.Abstractions;

public interface IActionValidator
{
    ActionResult Validate(ActionIntent intent, AgentSession session, WorldVersion currentVersion);
}
