// A stand-in for the Talnodor platform web service, written from its callers (DeviceCodeClient,
// GaltarexClient, the host's PublicWorkerClient). This file holds the platform's in-memory state:
// accounts, device codes, sessions, wallets, workers, published scenarios, rooms, tickets and
// relay connections. Nothing is persisted; a restart starts empty.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talnodor.Platform.Sdk.Auth;
using Talnodor.Platform.Sdk.Galtarex;

namespace Talnodor.Platform.StandIn;

public sealed class PlatformState(long startingBalance = 0)
{
    /// <summary>How long a worker counts as alive after its last heartbeat.</summary>
    private static readonly TimeSpan WorkerLease = TimeSpan.FromSeconds(30);
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly object _gate = new();
    private readonly Dictionary<string, User> _users = [];
    private readonly Dictionary<string, (string UserId, DateTimeOffset Expires)> _codes = [];
    private readonly Dictionary<string, (string UserId, DateTimeOffset Expires)> _sessions = [];
    private readonly Dictionary<string, long> _wallets = [];
    private readonly Dictionary<(string Environment, string WorkerId), Worker> _workers = [];
    private readonly Dictionary<(string Environment, string Id, int Revision), Published> _scenarios = [];
    private readonly Dictionary<Guid, Room> _rooms = [];
    private readonly Dictionary<string, Ticket> _tickets = [];
    private readonly Dictionary<Guid, RelayConnection> _connections = [];

    public sealed record User(string Id, string DisplayName);

    public sealed class Worker(string keyId, string secret, string peerSecret)
    {
        public string KeyId { get; } = keyId;
        public string Secret { get; } = secret;
        public string PeerSecret { get; } = peerSecret;
        public GaltarexWorkerHeartbeat? Heartbeat { get; set; }
        public DateTimeOffset LastSeen { get; set; }
    }

    private sealed record Published(GaltarexScenario Scenario, string Json);

    private sealed class Room(GaltarexRoom value, string workerId, string scenarioJson, Guid createOperation)
    {
        public GaltarexRoom Value { get; set; } = value;
        public string WorkerId { get; } = workerId;
        public string ScenarioJson { get; } = scenarioJson;
        public Guid CreateOperation { get; } = createOperation;
        public Dictionary<Guid, int> Reserved { get; } = [];
        public Guid? Settlement { get; set; }
    }

    public sealed record Ticket(Guid TicketId, Guid RoomId, Guid SeatId, string Environment, string UserId, string DisplayName,
        string Role, string ClientKind, GaltarexReleaseIdentity Release, DateTimeOffset Expires);

    /// <summary>One player's relay socket waiting for (or paired with) the worker's socket.</summary>
    public sealed class RelayConnection(GaltarexRelayOffer offer, Ticket ticket, string workerId)
    {
        public GaltarexRelayOffer Offer { get; } = offer;
        public Ticket Ticket { get; } = ticket;
        public string WorkerId { get; } = workerId;
        public TaskCompletionSource<System.Net.WebSockets.WebSocket> Worker { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool Claimed { get; set; }
        /// <summary>Opened by the creator while its room still spawns, before the worker has it.</summary>
        public bool Early { get; init; }
    }

    // ---- accounts -------------------------------------------------------------------------

