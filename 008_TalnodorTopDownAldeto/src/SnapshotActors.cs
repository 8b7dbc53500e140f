/*
 * Lazily converts a world snapshot into ActorPresentation values: every player first, keyed as a
 * character by player id, then every agent, keyed as a world agent by entity id. Because the kind
 * is part of the key, a player and an agent with equal ids still get distinct keys.
 */
namespace Talnodor.TopDown.Aldeto;

using System.Collections.Generic;
using Talnodor.TopDown.Core;
using BrileTec.Simulation.Snapshot;

/// <summary>Projects replicated actor state into presentation owned by this game.</summary>
public static class SnapshotActors
{
    public static IEnumerable<ActorPresentation> Read(WorldStateSnapshot snapshot)
    {
        foreach (var player in snapshot.Players)
        {
            yield return new ActorPresentation(
                new ActorKey(ActorKind.Character, player.PlayerId),
                player.X,
                player.Y,
                player.Health,
                player.MaxHealth,
                player.IsAlive);
        }

        // Agents are placed by X and Z, so Z fills the second coordinate that players supply as Y.
        foreach (var agent in snapshot.Agents)
        {
            yield return new ActorPresentation(
                new ActorKey(ActorKind.WorldAgent, agent.EntityId),
                agent.X,
                agent.Z,
                agent.Health,
                agent.MaxHealth,
                agent.IsAlive);
        }
    }
}
