/*
 * Runs one worker's public battlefield rooms: the constructor validates the configuration, claims
 * a per-environment state directory through an exclusive lock file, and builds a BattlefieldServer
 * whose room processes get their bootstrap from the shared bootstraps map by room id. RunAsync
 * keeps that server's supervisor running while it polls the platform every five seconds, and on
 * shutdown it waits for the supervisor and then every relay tunnel. Each tunnel joins a platform
 * relay WebSocket to a room's loopback TCP port, sending an admission header first, then bridging
 * through an Aldeto peer or copying raw bytes. Finished matches are read from the room's outcome
 * file, checked against the assignment and the journal hash, and reported to the platform as a
 * settlement or an abort. Avatar imports are validated, gated per room and forwarded as control
 * commands, and the server's acknowledgements are queued through an event handler.
 */
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Talnodor.Platform.Sdk.Galtarex;
using Galtarex.Host.Serve;
using Galtarex.Net;
using Talnodor.Aldeto.Bridge;
using Galtarex.Bridge;
using WmBridge = Galtarex.Bridge;
using Galtarex.Host;
using Galtarex.Match;

namespace Galtarex.Host.Battlefield;

public sealed partial class PublicBattlefieldWorker : IDisposable
{
    /// <summary>
    /// The constructor bounds maximumRooms to 1..8, and it also caps the acknowledgement queue at
    /// four entries per room.
    /// </summary>
    private readonly string environment, workerId; private readonly int maximumRooms;
    private readonly GaltarexReleaseIdentity release;
    private readonly PublicWorkerClient platform;
    private readonly Func<bool> resourceReady;
    private readonly BattlefieldServer battlefield;
    /// <summary>
    /// Keyed by room id; the process gateway parses the room's string id and indexes this map, so a
    /// room started without an entry here gets KeyNotFoundException.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PublicRoomBootstrap> bootstraps = new();
    /// <summary>
    /// RunAsync awaits all of these only after the supervisor has stopped.
    /// </summary>
    private readonly Dictionary<Guid, Task> tunnels = new();
    private readonly HashSet<Guid> starts = [];
    private readonly string stateDirectory;
    /// <summary>
    /// Held open with FileShare.None for the worker's lifetime, so any other open of the same
    /// workerId lock file fails until Dispose releases it.
    /// </summary>
    private readonly FileStream ownership;
    /// <summary>
    /// Cleared when the platform rejects a delivered outcome without reporting a settled or aborted
    /// room.
    /// </summary>
    private bool recoveryHealthy = true;
    private bool scenariosPublished; private readonly string? peerSecret; private readonly int bridgeHealthPort;
    private readonly Func<GaltarexRoom, GaltarexLoadoutPolicyBinding?>? resolvePolicy;
    private readonly IGaltarexTransferAuthority? transferAuthority;
    private readonly int supportedAvatarPayloadSchemaVersion;
    /// <summary>
    /// One gate per room, created on the first accepted import request and reused for later ones.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PublicImportStartGate> importStarts = new();
    /// <summary>
    /// Filled by the ImportAcknowledged handler, capped at maximumRooms * 4 entries.
    /// </summary>
    private readonly ConcurrentQueue<(Guid RoomId, PublicImportAcknowledgement Acknowledgement)> importAcknowledgements = new();