    /// <summary>Signs a browser user in by display name (the same name is the same account) and issues a one-time device code.</summary>
    public (User User, string Code) IssueDeviceCode(string displayName)
    {
        string name = displayName.Trim();
        if (name.Length is 0 or > 32) throw new ArgumentException("A display name of 1 to 32 characters is required.");
        lock (_gate)
        {
            User user = _users.Values.FirstOrDefault(value => value.DisplayName == name)
                        ?? new User("talnodor-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)), name);
            _users[user.Id] = user;
            string code = RandomNumberGenerator.GetString(CodeAlphabet, 8);
            _codes[code] = (user.Id, DateTimeOffset.UtcNow.AddMinutes(10));
            return (user, code[..4] + "-" + code[4..]);
        }
    }

    /// <summary>Exchanges a device code once for a session; null when the code is unknown, used or expired.</summary>
    public TalnodorSession? Exchange(string code)
    {
        string key = new(code.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        lock (_gate)
        {
            if (!_codes.Remove(key, out var entry) || entry.Expires <= DateTimeOffset.UtcNow) return null;
            User user = _users[entry.UserId];
            string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            DateTimeOffset expires = DateTimeOffset.UtcNow.AddHours(12);
            _sessions[token] = (user.Id, expires);
            return new TalnodorSession(user.Id, user.DisplayName, token, expires.ToUnixTimeSeconds());
        }
    }

    /// <summary>The user a bearer token belongs to, when the session is active.</summary>
    public User? Authenticate(string? authorization)
    {
        if (authorization is null || !authorization.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        lock (_gate)
        {
            return _sessions.TryGetValue(authorization["Bearer ".Length..].Trim(), out var session) && session.Expires > DateTimeOffset.UtcNow
                ? _users[session.UserId] : null;
        }
    }

    private long BalanceOf(string userId) => _wallets.TryGetValue(userId, out long balance) ? balance : startingBalance;

    private void Book(string userId, long amount) => _wallets[userId] = BalanceOf(userId) + amount;

    // ---- workers --------------------------------------------------------------------------

    /// <summary>Registers (or re-keys) a worker and returns its key id and the credential line it reads on stdin.</summary>
    public (string KeyId, string Credential) RegisterWorker(string environment, string workerId)
    {
        if (!GaltarexEnvironment.IsValid(environment) || workerId is not { Length: > 0 and <= 128 }
            || !workerId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            throw new ArgumentException("A worker needs a valid environment and an id of ASCII letters, digits, '-' or '_'.");
        var worker = new Worker("key-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)),
            Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)), Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
        lock (_gate) _workers[(environment, workerId)] = worker;
        string credential = JsonSerializer.Serialize(new { schemaVersion = 1, workerSecret = worker.Secret, peerSecret = worker.PeerSecret });
        return (worker.KeyId, credential);
    }

    public Worker? FindWorker(string environment, string workerId)
    {
        lock (_gate) return _workers.GetValueOrDefault((environment, workerId));
    }

    public GaltarexResponse<GaltarexScenario[]> Publish(string environment, string workerId, IReadOnlyList<GaltarexScenarioPublication>? publications)
    {
        if (publications is null || publications.Count == 0)
            return GaltarexResponse<GaltarexScenario[]>.Refused("publication_invalid", "No scenarios were published.");
        var published = new List<Published>();
        foreach (GaltarexScenarioPublication publication in publications)
        {
            if (!GaltarexContractRules.SameRelease(publication.Release, publication.Release))
                return GaltarexResponse<GaltarexScenario[]>.Refused("release_invalid", "The publication names no valid release.");
            string sha = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(publication.ScenarioJson)));
            try
            {
                using JsonDocument document = JsonDocument.Parse(publication.ScenarioJson);
                JsonElement root = document.RootElement;
                string id = root.GetProperty("id").GetString() ?? "";
                int revision = root.TryGetProperty("revision", out JsonElement r) ? r.GetInt32() : 1;
                string name = root.TryGetProperty("name", out JsonElement n) ? n.GetString() ?? id : id;
                int waves = root.TryGetProperty("waves", out JsonElement w) ? w.GetArrayLength() : 0;
                int slots = root.TryGetProperty("challengers", out JsonElement c) && c.TryGetProperty("slots", out JsonElement s) ? s.GetInt32() : 1;
                if (id.Length == 0 || revision < 1 || waves < 1 || slots is < 1 or > 4)
                    return GaltarexResponse<GaltarexScenario[]>.Refused("scenario_invalid", $"Scenario '{id}' is not publishable.");
                // A clear counts only when it names this exact scenario revision, file and release and records a victory.
                bool cleared = publication.Clear is { Outcome: "victory", FinalTick: > 0 } clear && clear.ScenarioId == id
                               && clear.Revision == revision && clear.ScenarioHash == sha && GaltarexContractRules.SameRelease(clear.Release, publication.Release);
                published.Add(new(new GaltarexScenario(id, revision, name, sha, waves, true, cleared, publication.Release) { ChallengerSlots = slots },
                    publication.ScenarioJson));
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
            {
                return GaltarexResponse<GaltarexScenario[]>.Refused("scenario_invalid", "A published scenario could not be read.");
            }
        }
        lock (_gate)
        {
            foreach (Published entry in published) _scenarios[(environment, entry.Scenario.Id, entry.Scenario.Revision)] = entry;
        }
        return GaltarexResponse<GaltarexScenario[]>.Success([.. published.Select(entry => entry.Scenario)]);
    }

    /// <summary>Records the heartbeat and answers with the rooms assigned to this worker and the relay offers waiting for it.</summary>
    public GaltarexResponse<GaltarexWorkerWork> Heartbeat(string environment, string workerId, GaltarexWorkerHeartbeat? heartbeat)
    {
        if (heartbeat is null || heartbeat.WorkerId != workerId || !GaltarexContractRules.SameRelease(heartbeat.Release, heartbeat.Release)
            || heartbeat.MaximumRooms is < 1 or > 8 || heartbeat.ActiveRooms < 0)
            return GaltarexResponse<GaltarexWorkerWork>.Refused("heartbeat_invalid", "The heartbeat does not describe this worker.");
        lock (_gate)
        {
            Worker worker = _workers[(environment, workerId)];
            worker.Heartbeat = heartbeat;
            worker.LastSeen = DateTimeOffset.UtcNow;
            var assignments = new List<GaltarexWorkerAssignment>();
            foreach (Room room in _rooms.Values.Where(room => room.WorkerId == workerId && room.Value.Environment == environment && !Terminal(room.Value.State)))
            {
                // Handing a spawning room to its worker opens its lobby.
                if (room.Value.State == GaltarexRoomState.Spawning) Update(room, room.Value with { State = GaltarexRoomState.Lobby });
                assignments.Add(new GaltarexWorkerAssignment(room.Value, room.ScenarioJson)
                {
                    Participants = [.. room.Value.Seats.Where(seat => seat.UserId is not null && !seat.Bot)
                        .Select(seat => new GaltarexWorkerParticipant(seat.Id, seat.UserId, seat.UserId, room.Reserved.GetValueOrDefault(seat.Id)))],
                });
            }
            DateTimeOffset now = DateTimeOffset.UtcNow;
            GaltarexRelayOffer[] offers = [.. _connections.Values
                .Where(connection => connection.WorkerId == workerId && !connection.Claimed && connection.Offer.ExpiresUtc > now)
                .Select(connection => connection.Offer)];
            return GaltarexResponse<GaltarexWorkerWork>.Success(new GaltarexWorkerWork(assignments, offers));
        }
    }

    public GaltarexResponse<GaltarexRoom> Abort(string environment, string workerId, Guid roomId, GaltarexWorkerAbort? abort)
    {
        lock (_gate)
        {
            if (abort is null || abort.RoomId != roomId || abort.Environment != environment
                || !_rooms.TryGetValue(roomId, out Room? room) || room.WorkerId != workerId
                || !GaltarexContractRules.SameRelease(abort.Release, room.Value.Release) || !GaltarexTransferRules.IsCanonicalHash(abort.EvidenceHash))
                return GaltarexResponse<GaltarexRoom>.Refused("abort_invalid", "The abort does not match a room of this worker.");
            if (room.Value.State == GaltarexRoomState.Aborted) return GaltarexResponse<GaltarexRoom>.Success(room.Value);
            if (Terminal(room.Value.State))
                return GaltarexResponse<GaltarexRoom>.Refused("room_closed", "The room is already closed.");
            Refund(room);
            return GaltarexResponse<GaltarexRoom>.Success(Update(room, room.Value with { State = GaltarexRoomState.Aborted }));
        }
    }

    /// <summary>
    /// Settles a finished room: the awards, the master's return, the platform fee and the burned
    /// share must add up to the pot funded by the room's reservations; each award goes to a seated
    /// participant's wallet and the master's return to the owner's.
    /// </summary>
    public GaltarexResponse<GaltarexRoom> Settle(string environment, string workerId, Guid roomId, GaltarexSettlementRequest? settlement)
    {
        lock (_gate)
        {
            if (settlement is null || settlement.RoomId != roomId || settlement.Environment != environment
                || !_rooms.TryGetValue(roomId, out Room? room) || room.WorkerId != workerId
                || settlement.ScenarioHash != room.Value.ScenarioHash || !GaltarexContractRules.SameRelease(settlement.Release, room.Value.Release)
                || !GaltarexTransferRules.IsCanonicalHash(settlement.EvidenceHash) || settlement.FinalTick <= 0)
                return GaltarexResponse<GaltarexRoom>.Refused("settlement_invalid", "The result does not match a room of this worker.");
            if (room.Settlement == settlement.OperationId) return GaltarexResponse<GaltarexRoom>.Success(room.Value);
            if (room.Value.State != GaltarexRoomState.Running)
                return GaltarexResponse<GaltarexRoom>.Refused("room_not_running", "Only a running room can be settled.");
            long funded = room.Reserved.Values.Sum();
            if (settlement.FundedPot != funded || settlement.Awards.Any(award => award.Amount < 0) || settlement.MasterReturn < 0
                || settlement.PlatformFee < 0 || settlement.Burned < 0
                || settlement.Awards.Sum(award => (long)award.Amount) + settlement.MasterReturn + settlement.PlatformFee + settlement.Burned != funded
                || settlement.Awards.Any(award => !room.Value.Seats.Any(seat => seat.Id == award.SeatId && seat.UserId == award.UserId && !seat.Bot)))
                return GaltarexResponse<GaltarexRoom>.Refused("settlement_unbalanced", "The awards do not add up to the funded pot of this room's seats.");
            foreach (GaltarexAward award in settlement.Awards) Book(award.UserId, award.Amount);
            Book(room.Value.OwnerUserId, settlement.MasterReturn);
            room.Reserved.Clear();
            room.Settlement = settlement.OperationId;
            return GaltarexResponse<GaltarexRoom>.Success(Update(room, room.Value with { State = GaltarexRoomState.Settled }));
        }
    }

    // ---- player routes --------------------------------------------------------------------

    public GaltarexScenario[] Scenarios(string environment)
    {
        lock (_gate) return [.. _scenarios.Where(pair => pair.Key.Environment == environment).Select(pair => pair.Value.Scenario)];
    }

    public GaltarexRoom[] Rooms(string environment, User user)
    {
        lock (_gate)
        {
            return [.. _rooms.Values.Select(room => room.Value)
                .Where(room => room.Environment == environment && !Terminal(room.State)
                    && (!room.Private || room.Seats.Any(seat => seat.UserId == user.Id)))
                .OrderBy(room => room.CreatedUtc)];
        }
    }

    public GaltarexResponse<GaltarexRoom> Create(string environment, User user, GaltarexCreateRoomRequest? request)
    {
        lock (_gate)
        {
            if (request is null || request.OperationId == Guid.Empty || request.CharacterId != user.Id)
                return GaltarexResponse<GaltarexRoom>.Refused("request_invalid", "The room request does not name your account.");
            if (_rooms.Values.FirstOrDefault(room => room.CreateOperation == request.OperationId) is { } repeated)
                return repeated.Value.OwnerUserId == user.Id ? GaltarexResponse<GaltarexRoom>.Success(repeated.Value)
                    : GaltarexResponse<GaltarexRoom>.Refused("request_invalid", "The operation belongs to another account.");
            if (!_scenarios.TryGetValue((environment, request.ScenarioId, request.ScenarioRevision), out Published? scenario)
                || scenario.Scenario.Sha256 != request.ScenarioHash)
                return GaltarexResponse<GaltarexRoom>.Refused("scenario_unpublished", "This scenario revision is not published.");
            if (request.MasterStake is < 0 or > 1000 || request.EntryFee is < 0 or > 100 || string.IsNullOrWhiteSpace(request.Name) || request.Name.Length > 64
                || request.Seats.Count is 0 || request.Seats.Count > scenario.Scenario.ChallengerSlots || request.Seats.Any(seat => seat is not ("open" or "bot")))
                return GaltarexResponse<GaltarexRoom>.Refused("scenario_or_price_invalid", "This scenario or price is unavailable.");
            if (!GaltarexContractRules.SameRelease(request.Release, scenario.Scenario.Release))
                return GaltarexResponse<GaltarexRoom>.Refused("release_unsupported", "Public rooms of this release are not served; update the client.");
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // The room goes to a live, ready worker of the same release that published this scenario and has a free room.
            string? workerId = _workers.Where(pair => pair.Key.Environment == environment && pair.Value.Heartbeat is { } beat
                    && now - pair.Value.LastSeen <= WorkerLease && beat.ResourceReady && !beat.Draining
                    && GaltarexContractRules.SameRelease(beat.Release, request.Release)
                    && _rooms.Values.Count(room => room.WorkerId == pair.Key.WorkerId && !Terminal(room.Value.State)) < beat.MaximumRooms)
                .Select(pair => pair.Key.WorkerId).FirstOrDefault();
            if (workerId is null)
                return GaltarexResponse<GaltarexRoom>.Refused("no_worker_available", "No public worker can host this room right now.");
            if (BalanceOf(user.Id) < request.MasterStake)
                return GaltarexResponse<GaltarexRoom>.Refused("payment_required", "The pot is unpaid: your wallet does not cover this stake.");
            var master = new GaltarexSeat(Guid.NewGuid(), "master", user.Id, user.DisplayName, false, true, false, false);
            var seats = new List<GaltarexSeat> { master };
            seats.AddRange(request.Seats.Select(seat => seat == "bot"
                ? new GaltarexSeat(Guid.NewGuid(), "challenger", null!, "Bot", true, true, false, false)
                : new GaltarexSeat(Guid.NewGuid(), "challenger", null!, "", false, false, false, false)));
            var value = new GaltarexRoom(Guid.NewGuid(), environment, request.Name.Trim(), user.Id, GaltarexRoomState.Spawning,
                request.ScenarioId, request.ScenarioRevision, request.ScenarioHash, request.EntryFee, request.MasterStake, 0,
                request.Seats.Contains("bot") ? "scenario" : "none", request.Private, seats, request.Release, now, 1);
            var created = new Room(value, workerId, scenario.Json, request.OperationId);
            Book(user.Id, -request.MasterStake);
            created.Reserved[master.Id] = request.MasterStake;
            _rooms[value.Id] = created;
            return GaltarexResponse<GaltarexRoom>.Success(value);
        }
    }

    public GaltarexResponse<GaltarexRoom> Join(string environment, User user, Guid roomId, GaltarexJoinRoomRequest? request)
    {
        lock (_gate)
        {
            if (request is null || request.OperationId == Guid.Empty || request.CharacterId != user.Id)
                return GaltarexResponse<GaltarexRoom>.Refused("request_invalid", "The join request does not name your account.");
            if (!_rooms.TryGetValue(roomId, out Room? room) || room.Value.Environment != environment || Terminal(room.Value.State))
                return GaltarexResponse<GaltarexRoom>.Refused("room_not_found", "The room is closed or does not exist.");
            if (!GaltarexContractRules.SameRelease(request.Release, room.Value.Release))
                return GaltarexResponse<GaltarexRoom>.Refused("release_unsupported", "The room runs another release.");
            if (room.Value.Seats.Any(seat => seat.UserId == user.Id)) return GaltarexResponse<GaltarexRoom>.Success(room.Value);
            if (request.AcceptedEntryFee != room.Value.EntryFee || (room.Value.EntryFee > 0 && !request.AcceptedForfeiture))
                return GaltarexResponse<GaltarexRoom>.Refused("terms_changed", "Accept the room's current entry fee and forfeiture terms.");
            if (room.Value.State != GaltarexRoomState.Lobby)
                return room.Value.State == GaltarexRoomState.Spawning ? GaltarexResponse<GaltarexRoom>.Success(room.Value)
                    : GaltarexResponse<GaltarexRoom>.Refused("room_started", "The match has already started.");
            GaltarexSeat? open = room.Value.Seats.FirstOrDefault(seat => seat.Role == "challenger" && seat.UserId is null && !seat.Bot);
            if (open is null) return GaltarexResponse<GaltarexRoom>.Refused("room_full", "Every challenger seat is taken.");
            if (BalanceOf(user.Id) < room.Value.EntryFee)
                return GaltarexResponse<GaltarexRoom>.Refused("payment_required", "The entry fee is unpaid: your wallet does not cover it.");
            Book(user.Id, -room.Value.EntryFee);
            room.Reserved[open.Id] = room.Value.EntryFee;
            return GaltarexResponse<GaltarexRoom>.Success(ReplaceSeat(room, open with { UserId = user.Id, DisplayName = user.DisplayName, Reserved = true }));
        }
    }

    public GaltarexResponse<GaltarexAdmissionTicket> IssueTicket(string environment, User user, Guid roomId, GaltarexTicketRequest? request, Uri relay)
    {
        lock (_gate)
        {
            if (request is null || !GaltarexRole.IsValid(request.Role) || !_rooms.TryGetValue(roomId, out Room? room) || room.Value.Environment != environment)
                return GaltarexResponse<GaltarexAdmissionTicket>.Refused("room_not_found", "The room does not exist.");
            if (!GaltarexContractRules.SameRelease(request.Release, room.Value.Release))
                return GaltarexResponse<GaltarexAdmissionTicket>.Refused("release_unsupported", "The room runs another release.");
            GaltarexSeat? seat = room.Value.Seats.FirstOrDefault(value => value.UserId == user.Id && value.Role == request.Role && !value.Departed);
            if (seat is null) return GaltarexResponse<GaltarexAdmissionTicket>.Refused("seat_required", "You hold no seat of this role in the room.");
            // The creator takes its master seat at once; the relay pairs it once the worker has opened the room.
            if (room.Value.State is not (GaltarexRoomState.Lobby or GaltarexRoomState.Running)
                && (room.Value.State, seat.Role) != (GaltarexRoomState.Spawning, "master"))
                return GaltarexResponse<GaltarexAdmissionTicket>.Refused("reservation_pending", "The room is not open yet. Retry this room.");
            Worker worker = _workers[(environment, room.WorkerId)];
            if (request.ClientKind != "galtarex" && worker.Heartbeat?.BridgeReady != true)
                return GaltarexResponse<GaltarexAdmissionTicket>.Refused("cross_play_unavailable", "This room's worker offers no cross-play bridge.");
            string secret = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            DateTimeOffset expires = DateTimeOffset.UtcNow.AddSeconds(60);
            _tickets[secret] = new Ticket(Guid.NewGuid(), roomId, seat.Id, environment, user.Id, user.DisplayName, request.Role,
                request.ClientKind, room.Value.Release, expires);
            return GaltarexResponse<GaltarexAdmissionTicket>.Success(
                new GaltarexAdmissionTicket(secret, relay, roomId, seat.Id, environment, request.Role, expires, room.Value.Release) { ClientKind = request.ClientKind });
        }
    }

    public GaltarexResponse<GaltarexRoom> Start(string environment, User user, Guid roomId)
    {
        lock (_gate)
        {
            if (!_rooms.TryGetValue(roomId, out Room? room) || room.Value.Environment != environment)
                return GaltarexResponse<GaltarexRoom>.Refused("room_not_found", "The room does not exist.");
            if (room.Value.OwnerUserId != user.Id) return GaltarexResponse<GaltarexRoom>.Refused("owner_required", "Only the room's master can start it.");
            if (room.Value.State == GaltarexRoomState.Running) return GaltarexResponse<GaltarexRoom>.Success(room.Value);
            if (room.Value.State != GaltarexRoomState.Lobby) return GaltarexResponse<GaltarexRoom>.Refused("room_not_ready", "The room is not in its lobby.");
            // Every seated human must be on the relay before the funded seats are fixed.
            if (room.Value.Seats.Any(seat => seat.UserId is not null && !seat.Bot && !seat.Connected))
                return GaltarexResponse<GaltarexRoom>.Refused("seats_not_connected", "Every seated player must be connected before the start.");
            return GaltarexResponse<GaltarexRoom>.Success(Update(room, room.Value with { State = GaltarexRoomState.Running }));
        }
    }

    public GaltarexResponse<GaltarexRoom> Leave(string environment, User user, Guid roomId)
    {
        lock (_gate)
        {
            if (!_rooms.TryGetValue(roomId, out Room? room) || room.Value.Environment != environment)
                return GaltarexResponse<GaltarexRoom>.Refused("room_not_found", "The room does not exist.");
            GaltarexSeat? seat = room.Value.Seats.FirstOrDefault(value => value.UserId == user.Id);
            if (seat is null || Terminal(room.Value.State)) return GaltarexResponse<GaltarexRoom>.Success(room.Value);
            if (room.Value.State is GaltarexRoomState.Spawning or GaltarexRoomState.Lobby)
            {
                // Before the start a master closes the room and everyone is refunded; a challenger frees its seat and gets its fee back.
                if (seat.Role == "master")
                {
                    Refund(room);
                    return GaltarexResponse<GaltarexRoom>.Success(Update(room, room.Value with { State = GaltarexRoomState.Refunded }));
                }
                Book(user.Id, room.Reserved.GetValueOrDefault(seat.Id));
                room.Reserved.Remove(seat.Id);
                return GaltarexResponse<GaltarexRoom>.Success(ReplaceSeat(room, seat with { UserId = null!, DisplayName = "", Reserved = false, Connected = false }));
            }
            // After the start the seat is forfeited: it stays funded and is marked departed.
            return GaltarexResponse<GaltarexRoom>.Success(ReplaceSeat(room, seat with { Departed = true, Connected = false }));
        }
    }

    // ---- relay ----------------------------------------------------------------------------

    /// <summary>Takes a ticket once and opens a relay connection offer for the room's worker.</summary>
    public RelayConnection? OpenRelay(string environment, string ticket)
    {
        lock (_gate)
        {
            if (!_tickets.Remove(ticket, out Ticket? entry) || entry.Environment != environment || entry.Expires <= DateTimeOffset.UtcNow
                || !_rooms.TryGetValue(entry.RoomId, out Room? room) || room.Value.State is not (GaltarexRoomState.Spawning or GaltarexRoomState.Lobby or GaltarexRoomState.Running))
                return null;
            var offer = new GaltarexRelayOffer(Guid.NewGuid(), entry.RoomId, entry.SeatId, DateTimeOffset.UtcNow.AddSeconds(30));
            var connection = new RelayConnection(offer, entry, room.WorkerId) { Early = room.Value.State == GaltarexRoomState.Spawning };
            _connections[offer.ConnectionId] = connection;
            return connection;
        }
    }

    /// <summary>Hands an offered connection to the worker it was offered to, once.</summary>
    public RelayConnection? ClaimRelay(string workerId, Guid connectionId)
    {
        lock (_gate)
        {
            if (!_connections.TryGetValue(connectionId, out RelayConnection? connection) || connection.WorkerId != workerId
                || connection.Claimed || connection.Offer.ExpiresUtc <= DateTimeOffset.UtcNow) return null;
            connection.Claimed = true;
            return connection;
        }
    }

    public void CloseRelay(RelayConnection connection)
    {
        lock (_gate) _connections.Remove(connection.Offer.ConnectionId);
    }

    public void MarkConnected(RelayConnection connection, bool connected)
    {
        lock (_gate)
        {
            if (_rooms.TryGetValue(connection.Offer.RoomId, out Room? room)
                && room.Value.Seats.FirstOrDefault(seat => seat.Id == connection.Offer.SeatId) is { } seat && seat.Connected != connected)
                ReplaceSeat(room, seat with { Connected = connected });
        }
    }

    /// <summary>The seat the platform vouches for on the worker's socket; cross-play tickets carry the worker's bridge grant.</summary>
    public GaltarexVerifiedSeat VerifiedSeat(RelayConnection connection)
    {
        Ticket ticket = connection.Ticket;
        DateTimeOffset expires = DateTimeOffset.UtcNow.AddSeconds(45);
        var seat = new GaltarexVerifiedSeat(ticket.TicketId, ticket.RoomId, ticket.SeatId, ticket.Environment, ticket.UserId,
            ticket.DisplayName, ticket.Role, expires, ticket.Release);
        return ticket.ClientKind == "galtarex" ? seat : seat with
        {
            BridgeGrant = new GaltarexBridgeGrant(connection.WorkerId, new GaltarexBridgeBinding(ticket.Environment, ticket.RoomId,
                ticket.SeatId, ticket.TicketId, ticket.UserId, ticket.Role, ticket.Release, expires)),
        };
    }

    // ---- helpers --------------------------------------------------------------------------

    private static bool Terminal(GaltarexRoomState state) => state is GaltarexRoomState.Completed or GaltarexRoomState.Refunded
        or GaltarexRoomState.Failed or GaltarexRoomState.Dead or GaltarexRoomState.Settled or GaltarexRoomState.Aborted;

    private void Refund(Room room)
    {
        foreach ((Guid seatId, int amount) in room.Reserved)
            if (room.Value.Seats.FirstOrDefault(seat => seat.Id == seatId)?.UserId is { } userId) Book(userId, amount);
        room.Reserved.Clear();
    }

    private GaltarexRoom ReplaceSeat(Room room, GaltarexSeat seat) =>
        Update(room, room.Value with { Seats = [.. room.Value.Seats.Select(value => value.Id == seat.Id ? seat : value)] });

    private static GaltarexRoom Update(Room room, GaltarexRoom value) => room.Value = value with { Revision = room.Value.Revision + 1 };
}
