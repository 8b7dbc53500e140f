namespace Galtarex.Net;

/// The available games' states: spawning (still coming up), lobby (waiting for players; not yet
/// started), running (a match is live), finished (the match ended), dead (the process is gone).
public static class RoomStates
{
    /// <summary>
    /// These literal strings are what the directory carries for a room's state.
    /// </summary>
    public const string Spawning = "spawning";
    public const string Lobby = "lobby";
    public const string Running = "running";
    public const string Finished = "finished";
    public const string Dead = "dead";
}

/// <summary>
/// The room-directory wire's verbs: low-volume JSON control messages.
/// </summary>
public static class RoomDirectoryVerbs
{
    public const string List = "list";
    public const string Create = "create";
    public const string Announce = "announce";

    // The reply kinds and the server kind, under the names the host reads them by.
    public const string Listing = RoomDirectoryReplyKinds.Listing;
    public const string Created = RoomDirectoryReplyKinds.Created;
    public const string Refused = RoomDirectoryReplyKinds.Refused;
    public const string BattlefieldKind = ServerKinds.Battlefield;
}

/// <summary>
/// The reply kinds carried by RoomDirectoryReply: a listing of rooms, a created room, or a refusal.
/// </summary>
public static class RoomDirectoryReplyKinds
{
    public const string Listing = "listing";
    public const string Created = "created";
    public const string Refused = "refused";
}

/// <summary>
/// One seat's intent in a created room: left open, or filled by a bot.
/// </summary>
public enum SeatIntentKind
{
    /// <summary>
    /// Open is the zero value, so a default seat intent leaves the seat open.
    /// </summary>
    Open,
    Bot,
}

/// <summary>
/// The refusal codes a join may carry.
/// </summary>
public static class JoinIssueCodes
{
    /// <summary>
    /// Uppercase literal strings carried in a join refusal. Renaming one changes what peers
    /// receive.
    /// </summary>
    public const string WireMismatch = "WIRE_MISMATCH";
    public const string SimCoreMismatch = "SIM_CORE_MISMATCH";
    public const string ScenarioMismatch = "SCENARIO_MISMATCH";
    public const string SeatTaken = "SEAT_TAKEN";
    public const string MatchStarted = "MATCH_STARTED";
    public const string LobbyFull = "LOBBY_FULL";
    public const string UnknownRole = "UNKNOWN_ROLE";
    public const string UnknownClass = "UNKNOWN_CLASS";
}
