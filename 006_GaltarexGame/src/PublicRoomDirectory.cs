/*
 * Keeps the public room list for the selected environment and handles creating, joining and
 * ticketing rooms through the account service. RequestListing starts at most one background
 * RefreshAsync at a time. That refresh sends any queued create, fetches the scenario catalog and
 * room list together, and posts its state changes to the dispatcher that Pump drains. CreateRoom
 * only validates and queues a request for that refresh; AdmitAsync calls the server directly,
 * using the release stored by the last compatible refresh.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using TalvoVia;
using Talnodor.Platform.Sdk.Galtarex;
using Galtarex.Accounts;
using Galtarex.Contracts;
using Galtarex.Match;
using Galtarex.Net;

namespace Galtarex.Game;

public sealed partial class PublicRoomDirectory : IRoomDirectory, IDisposable
{
    private readonly AccountService df;
    private readonly MainThreadDispatcher dispatcher = new();
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// One join request per room, so a retry on unchanged terms resends the same request id.
    /// </summary>
    private readonly Dictionary<Guid, GaltarexJoinRoomRequest> joins = new();
    private GaltarexScenario[] scenarios = [];
    private GaltarexReleaseIdentity? release;
    private GaltarexCreateRoomRequest? pendingCreate;
    /// <summary>
    /// Non-null marks the pending create cancelled: RefreshAsync then neither sends it nor
    /// publishes its room.
    /// </summary>
    private string? cancelCreation;
    /// <summary>
    /// 0 when idle, 1 while a refresh runs; changed only through Interlocked.
    /// </summary>
    private int refreshing;

    public PublicRoomDirectory(AccountService accounts)
    {
        df = accounts;
        Rooms = [];
        LastRefusal = [];
    }

    public string Host => new Uri(df.DeviceCodeUrl).Host;

    public void Connect() => RequestListing();

    public void Pump() => dispatcher.Drain();

    public void ClearRefusal() => LastRefusal = [];

    public void ConsumeCreatedRoom() => CreatedRoom = null;

    public void Dispose() => stopping.Cancel();

    public void CancelPendingCreation()
    {
        // Does nothing without a pending create; repeated calls keep the first marker.
        if (pendingCreate is not null && cancelCreation is null)
            cancelCreation = Guid.NewGuid().ToString("D");
    }

    public bool RequestListing()
    {
        // Returns false once disposed or while a refresh is running; otherwise it claims the flag
        // by swapping 0 to 1, and the refresh's finally block resets it.
        if (stopping.IsCancellationRequested ||
            Interlocked.CompareExchange(ref refreshing, 1, 0) != 0)
            return false;
        _ = RefreshAsync();
        return true;
    }

    private async Task RefreshAsync()
    {
        try
        {
            // The identity stays local until the compatibility check passes, so a rejected
            // identity is never stored.
            GaltarexReleaseIdentity offered = dispatcher.Invoke(ReleaseIdentity.Create);
            GaltarexRoom? created = null;
            // A create refused by the server ends the refresh through Refuse, leaving the previous
            // listing in place.
            if (pendingCreate is { } request && cancelCreation is null)
            {
                GaltarexResponse<GaltarexRoom> response = await df.Matches.CreateAsync(
                    request, stopping.Token).ConfigureAwait(false);
                if (!response.IsSuccess)
                {
                    await dispatcher.InvokeAsync(() => Refuse(response.Error));
                    return;
                }
                created = response.Value;
            }
            Task<GaltarexResponse<GaltarexScenario[]>> published = df.Matches.ScenariosAsync(stopping.Token);
            Task<GaltarexResponse<GaltarexRoom[]>> listed = df.Matches.RoomsAsync(stopping.Token);
            await Task.WhenAll(published, listed).ConfigureAwait(false);
            GaltarexResponse<GaltarexScenario[]> catalog = await published.ConfigureAwait(false);
            GaltarexResponse<GaltarexRoom[]> listing = await listed.ConfigureAwait(false);
            // Compatibility is checked only when both calls succeed; a failed listing still
            // commits below with IdentityVerified false.
            if (catalog.IsSuccess && listing.IsSuccess && !Compatible(offered))
            {
                await dispatcher.InvokeAsync(Reject);
                return;
            }
            await dispatcher.InvokeAsync(() =>
            {
                release = offered;
                // Empty when the catalog value is null, so Describe falls back to scenario ids.
                scenarios = catalog.Value ?? [];
                IdentityVerified = listing.IsSuccess;
                Phase = ConnectionPhase.Connected;
                Failure = null;
                StatusLine = listing.IsSuccess
                    ? $"Public {df.Environment} rooms; verified accounts only."
                    : "Sign in with a verified Talnodor account to browse public rooms.";
                Rooms = [.. (listing.Value ?? []).Select(Describe)];
                ListingVersion++;
                // A create cancelled while in flight is not published.
                if (created is not null && cancelCreation is null)
                {
                    CreatedRoom = Describe(created);
                    pendingCreate = null;
                }
            });
        }
        catch when (stopping.IsCancellationRequested)
        {
        }
        finally
        {
            Interlocked.Exchange(ref refreshing, 0);
        }
    }

    public bool CreateRoom(RoomCreateSpec spec)
    {
        ClearRefusal();
        // Creation needs a verified release and a signed-in user from a successful refresh;
        // otherwise it returns false with no refusal recorded, since ClearRefusal ran first.
        if (release is null || !IdentityVerified ||
            df.Snapshot.Identity.TalnodorUserId is not { } creator) return false;
        // A queued create is resent, with the same request id, by another refresh rather than
        // replaced.
        if (pendingCreate is not null)
        {
            RequestListing();
            return true;
        }
        // The scenario is matched by name locally, then by id and revision among the published
        // scenarios; SingleOrDefault throws on duplicates.
        ScenarioCatalogEntry? entry = ScenarioLoader.Catalog().Entries
            .SingleOrDefault(value => value.Name == spec.ScenarioName);
        GaltarexScenario? wire = entry is null ? null : scenarios
            .SingleOrDefault(value => value.Id == entry.Scenario.Id &&
                value.Revision == entry.Scenario.Revision);
        // The local file must hash to the published lowercase hex SHA-256; pot must be 0 to 1000
        // and fee 0 to 100 inclusive, so a fee of 101 is refused.
        if (entry is null || wire is null ||
            Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(entry.Path))) != wire.Sha256 ||
            spec.Pot is < 0 or > 1000 || spec.EntryFee is < 0 or > 100)
        {
            Refuse(new GaltarexError("scenario_or_price_invalid",
                "This scenario or price is unavailable."));
            return false;
        }
        // Blank means every challenger slot is open, e.g. 3 slots give open,open,open.
        string[] seats = string.IsNullOrWhiteSpace(spec.Seats)
            ? [.. Enumerable.Repeat("open", wire.ChallengerSlots)]
            : spec.Seats.Split(',');
        // Entries are not trimmed or case-folded: open,bot passes, but open, bot fails on the
        // leading space.
        if (seats.Any(seat => seat is not ("open" or "bot")))
        {
            Refuse(new GaltarexError("scenario_equipment_required",
                "Public bots use the scenario's characters and equipment."));
            return false;
        }
        pendingCreate = new GaltarexCreateRoomRequest(Guid.NewGuid(),
            string.IsNullOrWhiteSpace(spec.RoomName) ? wire.Name : spec.RoomName,
            wire.Id, wire.Revision, wire.Sha256, creator,
            (int)spec.Pot, spec.EntryFee, seats, release, false);
        RequestListing();
        return true;
    }

    public async Task<GaltarexResponse<GaltarexAdmissionTicket>> AdmitAsync(RoomDescriptor descriptor,
        string role, bool acceptedForfeiture, CancellationToken cancellationToken)
    {
        // Captured once, so every call and check below uses one identity even if a refresh
        // replaces the field meanwhile.
        GaltarexReleaseIdentity? offered = release;
        if (offered is null)
            return GaltarexResponse<GaltarexAdmissionTicket>.Refused("public_release_unverified",
                "Refresh and verify the selected public environment before joining.");
        if (!Guid.TryParse(descriptor.RoomId, out Guid room) ||
            df.Snapshot.Identity.TalnodorUserId is not { } user)
            return GaltarexResponse<GaltarexAdmissionTicket>.Refused("sign_in_required",
                "Sign in with a verified account.");
        // Challengers first reserve a seat with a join; other roles go straight to the ticket.
        if (role == "challenger")
        {
            // One join request is kept per room, so retries on the same fee and forfeiture resend the
            // same Guid; other terms replace it with a fresh request.
            if (!joins.TryGetValue(room, out GaltarexJoinRoomRequest? request) ||
                request.AcceptedEntryFee != descriptor.EntryFee || request.AcceptedForfeiture != acceptedForfeiture)
                joins[room] = request = new GaltarexJoinRoomRequest(Guid.NewGuid(), user,
                    offered, descriptor.EntryFee, acceptedForfeiture);
            GaltarexResponse<GaltarexRoom> joined = await df.Matches.JoinAsync(
                room, request, cancellationToken).ConfigureAwait(false);
            if (!joined.IsSuccess)
                return new GaltarexResponse<GaltarexAdmissionTicket>(null, joined.Error);
            GaltarexRoom? admitted = joined.Value;
            // The joined room must match the requested id, this environment and the captured
            // release.
            if (admitted is null || admitted.Id != room ||
                admitted.Environment != df.Environment ||
                !GaltarexContractRules.SameRelease(admitted.Release, offered))
                return GaltarexResponse<GaltarexAdmissionTicket>.Refused("admission_incompatible",
                    "The room reservation does not match the selected environment and release.");
            // A spawning room means the reservation is unsettled, so the caller retries instead of
            // requesting a ticket.
            if (admitted?.State is GaltarexRoomState.Spawning)
                return GaltarexResponse<GaltarexAdmissionTicket>.Refused("reservation_pending",
                    "Your reservation is being reconciled. Retry this room.");
        }
        GaltarexResponse<GaltarexAdmissionTicket> ticket = await df.Matches.TicketAsync(room,
            new GaltarexTicketRequest(role, offered), cancellationToken).ConfigureAwait(false);
        if (!ticket.IsSuccess) return ticket;
        GaltarexAdmissionTicket? issued = ticket.Value;
        // The ticket is accepted only if it names this room, environment and role, has a non-empty
        // seat, is unexpired and carries the captured release. The last check refuses it when a
        // refresh changed or cleared the directory's release during the awaits.
        return (issued is null || issued.RoomId != room ||
            issued.Environment != df.Environment || issued.Role != role ||
            issued.SeatId == Guid.Empty || issued.ExpiresUtc <= DateTimeOffset.UtcNow ||
            !GaltarexContractRules.SameRelease(issued.Release, offered) ||
            !GaltarexContractRules.SameRelease(release, offered))
            ? GaltarexResponse<GaltarexAdmissionTicket>.Refused("admission_incompatible",
                "The admission ticket does not match the selected room, environment and release. Refresh before retrying.")
            : ticket;
    }

    private RoomDescriptor Describe(GaltarexRoom room)
    {
        // Scenarios missing from the catalog show the raw id and zero waves.
        GaltarexScenario? package = scenarios.SingleOrDefault(value =>
            value.Id == room.ScenarioId && value.Revision == room.ScenarioRevision);
        // E.g. master (user, connected), challenger (user), challenger (bot) and challenger
        // (empty) give SeatCount 3, OpenSeats 1, BotSeats 1, HumansSeated 2 and MasterSeated true;
        // unknown states read as finished.
        RoomDescriptor descriptor = new()
        {
            ServerOwned = true,
            RoomId = room.Id.ToString("D"),
            RoomName = room.Name,
            ScenarioId = room.ScenarioId,
            ScenarioRevision = room.ScenarioRevision,
            ScenarioName = package?.Name ?? room.ScenarioId,
            WaveCount = package?.WaveCount ?? 0,
            State = room.State switch
            {
                GaltarexRoomState.Lobby => "lobby",
                GaltarexRoomState.Spawning => "spawning",
                GaltarexRoomState.Running => "running",
                GaltarexRoomState.Dead => "dead",
                _ => "finished"
            },
            SeatCount = room.Seats.Count(seat => seat.Role == "challenger"),
            OpenSeats = room.Seats.Count(seat => seat.Role == "challenger" &&
                seat.UserId is null && !seat.Bot),
            BotSeats = room.Seats.Count(seat => seat.Bot),
            HumansSeated = room.Seats.Count(seat => seat.UserId is not null),
            Players = [.. room.Seats.Where(seat => seat.UserId is not null).Select(seat => seat.DisplayName)],
            MasterSeated = room.Seats.Any(seat => seat.Role == "master" && seat.Connected),
            Pot = room.MasterStake,
            EntryFee = room.EntryFee
        };
        return descriptor;
    }

    private static bool Compatible(GaltarexReleaseIdentity offered)
    {
        MatchIdentity packaged = MatchIdentity.Load(AppContext.BaseDirectory);
        using JsonDocument manifest = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(
            AppContext.BaseDirectory, "GameData", "Phase1", "content-manifest.json")));
        // The installed SDK, simulation, content and protocol values are swapped into a copy of
        // offered, and the copy is compared to offered. The result is true only when those fields
        // already agree, as far as SameRelease compares them; GetProperty throws if the manifest
        // lacks protocolVersion.
        return GaltarexContractRules.SameRelease(offered, offered with
        {
            SdkVersion = packaged.SdkVersion,
            SimulationToken = MatchSimulation.SimCoreToken,
            ContentHash = packaged.ContentHash,
            ContentSchemaVersion = packaged.ContentSchemaVersion,
            ContentProtocolVersion = manifest.RootElement.GetProperty("protocolVersion").GetInt32()
        });
    }

    private void Refuse(GaltarexError? error)
    {
        // Dropping the pending create lets the next CreateRoom build a new request.
        pendingCreate = null;
        cancelCreation = null;
        LastRefusal = [new JoinIssue { Code = error?.Code ?? "public_unavailable",
            Message = error?.Message ?? "Public rooms are unavailable.",
            FixHint = "Check your account and room status before retrying." }];
    }

    private void Fail(string message)
    {
        // Clearing release and verification makes CreateRoom fail and AdmitAsync refuse until a
        // refresh commits.
        Phase = ConnectionPhase.Failed;
        Failure = message;
        IdentityVerified = false;
        release = null;
        Rooms = [];
        // Bumped here and on each committed refresh, so it changes whenever Rooms is replaced.
        ListingVersion++;
    }

    private void Unavailable() => Fail("Public matches are unavailable or require a client update for the selected environment.");

    private bool ForeignEnvironment(GaltarexRoom room) => room.Environment != df.Environment;

    private void ClearMatch()
    {
        pendingCreate = null;
        cancelCreation = null;
        StatusLine = "Room cancelled; reservations refunded.";
    }

    private void Reject() => Fail("The installed public release could not be verified for the selected environment.");
}
