using System.Security.Cryptography;
using Galtarex.Contracts;
using Galtarex.Host.Serve;
using Galtarex.Match;
using Galtarex.Net;
using Talnodor.Platform.Sdk.Galtarex;

namespace Galtarex.Host.Battlefield;

public sealed partial class PublicBattlefieldWorker
{
    /// <summary>An import is applied during the room's off-battlefield preparation, within its first second.</summary>
    private const int LatestImportTick = 50;

    private readonly HashSet<Guid> authorizedStarts = [];

    /// <summary>
    /// One control pass: publish the installed scenarios (until the platform takes them), settle
    /// queued import acknowledgements, report a heartbeat, then act on the work it returns: deliver
    /// finished rooms' outcomes, authorize the start of rooms the platform runs, start newly
    /// assigned rooms, and open a tunnel per relay offer.
    /// </summary>
    private async Task PollAsync(CancellationToken token)
    {
        ScenarioCatalogResult catalog = ScenarioLoader.Catalog();
        if (!scenariosPublished)
        {
            var publications = new List<GaltarexScenarioPublication>();
            foreach (ScenarioCatalogEntry entry in catalog.Entries)
                publications.Add(new(await File.ReadAllTextAsync(entry.Path, token), release, Clear: null));
            scenariosPublished = (await platform.PublishScenariosAsync(publications, token)).IsSuccess;
        }

        while (importAcknowledgements.TryDequeue(out var queued))
        {
            // A refused or unpersisted acknowledgement closes its gate; TryAccept records that.
            if (bootstraps.TryGetValue(queued.RoomId, out PublicRoomBootstrap? bootstrap)
                && importStarts.TryGetValue(queued.RoomId, out PublicImportStartGate? gate))
                gate.TryAccept(queued.Acknowledgement, LatestImportTick, () => PersistImportAcknowledgement(bootstrap, queued.Acknowledgement));
        }

        IReadOnlyList<RoomDescriptor> rooms = await battlefield.SnapshotAsync(token);
        int active = rooms.Count(room => room.State != RoomDirectoryReply.States.Dead);
        GaltarexResponse<GaltarexWorkerWork> answer = await platform.HeartbeatAsync(new GaltarexWorkerHeartbeat(
            workerId, release, maximumRooms, active, Draining, resourceReady() && recoveryHealthy,
            BridgeReady: peerSecret is not null && bridgeHealthPort > 0), token);
        if (!answer.IsSuccess || answer.Value is null)
            throw new IOException($"Public worker heartbeat refused ({answer.Error?.Code}).");

        foreach (GaltarexWorkerAssignment assignment in answer.Value.Rooms)
        {
            if (await DeliverOutcomeAsync(assignment, token))
                continue;
            // Once the platform reports the room running, its child is told the funded seats and
            // pot, once; it starts when exactly those seats have joined.
            if (assignment.Room.State == GaltarexRoomState.Running && bootstraps.ContainsKey(assignment.Room.Id)
                && authorizedStarts.Add(assignment.Room.Id)
                && !await battlefield.ControlManagedAsync(assignment.Room.Id, new PublicRoomCommand("start",
                    [.. assignment.Participants.Select(participant => participant.SeatId)],
                    assignment.Participants.Sum(participant => participant.ReservedAmount)), token))
                authorizedStarts.Remove(assignment.Room.Id);
            if (!starts.Add(assignment.Room.Id))
                continue;
            // A draining worker takes no new room; the platform reassigns it.
            if (Draining || !await StartRoomAsync(assignment, catalog, token))
                starts.Remove(assignment.Room.Id);
        }

        foreach (GaltarexRelayOffer offer in answer.Value.Connections)
        {
            if (tunnels.ContainsKey(offer.ConnectionId) || offer.ExpiresUtc <= DateTimeOffset.UtcNow
                || !bootstraps.TryGetValue(offer.RoomId, out PublicRoomBootstrap? bootstrap))
                continue;
            RoomDescriptor? room = rooms.SingleOrDefault(value => value.RoomId == offer.RoomId.ToString("D"));
            if (room is null || room.Port <= 0)
                continue;
            tunnels[offer.ConnectionId] = TunnelAsync(offer, room.Port, bootstrap, token);
        }
        // Finished tunnels are forgotten so the table only holds live relays.
        foreach (Guid done in tunnels.Where(pair => pair.Value.IsCompleted).Select(pair => pair.Key).ToArray())
            tunnels.Remove(done);
    }

    /// <summary>
    /// Spawns the room for an assignment whose scenario is installed here byte for byte (same
    /// SHA-256 as the platform's). The room secret is fresh and reaches the child only through its
    /// bootstrap pipe.
    /// </summary>
    private async Task<bool> StartRoomAsync(GaltarexWorkerAssignment assignment, ScenarioCatalogResult catalog, CancellationToken token)
    {
        GaltarexRoom room = assignment.Room;
        if (room.Environment != environment || !GaltarexContractRules.SameRelease(room.Release, release)
            || Hash(System.Text.Encoding.UTF8.GetBytes(assignment.ScenarioJson)) != room.ScenarioHash)
            return false;
        ScenarioCatalogEntry? scenario = null;
        foreach (ScenarioCatalogEntry entry in catalog.Entries)
            if (Hash(await File.ReadAllBytesAsync(entry.Path, token)) == room.ScenarioHash) { scenario = entry; break; }
        if (scenario is null)
            return false;

        string evidence = Path.Combine(stateDirectory, room.Id.ToString("D"));
        Directory.CreateDirectory(evidence);
        bootstraps[room.Id] = new PublicRoomBootstrap(environment, room.Id,
            Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)), release, room.ScenarioHash)
        {
            EvidenceDirectory = evidence,
            LoadoutPolicy = resolvePolicy?.Invoke(room),
            ChildExecutionId = Guid.NewGuid(),
        };
        RoomDirectoryReply reply = await battlefield.CreateManagedAsync(room.Id, new RoomCreateSpec
        {
            RoomName = room.Name,
            ScenarioName = scenario.Name,
            Pot = room.MasterStake,
            Seats = string.Join(",", room.Seats.Where(seat => seat.Role == "challenger").Select(seat => seat.Bot ? "bot" : "open")),
        }, token);
        if (reply.Kind == RoomDirectoryVerbs.Created)
            return true;
        bootstraps.TryRemove(room.Id, out _);
        LoggingBootstrap.Warn($"Public room {room.Id:D} could not start ({reply.Issues.FirstOrDefault()?.Code}).");
        return false;
    }
}
