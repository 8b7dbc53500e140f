using Galtarex.Net;

namespace Galtarex.Host.Serve;

/// <summary>
/// The whole admission verdict for one JoinRequest against what the server is: wire and
/// simulation build, scenario, role, the master seat, the match state, open seats and the chosen
/// class. Transport-free, so a harness drives the same gate the server does. Every problem found
/// is listed; an empty report admits the join.
/// </summary>
public static class JoinGate
{
    public static JoinCompatReport Evaluate(JoinRequest request, ServerIdentity server)
    {
        ArgumentNullException.ThrowIfNull(request);
        var issues = new List<JoinIssue>();
        var compat = request.Compat ?? new JoinCompat();

        if (compat.WireVersion != server.WireVersion)
            issues.Add(Issue(JoinIssueCodes.WireMismatch,
                $"The game speaks wire version {compat.WireVersion}; this host speaks {server.WireVersion}.",
                "Run the game and the host from the same release."));
        // An empty token or scenario id means the client did not pin one.
        if (compat.SimCoreToken.Length > 0 && !string.Equals(compat.SimCoreToken, server.SimCoreToken, StringComparison.Ordinal))
            issues.Add(Issue(JoinIssueCodes.SimCoreMismatch,
                "The game and the host run different simulation builds.",
                "Run the game and the host from the same release."));
        if (compat.ScenarioId.Length > 0 && !string.Equals(compat.ScenarioId, server.ScenarioId, StringComparison.Ordinal)
            || compat.ScenarioRevision is { } revision && compat.ScenarioId.Length > 0 && revision != server.ScenarioRevision)
            issues.Add(Issue(JoinIssueCodes.ScenarioMismatch,
                $"This host runs scenario '{server.ScenarioId}' revision {server.ScenarioRevision}.",
                "Pick the room again from the list, or update the scenario."));

        var isMaster = request.Role == WireRole.Master;
        if (!isMaster && request.Role != WireRole.Challenger)
        {
            issues.Add(Issue(JoinIssueCodes.UnknownRole,
                $"'{request.Role}' is not a seat this host offers.",
                "Join as master or challenger."));
            return new JoinCompatReport { Issues = issues };
        }

        if (server.MatchInProgress)
            issues.Add(Issue(JoinIssueCodes.MatchStarted,
                "The match has already started.",
                "Wait for the next match or pick another room."));
        if (isMaster && !server.MasterSeatFree)
            issues.Add(Issue(JoinIssueCodes.SeatTaken,
                "The master seat is taken.",
                "Join as a challenger instead."));
        if (!isMaster && server.OpenSeatsRemaining <= 0)
            issues.Add(Issue(JoinIssueCodes.LobbyFull,
                "Every challenger seat is taken.",
                "Pick another room."));
        // An empty class id takes the default kit; a named one must exist on this host.
        if (!isMaster && request.Loadout?.ClassId is { Length: > 0 } classId && server.AvailableClasses is { } classes
            && !classes.Contains(classId, StringComparer.OrdinalIgnoreCase))
            issues.Add(Issue(JoinIssueCodes.UnknownClass,
                $"This host has no class '{classId}'.",
                "Choose one of: " + string.Join(", ", classes) + "."));

        return new JoinCompatReport { Issues = issues };
    }

    private static JoinIssue Issue(string code, string message, string fixHint) =>
        new() { Code = code, Message = message, FixHint = fixHint };
}
