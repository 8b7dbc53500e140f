using Galtarex.Net;

namespace Galtarex.Game;

/// <summary>Whether a control should press, given the room under the selection.
/// Each method returns the reason the action is blocked, or null when it may go ahead.</summary>
public static class BattlefieldActions
{
    /// <summary>
    /// Rooms not owned by the server have no usable port until spawned; challengers may only join
    /// rooms in the "lobby" state.
    /// </summary>
    public static string? ChallengerJoinBlock(RoomDescriptor? room)
        => room is null ? "select a room first"
            : !room.ServerOwned && room.Port <= 0 ? "still spawning — give it a second"
            : room.State != "lobby" ? StateBlock(room)
            : null;

    /// <summary>The host may join a lobby to prepare it or a running match to
    /// watch it.</summary>
    public static string? MasterJoinBlock(RoomDescriptor? room)
        => room is null ? "select a room first"
            : !room.ServerOwned && room.Port <= 0 ? "still spawning — give it a second"
            : room.State is "lobby" or "running" ? null
            : StateBlock(room);

    /// <summary>
    /// Creating a room needs a connection in the Ready phase; every other phase reports offline.
    /// </summary>
    public static string? CreateBlock(ConnectionPhase phase)
        => phase is ConnectionPhase.Ready ? null : "the battlefield is offline";

    public static string? LocalPlayBlock(string? localScenarioName)
        => localScenarioName is null ? "no local scenarios found" : null;

    private static string StateBlock(RoomDescriptor room) => room.State switch
    {
        "running" => $"'{room.RoomName}' has already started",
        "finished" => $"'{room.RoomName}' is over",
        "dead" => $"'{room.RoomName}' died",
        _ => $"'{room.RoomName}' is {room.State}"
    };
}
