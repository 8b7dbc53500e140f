using System.Numerics;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.UI;
using Talnodor.TopDown.Talnodor.UI;

namespace Galtarex.Game;

/// <summary>
/// The units the inspection can pick, read from the view's latest snapshot: players ("player") and creatures
/// ("creature"), allied by the seat's side (players are team 0; the master's creatures are the others).
/// </summary>
internal static class InspectionSource
{
    internal const string PlayerKind = "player";
    internal const string CreatureKind = "creature";

    internal static IReadOnlyList<UnitPresentation> Read(IMatchView view)
    {
        if (view.Snapshot is not { } snapshot) return [];
        var units = new List<UnitPresentation>();
        foreach (var player in snapshot.Players)
        {
            var position = new Vector2(player.X, player.Y);
            units.Add(new UnitPresentation(new UnitKey(PlayerKind, player.PlayerId), player.Username, position,
                UnitInspection.ProjectBody(position), player.Health, player.MaxHealth, player.IsAlive,
                Ally: !view.IsMasterSeat, Local: player.PlayerId == view.SeatId));
        }
        foreach (var agent in snapshot.Agents)
        {
            var position = new Vector2(agent.X, agent.Z);
            var name = string.IsNullOrWhiteSpace(agent.DisplayName) ? CreatureNames.Resolve(agent.CreatureTemplateId) : agent.DisplayName;
            units.Add(new UnitPresentation(new UnitKey(CreatureKind, agent.EntityId), name, position,
                UnitInspection.ProjectBody(position), agent.Health, agent.MaxHealth, agent.IsAlive,
                Ally: view.IsMasterSeat == (agent.TeamId != 0), Local: agent.EntityId == view.PossessedEntityId));
        }
        return units;
    }

    /// <summary>The drawn actor behind an inspection key.</summary>
    internal static ActorKey? Actor(UnitKey? key) => key is { } unit
        ? new ActorKey(unit.Kind == PlayerKind ? ActorKind.Player : ActorKind.Creature, unit.Id)
        : null;
}
