using System.Security.Cryptography;
using Galtarex.Contracts;
using Galtarex.Host.Serve;
using Galtarex.Match;
using Galtarex.Net;

namespace Galtarex.Host.Battlefield;

public sealed partial class BattlefieldServer
{
    /// <summary>
    /// Starts one room process for <paramref name="spec"/>. The reply is called exactly once: with
    /// a refusal at once, or with the created room when the child first announces (or a refusal
    /// from <see cref="SweepPendingRooms"/> when it never does). Runs on the service thread.
    /// </summary>
    private void CreateRoom(RoomCreateSpec? spec, Action<RoomDirectoryReply> reply, string? requestedRoomId)
    {
        if (_shutdown)
        {
            reply(Refusal("BATTLEFIELD_STOPPING", "the battlefield is shutting down",
                "start it again with Galtarex.Host --battlefield, then refresh"));
            return;
        }
        if (spec is null || !IsPlainScenarioName(spec.ScenarioName))
        {
            reply(Refusal("UNKNOWN_SCENARIO", $"'{spec?.ScenarioName}' is not a scenario name",
                "pick a scenario from the list"));
            return;
        }
        // Dead rooms are only lingering for the browser; they no longer hold a process.
        if (_rooms.Count(room => room.State != RoomDirectoryReply.States.Dead) >= _options.MaxRooms)
        {
            reply(Refusal("BATTLEFIELD_FULL", $"this battlefield already runs {_options.MaxRooms} room(s)",
                "join an open room, or wait for one to finish"));
            return;
        }

        ScenarioDefinition scenario;
        try { scenario = ScenarioLoader.LoadByName(spec.ScenarioName); }
        catch (Exception e) when (e is ScenarioFormatException or FileNotFoundException or IOException or UnauthorizedAccessException)
        {
            reply(Refusal("UNKNOWN_SCENARIO", e.Message, "pick a scenario from the list"));
            return;
        }

        RoomSeatPlan? plan = null;
        if (!string.IsNullOrWhiteSpace(spec.Seats) && !RoomSeatPlan.TryParse(spec.Seats, out plan, out var planError))
        {
            reply(Refusal("BAD_SEAT_PLAN", planError, "seats are open or bot[:classId[:difficulty]], comma-separated"));
            return;
        }

        var roomId = requestedRoomId ?? $"room-{++_nextRoomNumber}";
        var announceToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        // A LAN room whose creator asked to own it gets a one-claim grant; it travels to the child
        // off argv and to the creator only in the create reply.
        var ownerRole = _options.ManagedOnly ? string.Empty : spec.OwnerRole;
        var ownerGrant = ownerRole is WireRole.Master or WireRole.Challenger
            ? Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32))
            : null;
        var args = BuildChildArgs(roomId, announceToken, spec, plan!);

        RoomProcessHandle handle;
        try
        {
            handle = ownerGrant is null
                ? _gateway.Spawn(roomId, args)
                : _gateway.Spawn(roomId, args, new LanRoomBootstrap { RoomId = roomId, Grant = ownerGrant, Role = ownerRole });
        }
        catch (Exception e) when (e is InvalidOperationException or NotSupportedException or IOException)
        {
            LoggingBootstrap.Warn($"room {roomId}: {e.Message}");
            reply(Refusal("ROOM_SPAWN_FAILED", $"the room process for '{spec.RoomName}' could not start",
                "check the battlefield's log"));
            return;
        }

        var room = new RoomRecord
        {
            RoomId = roomId,
            RoomName = string.IsNullOrWhiteSpace(spec.RoomName) ? scenario.Name : spec.RoomName.Trim(),
            ScenarioId = scenario.Id,
            ScenarioRevision = scenario.Revision,
            ScenarioName = spec.ScenarioName,
            ScenarioDifficulty = scenario.Difficulty,
            WaveCount = scenario.Waves.Count,
            SeatCount = plan?.Seats.Count ?? scenario.Challengers.Slots,
            Plan = plan!,
            Pot = spec.Pot,
            Handle = handle,
            AnnounceToken = announceToken,
            OwnerGrant = ownerGrant,
            Creator = reply,
            AnnounceDeadlineTick = ServerTick + SecondsToTicks(AnnounceDeadlineSeconds),
        };
        // Managed rooms forward their own execution's import acknowledgements, on the service
        // thread and only while the room is still a listed lobby.
        if (Guid.TryParse(roomId, out var managedId))
        {
            handle.ImportAcknowledged += acknowledgement => _dispatcher.Post(() =>
            {
                if (_rooms.Contains(room) && room.State == RoomDirectoryReply.States.Lobby
                    && handle.ChildExecutionId != Guid.Empty
                    && acknowledgement.ChildExecutionId == handle.ChildExecutionId
                    && acknowledgement.RoomId == managedId)
                    ImportAcknowledged?.Invoke(managedId, acknowledgement);
            });
        }
        _rooms.Add(room);
        Console.WriteLine($"ROOM {roomId} spawning '{room.RoomName}' scenario={spec.ScenarioName} pot={spec.Pot}" +
                          (plan is null ? string.Empty : $" seats={plan}"));
    }
}
