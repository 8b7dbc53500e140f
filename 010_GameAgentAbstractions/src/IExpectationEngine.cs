/*
 * Creates, cancels, looks up and evaluates expectations.
 */
namespace GameAgent.Abstractions;

public interface IExpectationEngine
{
    GameplayExpectation Create(GameplayExpectation expectation);
    bool Cancel(string expectationId);
    IReadOnlyList<GameplayExpectation> GetActive(string sessionId);
    GameplayExpectation? Get(string expectationId);
    /// <summary>
    /// Evaluate takes the current tick and an IFactProvider, and returns a list of expectations.
    /// </summary>
    IReadOnlyList<GameplayExpectation> Evaluate(int currentTick, IFactProvider facts);
}
