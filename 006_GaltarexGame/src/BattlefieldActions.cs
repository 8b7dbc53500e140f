using Galtarex.Net;

namespace Galtarex.Game;

/// <summary>
/// The battlefield's create/join gating as pure functions, kept apart from the surface so
/// every branch can be tested on its own.
/// </summary>
public static class BattlefieldActions
{
    /// <summary>
    /// Why a fighter cannot join <paramref name="room"/> right now, or <c>null</c> when the
    /// join proceeds. Privately spawned rooms are not contactable until the spawn acks the
    /// actual port, even when the lobby poll already shows them.
    /// </summary>
    public static string? ChallengerJoinBlock(RoomDescriptor? room)
    {
        if (room is null) return Loc.T("block.selectRoom");
        // Checked before state, so a non-server-owned room with no port yet stays blocked even if
        // it already reports "lobby".
        if (!room.ServerOwned && room.Port <= 0) return Loc.T("block.spawning");
        // State is checked before seats, so a full running room reports "started", not "full".
        if (room.State != "lobby") return StateBlock(room);
        // SeatCount 0 means the room is never treated as full here.
        if (room.SeatCount > 0 && room.OpenSeats <= 0) return Loc.T("block.fightersFull");
        return null;
    }

    /// <summary>The same race for master occupancy; a fresh fight leaves the master side unseated.</summary>
    public static string? MasterJoinBlock(RoomDescriptor? room)
    {
        if (room is null) return Loc.T("block.selectRoom");
        if (!room.ServerOwned && room.Port <= 0) return Loc.T("block.spawning");
        // A seated master blocks regardless of room state.
        if (room.MasterSeated) return Loc.T("block.masterTaken");
        // Unlike challengers, a master may also join a running fight.
        return room.State is "lobby" or "running" ? null : StateBlock(room);
    }

    /// <summary>Why a new arena cannot be spawned right now.</summary>
    public static string? CreateBlock(ConnectionPhase phase)
        => phase == ConnectionPhase.Online ? null : Loc.T("block.connectFirst");

    /// <summary>Why a local play cannot begin: no arena to play.</summary>
    public static string? LocalPlayBlock(string? localScenarioName)
        => localScenarioName is null ? Loc.T("block.noArenas") : null;

    /// <summary>
    /// The well-known states rendered through Loc's <c>room.state.*</c>, an unmapped state
    /// passing through verbatim.
    /// </summary>
    public static string StateName(string state)
    {
        // Trimming and lowercasing let " Lobby " find room.state.lobby.
        var key = "room.state." + state.Trim().ToLowerInvariant();
        // The fallback returns the state exactly as given, untrimmed.
        return Loc.Has(key) ? Loc.T(key) : state;
    }

    /// <summary>
    /// Matching here is exact and case-sensitive; any other value gets the generic message with its
    /// display name.
    /// </summary>
    private static string StateBlock(RoomDescriptor room) => room.State switch
    {
        "running" => Loc.T("block.started", ("room", room.RoomName)),
        "finished" => Loc.T("block.over", ("room", room.RoomName)),
        "dead" => Loc.T("block.closed", ("room", room.RoomName)),
        _ => Loc.T("block.state", ("room", room.RoomName), ("state", StateName(room.State)))
    };
}