    public PublicBattlefieldWorker(string environment, string workerId, int maximumRooms, GaltarexReleaseIdentity release,
        PublicWorkerClient platform, Func<bool> resourceReady, string stateDirectory, string? executablePath = null, string? peerSecret = null, int bridgeHealthPort = 0, Func<GaltarexRoom, GaltarexLoadoutPolicyBinding?>? resolvePolicy = null, IGaltarexTransferAuthority? transferAuthority = null, int supportedAvatarPayloadSchemaVersion = 0)
    {
        // Any failed check throws before a directory, lock file or server is created.
        if (!GaltarexEnvironment.IsValid(environment) || maximumRooms is < 1 or > 8 || !GaltarexContractRules.SameRelease(release, release))
        {
            throw new ArgumentException("Invalid public battlefield configuration.");
        }
        this.environment = environment; this.workerId = workerId; this.maximumRooms = maximumRooms; this.release = release;
        this.platform = platform; this.resourceReady = resourceReady; this.peerSecret = peerSecret;
        this.bridgeHealthPort = bridgeHealthPort;
        this.resolvePolicy = resolvePolicy;
        this.transferAuthority = transferAuthority;
        this.supportedAvatarPayloadSchemaVersion = supportedAvatarPayloadSchemaVersion;
        if (!Path.IsPathFullyQualified(stateDirectory))
        {
            throw new ArgumentException("Worker state requires a private absolute directory.", nameof(stateDirectory));
        }
        // State is separated per environment under the given absolute root.
        this.stateDirectory = Path.Combine(stateDirectory, environment);
        Directory.CreateDirectory(this.stateDirectory);
        // Walks from the state directory up to the filesystem root and rejects the path if any
        // ancestor is a reparse point such as a symlink or junction.
        for (DirectoryInfo? directory = new(this.stateDirectory); directory is not null; directory = directory.Parent)
        {
            if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new IOException("Worker state cannot use a linked directory.");
            }
        }
        // Opening with FileShare.None fails with an IOException if another process already holds
        // this worker's lock file.
        ownership = new FileStream(Path.Combine(this.stateDirectory, $"{workerId}.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Port 0 lets the system pick a free port, and the room cap matches this worker's maximum.
        battlefield = new BattlefieldServer(new BattlefieldOptions { Port = 0, MaxRooms = maximumRooms, ManagedOnly = true },
            new RoomProcessGateway(executablePath, id => bootstraps[Guid.Parse(id)]));
        // With maximumRooms 2, up to 8 acknowledgements can wait in the queue; once it is full, a
        // further acknowledgement is dropped and that room's import gate is refused instead.
        battlefield.ImportAcknowledged += (roomId, acknowledgement) =>
        {
            if (importAcknowledgements.Count < maximumRooms * 4) { importAcknowledgements.Enqueue((roomId, acknowledgement)); }
            else if (importStarts.TryGetValue(roomId, out PublicImportStartGate? gate)) { gate.Refuse(); }
        };
    }
    public bool Draining { get; set; }

    public async Task<bool> QueueAvatarImportAsync(Guid roomId, PublicAvatarImportRequest request, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The `with` expression builds a new request record, so the caller's object stays
        // untouched; a null payload becomes an empty array.
        PublicAvatarImportRequest copy = request with { Payload = request.Payload?.ToArray() ?? [] };
        // Returns false unless the room has a bootstrap with an mmo-loadout policy, a transfer
        // authority exists, the import id is not empty, and the transfer is valid and bound to
        // this room, environment and release with a payload valid for the supported schema
        // version.
        if (!bootstraps.TryGetValue(roomId, out PublicRoomBootstrap? currentBundle) || currentBundle.LoadoutPolicy?.Kind != "mmo-loadout"
            || transferAuthority is null || copy.ImportId == Guid.Empty || !GaltarexTransferRules.ValidTransfer(copy.Binding?.Transfer, currentBundle.LoadoutPolicy)
            || copy.Binding!.Transfer.RoomId != roomId || copy.Binding.Transfer.Environment != environment || !GaltarexContractRules.SameRelease(copy.Binding.Transfer.Release, release)
            || !GaltarexTransferRules.ValidPayload(copy.Binding.Transfer.ExportRef, copy.Payload, supportedAvatarPayloadSchemaVersion))
        {
            return false;
        }
        IReadOnlyList<RoomDescriptor> snapshots = await battlefield.SnapshotAsync(token);
        // Imports are accepted only while the room's snapshot shows the lobby state; a missing
        // room yields null, which also fails the check.
        if (snapshots.SingleOrDefault(room => room.RoomId == roomId.ToString("D"))?.State != "lobby")
        {
            return false;
        }
        PublicRoomCommand command = new("import", [], 0) { Import = copy };
        // The serialized command must fit on one private control line, or it is never sent.
        if (!GaltarexTransferRules.FitsPrivateControlLine(JsonSerializer.Serialize(command, PublicRoomControl.Json)))
        {
            return false;
        }
        PublicImportStartGate gate = importStarts.GetOrAdd(roomId, _ => new(roomId, currentBundle.ChildExecutionId, currentBundle.LoadoutPolicy, transferAuthority));
        // A gate that rejects this import id and binding leaves the room untouched, with nothing
        // sent.
        if (!gate.TryExpect(copy.ImportId, copy.Binding, 1))
        {
            return false;
        }
        // If the room does not take the command, the gate is refused so it does not keep expecting
        // this import.
        if (await battlefield.ControlManagedAsync(roomId, command, token)) { return true; }
        gate.Refuse();
        return false;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        using CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The supervisor starts before the first poll and shares the linked token, so cancelling
        // stop ends both.
        Task supervisor = battlefield.RunAsync(stop.Token);
        try
        {
            while (!stop.IsCancellationRequested)
            {
                // Errors of the listed types are logged as warnings and retried after the
                // five-second delay; cancellation caused by stop leaves the loop, and other
                // exception types propagate after the finally block runs.
                try { await PollAsync(stop.Token); }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
                catch (Exception ex) when (ex is IOException or HttpRequestException or JsonException or InvalidOperationException or OperationCanceledException)
                {
                    LoggingBootstrap.Warn($"Public worker control is unavailable ({ex.GetType().Name}).");
                }
                await Task.Delay(TimeSpan.FromSeconds(5), stop.Token);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        finally
        {
            // The order matters: cancel first, let the supervisor finish, and only then wait on
            // tunnels, which may still be using room ports.
            await stop.CancelAsync();
            await supervisor;
            await Task.WhenAll(tunnels.Values);
        }
    }

    private static bool PersistImportAcknowledgement(PublicRoomBootstrap bootstrap, PublicImportAcknowledgement acknowledgement)
    {
        // Without an evidence directory nothing is written, and false is returned.
        if (bootstrap.EvidenceDirectory is null)
        {
            return false;
        }
        // The file name joins the child execution id and the import id, so each import of each
        // room process has one target file.
        string target = Path.Combine(bootstrap.EvidenceDirectory, $"import-{bootstrap.ChildExecutionId:D}-{acknowledgement.ImportId:D}.json");
        string value = JsonSerializer.Serialize(acknowledgement, PublicRoomControl.Json);
        // Re-persisting is idempotent: an existing file counts as success only if its content is
        // byte-for-byte the same serialized value.
        if (File.Exists(target)) { return File.ReadAllText(target) == value; }
        // A random pending name plus FileMode.CreateNew keeps concurrent writers from sharing a
        // temporary file.
        string pending = target + "." + Guid.NewGuid().ToString("N") + ".pending";
        using (FileStream file = new(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            file.Write(bytes);
            // The data reaches disk before the move, so the target name only ever appears with
            // complete content.
            file.Flush(flushToDisk: true);
        }
        // This File.Move overload does not overwrite, so it throws if the target appeared after
        // the existence check.
        File.Move(pending, target);
        return true;
    }

    private async Task TunnelAsync(GaltarexRelayOffer offer, int port, PublicRoomBootstrap bootstrap,
        CancellationToken cancellationToken)
    {
        try
        {
            if (bootstrap.LoadoutPolicy?.Kind == "mmo-loadout")
            {
                throw new IOException("The authoritative V2 export/admission tunnel adapter is not installed.");
            }
            (ClientWebSocket socket, GaltarexVerifiedSeat seat) = await platform.ConnectAsync(offer, cancellationToken);
            using (socket)
            {
                // The relay's seat must carry this worker's release, or the connection ends before
                // the room port is touched.
                if (!GaltarexContractRules.SameRelease(release, seat.Release))
                {
                    throw new IOException("Incompatible relay assertion.");
                }
                using TcpClient tcp = new();
                // Each room listens only on loopback at the port passed in.
                await tcp.ConnectAsync(IPAddress.Loopback, port, cancellationToken);
                await using NetworkStream host = tcp.GetStream();
                PublicAdmissionGate gate = new(environment, offer.RoomId, release, bootstrap.RoomSecret);
                // The encoded admission header is the first thing the room receives, ahead of any
                // relay bytes.
                await host.WriteAsync(gate.Encode(seat), cancellationToken);
                await using GaltarexBinaryWebSocketStream wire = new(socket);
                if (seat.BridgeGrant is not null)
                {
                    // A bridge grant is used only when the peer secret is at least 32 characters
                    // and the grant names this worker and matches the seat's user, seat and role
                    // as well as this environment, room and release.
                    if (peerSecret is null || peerSecret.Length < 32
                        || seat.BridgeGrant.WorkerId != workerId
                        || seat.BridgeGrant.Binding.UserId != seat.UserId || seat.BridgeGrant.Binding.Environment != environment
                        || seat.BridgeGrant.Binding.RoomId != offer.RoomId || seat.BridgeGrant.Binding.SeatId != seat.SeatId
                        || seat.BridgeGrant.Binding.Role != seat.Role
                        || !GaltarexContractRules.SameRelease(seat.BridgeGrant.Binding.Release, release))
                    {
                        throw new IOException("The cross-play worker binding is unavailable or invalid.");
                    }
                    // The peer's stream factory returns the existing relay wire rather than
                    // opening a new connection.
                    AldetoPeerConnection peer = new(new AldetoBridgeOptions
                    {
                        Host = "relay",
                        Kid = workerId,
                        Secret = peerSecret,
                        InstanceType = "galtarex",
                        ContentHash = release.ContentHash,
                        Capabilities = ["galtarex.match.v1"],
                        HandshakeExtra = new Dictionary<string, JsonElement>
                        {
                            ["galtarex"] =
                                JsonSerializer.SerializeToElement(seat.BridgeGrant, PublicRoomControl.Json)
                        }
                    }, null, _ => Task.FromResult<Stream>(wire));
                    // The bridged session handles all traffic itself, so the raw copy below is
                    // skipped.
                    await PublicMatchBridgeTunnel.RunAsync(host, new WmBridge.AldetoPeerLink(peer),
                        seat.BridgeGrant.Binding, cancellationToken);
                    return;
                }
                using CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Without a bridge grant, bytes are copied both ways with 16 KiB buffers.
                Task inbound = wire.CopyToAsync(host, 16 * 1024, stop.Token), outbound = host.CopyToAsync(wire, 16 * 1024, stop.Token);
                // Whichever direction finishes first ends the session.
                try { await Task.WhenAny(inbound, outbound); }
                finally
                {
                    await stop.CancelAsync();
                    socket.Abort();
                    tcp.Close();
                    // Cancelling and closing both ends stops the other copy, and its expected
                    // shutdown exceptions are ignored so that only the session end is awaited.
                    try { await Task.WhenAll(inbound, outbound); } catch (Exception ex) when (ex is IOException or OperationCanceledException or WebSocketException or ObjectDisposedException) { }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException
            or WebSocketException or SocketException or JsonException or ArgumentException)
        {
            // Listed failures end this tunnel quietly with an info log, so they do not fault the
            // task awaited at shutdown.
            LoggingBootstrap.Info($"Public relay connection ended ({ex.GetType().Name}).");
        }
    }

    /// <summary>
    /// Returns false only when no outcome file exists yet; once one exists it either throws on
    /// invalid data or returns true after the platform call, whatever the platform answered.
    /// </summary>
    private async Task<bool> DeliverOutcomeAsync(GaltarexWorkerAssignment assignment, CancellationToken cancellationToken)
    {
        string directory = Path.Combine(stateDirectory, assignment.Room.Id.ToString("D"));
        string path = Path.Combine(directory, "outcome.json");
        if (!File.Exists(path))
        {
            return false;
        }
        // Outcome files above 16 KiB are rejected before being read.
        if (new FileInfo(path).Length > 16 * 1024)
        {
            throw new IOException("Invalid public outcome size.");
        }
        byte[] bytes = await File.ReadAllBytesAsync(path, cancellationToken);
        PublicMatchResult? result = JsonSerializer.Deserialize<PublicMatchResult>(bytes, PublicRoomControl.Json);
        // Room id, environment, scenario hash and release must all match the assignment and this
        // worker.
        if (result is null || result.RoomId != assignment.Room.Id || result.Environment != environment
            || result.ScenarioHash != assignment.Room.ScenarioHash
            || !GaltarexContractRules.SameRelease(result.Release, release))
        {
            throw new IOException("Public outcome identity does not match its assignment.");
        }
        // A missing journal throws FileNotFoundException, which is an IOException.
        await using FileStream journal = File.OpenRead(Path.Combine(directory, "journal.jsonl"));
        // The journal's lowercase hex SHA-256 must equal the evidence hash in the outcome, and the
        // journal must not exceed the evidence size cap.
        if (journal.Length > PublicMatchEvidence.MaximumBytes
            || Convert.ToHexStringLower(await SHA256.HashDataAsync(journal, cancellationToken)) != result.EvidenceHash)
        {
            throw new IOException("Public match evidence integrity failed.");
        }
        // An "aborted" outcome is sent as a worker abort; any other outcome becomes a settlement
        // request with a decision identity built from sequence 0.
        GaltarexResponse<GaltarexRoom> response = result.Outcome == "aborted"
            ? await platform.AbortAsync(new GaltarexWorkerAbort(result.RoomId, environment, release,
                "host_aborted", result.EvidenceHash), cancellationToken)
            : await platform.ResultAsync(new GaltarexSettlementRequest(GaltarexOperationIdentity.Decision(environment, result.RoomId, 0),
                result.RoomId, 0, environment,
                result.Outcome, result.ScenarioHash, release, result.EvidenceHash, result.FinalTick, result.FundedPot,
                result.Awards.Select(award =>
                {
                    // Single throws unless exactly one participant has the award's seat and user,
                    // so an award for an unknown seat stops delivery.
                    GaltarexWorkerParticipant participant = assignment.Participants.Single(value =>
                        value.SeatId == award.SeatId && value.UserId == award.UserId);
                    return new GaltarexAward(award.SeatId, participant.UserId, participant.CharacterId, award.Amount);
                }).ToArray(),
                result.MasterReturn, 0, 0), cancellationToken);
        // The acknowledgement is recorded only when the platform reports the room as settled or
        // aborted, and it is written once.
        if (response.Value?.State is GaltarexRoomState.Settled or GaltarexRoomState.Aborted)
        {
            string recovery = Path.Combine(directory, "acknowledged.json");
            if (!File.Exists(recovery))
            {
                // The fixed pending name with FileMode.Create overwrites any leftover from an
                // earlier interrupted write.
                string pending = recovery + ".pending";
                await using (FileStream output = new(pending, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await JsonSerializer.SerializeAsync(output, new
                    {
                        result.RoomId,
                        result.Environment,
                        EvidenceHash = result.EvidenceHash,
                        response.Value!.State
                    }, PublicRoomControl.Json, cancellationToken);
                    output.Flush(flushToDisk: true);
                }
                File.Move(pending, recovery);
            }
        }
        else if (!response.IsSuccess)
        {
            recoveryHealthy = false;
        }
        return true;
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the given bytes.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Disposing the lock stream releases the lock file for another worker process.
    /// </summary>
    public void Dispose() { battlefield.Dispose(); ownership.Dispose(); }
}
