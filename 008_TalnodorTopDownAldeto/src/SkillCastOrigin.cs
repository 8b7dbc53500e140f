namespace Talnodor.TopDown.Aldeto;

using System.Numerics;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Snapshot;

/// <summary>
/// Resolves a wire cast claim only to a caster already present in the authenticated snapshot;
/// address, port, sequence, or unknown client data is never mapped into this result.
/// </summary>
public static class SkillCastOrigin
{
    /// <summary>Returns the matching authenticated actor position; <c>null</c> if it is missing or ambiguous.</summary>
    public static Vector2? Find(WorldStateSnapshot snapshot, in SkillCastStateEntrySnapshot cast)
    {
        // A caster matches only when both entity id and team agree.
        Vector2? found = null;
        foreach (var player in snapshot.Players)
        {
            if (player.PlayerId == cast.CasterEntityId && player.TeamId == cast.CasterTeamId)
            {
                if (found.HasValue)
                {
                    // A second match makes the caster ambiguous, so null is returned rather than
                    // choosing one.
                    return null;
                }
                found = new Vector2(player.X, player.Y);
            }
        }

        foreach (var agent in snapshot.Agents)
        {
            if (agent.EntityId == cast.CasterEntityId && agent.TeamId == cast.CasterTeamId)
            {
                if (found.HasValue)
                {
                    return null;
                }
                // Agents use Z as the second plane axis.
                found = new Vector2(agent.X, agent.Z);
            }
        }

        return found;
    }
}
