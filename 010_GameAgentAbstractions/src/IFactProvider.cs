/*
 * Looks up a named numeric fact for an actor, using the Try pattern with an out value.
 */
namespace GameAgent.Abstractions;

public interface IFactProvider
{
    bool TryGetFact(int actorId, string factName, out double value);
}
