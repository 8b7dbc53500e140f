/*
 * Lists public rooms, stages room creation and obtains admission tickets for a signed-in account
 * through the account service's match client. RequestListing starts an asynchronous refresh only
 * when an interlocked flag shows none is running. Pump drains the dispatcher queue on the calling
 * thread. CreateRoom validates the request, stores it as pending, and asks for a listing. Refuse
 * and MarkCreationCancelled clear the pending request and its cancel id. Phase, Rooms, LastRefusal
 * and the other properties expose the resulting state to callers.
 */
using TalvoVia;
using System.Text.Json;
using Galtarex.Contracts;
using Galtarex.Accounts;
using Galtarex.Match;
using Galtarex.Net;
using Talnodor.Platform.Sdk.Galtarex;

namespace Galtarex.Game;

public sealed partial class PublicRoomDirectory(AccountService accounts) : IRoomDirectory, IDisposable
{
    private AccountService _accounts = accounts;
    private readonly MainThreadDispatcher _dispatcher = new();
    /// <summary>
    /// Cancelled by Dispose; after that RequestListing never starts another refresh.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// While this is set, further CreateRoom calls only request a listing instead of staging a
    /// second room.
    /// </summary>
    private GaltarexCreateRoomRequest? _pendingCreate;
    private string? _cancelCreation;
    /// <summary>
    /// 0 when idle and 1 once a refresh has been started; it is swapped atomically in
    /// RequestListing.
    /// </summary>
    private int _refreshing;
    /// <summary>
    /// Join intents keyed by room id, so that a retry can reuse the same intent id.
    /// </summary>
    private readonly Dictionary<Guid,GaltarexJoinRoomRequest> _joins = [];
    private GaltarexScenario[] _scenarios = Array.Empty<GaltarexScenario>();
    private GaltarexReleaseIdentity? _release;

    public ConnectionPhase Phase { get; private set; }
    public string? Failure { get; private set; }
    public string? StatusLine { get; private set; }
    public IReadOnlyList<RoomDescriptor> Rooms { get; private set; } = Array.Empty<RoomDescriptor>();
    public int ListingVersion { get; private set; }
    public RoomDescriptor? CreatedRoom { get; private set; }
    public IReadOnlyList<JoinIssue> LastRefusal { get; private set; } = Array.Empty<JoinIssue>();
    public string Host => new Uri(_accounts.DeviceCodeUrl).Host;
    public bool IdentityVerified { get; private set; }

    public void Connect() => RequestListing();
    public void Pump() => _dispatcher.Drain();
    public void ClearRefusal() => LastRefusal = Array.Empty<JoinIssue>();
    public void ConsumeCreatedRoom() => CreatedRoom = null;

    public void Dispose() => _stopping.Cancel();

    public void CancelPendingCreation()
    {
        // Only the first cancel of a pending creation creates an id; repeated calls keep it, and
        // with nothing pending the call does nothing.
        if (_pendingCreate is not null && _cancelCreation is null) _cancelCreation=Guid.NewGuid().ToString("D");
    }

    public bool RequestListing()
    {
        // CompareExchange sets the flag from 0 to 1 and returns the old value. A nonzero result
        // means a refresh is already running, so this returns false without starting another.
        if (_stopping.IsCancellationRequested || Interlocked.CompareExchange(ref _refreshing,1,0)!=0) return false;
        _ = RefreshAsync();
        return true;
    }

    public bool CreateRoom(RoomCreateSpec spec)
    {
        ClearRefusal();
        // Without a release, a verified identity and an account id, this returns false with no
        // refusal recorded, because the refusal was just cleared.
        if (_release is null || !IdentityVerified || _accounts.Snapshot.Identity.TalnodorUserId is not {} accountId) return false;
        if (_pendingCreate is not null) {RequestListing(); return true;}
        // SingleOrDefault throws if two catalog entries share a name, so scenario names must be
        // unique.
        var entry=ScenarioLoader.Catalog().Entries.SingleOrDefault(value=>value.Name==spec.ScenarioName);
        var published=entry is null ? null : _scenarios.SingleOrDefault(value=>value.Id==entry.Scenario.Id && value.Revision==entry.Scenario.Revision);
        // The local scenario file's SHA-256 is compared as lowercase hex with the published hash.
        // A mismatch, a pot outside 0..1000 or an entry fee outside 0..100 refuses the creation.
        if (entry is null || published is null || Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(entry.Path)))!=published.Sha256 || spec.Pot is < 0 or >1000 || spec.EntryFee is < 0 or >100)
        {Refuse(new GaltarexError("scenario_or_price_invalid","This scenario or price is unavailable."));return false;}
        // Blank seats default to one "open" seat per challenger slot, so 3 slots give
        // open,open,open. A given list is split on commas without trimming, so " bot" fails the
        // check below.
        var seats=string.IsNullOrWhiteSpace(spec.Seats) ? Enumerable.Repeat("open",published.ChallengerSlots).ToArray() : spec.Seats.Split(',');
        if (seats.Any(seat=>seat is not ("open" or "bot")))
        {Refuse(new GaltarexError("scenario_equipment_required","Public bots use the scenario's characters and equipment."));return false;}
        // A blank room name falls back to the published scenario name.
        _pendingCreate=new(Guid.NewGuid(),string.IsNullOrWhiteSpace(spec.RoomName)?published.Name:spec.RoomName,published.Id,published.Revision,published.Sha256,accountId,(int)spec.Pot,spec.EntryFee,seats,_release);
        RequestListing();
        return true;
    }

    public async Task<GaltarexResponse<GaltarexAdmissionTicket>> AdmitAsync(
        RoomDescriptor descriptor,
        string role,
        bool acceptedForfeiture,
        CancellationToken cancellationToken)
    {
        if (_release is null || !Guid.TryParse(descriptor.RoomId,out var roomId) || _accounts.Snapshot.Identity.TalnodorUserId is not {} accountId) return GaltarexResponse<GaltarexAdmissionTicket>.Refused("sign_in_required","Sign in with a verified account.");
        if (role=="challenger")
        {
            // The join intent is kept per room and reused, so retrying the same room on the same fee and
            // forfeiture sends the same intent id; other terms replace it with a fresh one.
            if (!_joins.TryGetValue(roomId,out var intent) || intent.AcceptedEntryFee!=descriptor.EntryFee || intent.AcceptedForfeiture!=acceptedForfeiture) _joins[roomId]=intent=new(Guid.NewGuid(),accountId,_release,descriptor.EntryFee,acceptedForfeiture);
            var joined=await _accounts.Matches.JoinAsync(roomId,intent,cancellationToken);
            if (!joined.IsSuccess) return new GaltarexResponse<GaltarexAdmissionTicket>(null,joined.Error);
            // A join that succeeds but leaves the room outside Lobby is reported as a pending
            // reservation rather than as the server's error.
            if (joined.Value is null || joined.Value.State!=GaltarexRoomState.Lobby) return GaltarexResponse<GaltarexAdmissionTicket>.Refused("reservation_pending","Your reservation is being reconciled. Retry this room.");
        }
        // Roles other than challenger skip the join step and request a ticket directly.
        return await _accounts.Matches.TicketAsync(roomId,new(role,_release),cancellationToken);
    }

    private RoomDescriptor Describe(GaltarexRoom room)
    {
        // A room whose scenario revision is not published shows its raw scenario id and zero
        // waves. Room states other than the four named map to "finished". Open seats are
        // challenger seats with neither a user nor a bot.
        var scenario=_scenarios.SingleOrDefault(value=>value.Id==room.ScenarioId && value.Revision==room.ScenarioRevision);
        return new RoomDescriptor{ServerOwned=true,RoomId=room.Id.ToString("D"),RoomName=room.Name,ScenarioId=room.ScenarioId,
            ScenarioRevision=room.ScenarioRevision,ScenarioName=scenario?.Name??room.ScenarioId,WaveCount=scenario?.WaveCount??0,
            State=room.State switch {GaltarexRoomState.Lobby=>"lobby",GaltarexRoomState.Running=>"running",GaltarexRoomState.Spawning=>"spawning",GaltarexRoomState.Dead=>"dead",_=>"finished"},
            SeatCount=room.Seats.Count(seat=>seat.Role=="challenger"),
            OpenSeats=room.Seats.Count(seat=>seat.Role=="challenger" && seat.UserId is null && !seat.Bot),
            BotSeats=room.Seats.Count(seat=>seat.Bot),
            HumansSeated=room.Seats.Count(seat=>seat.UserId is not null),
            Players=room.Seats.Where(seat=>seat.UserId is not null).Select(seat=>seat.DisplayName).ToArray(),
            MasterSeated=room.Seats.Any(seat=>seat.Role=="master" && seat.Connected),
            Pot=room.MasterStake,
            EntryFee=room.EntryFee};
    }

    private static bool Compatible(GaltarexReleaseIdentity offered)
    {
        // Builds the local release fields from the build's match identity, the simulation token
        // and the content manifest's protocolVersion, then compares them with the offered release.
        var match=MatchIdentity.Load(AppContext.BaseDirectory,0,null);
        using var manifest=JsonDocument.Parse(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory,"GameData","Phase1","content-manifest.json")));
        // The copy keeps every other field of the offered identity, so only the five replaced
        // fields can make the releases differ.
        var published=GaltarexContractRules.SameRelease(offered,offered with {
            SdkVersion=match.SdkVersion,SimulationToken=MatchSimulation.SimCoreToken,
            ContentHash=match.ContentHash,ContentSchemaVersion=match.ContentSchemaVersion,
            ContentProtocolVersion=manifest.RootElement.GetProperty("protocolVersion").GetInt32()});
        return published;
    }

    private void Refuse(GaltarexError? error)
    {
        // Any refusal also drops a pending creation together with its cancel id.
        _pendingCreate = null;
        _cancelCreation = null;
        // A null error falls back to a generic public_unavailable code and message.
        LastRefusal=[new JoinIssue{Code=error?.Code??"public_unavailable",Message=error?.Message??"Public rooms are unavailable.",FixHint="Check your account and room status before retrying."}];
    }

    private void MarkReleaseUnsupported()
    {
        Phase = ConnectionPhase.Failed;
        Failure = "Public matches are unavailable or require a client update.";
        // Unlike MarkReleaseUnverified, this also clears IdentityVerified, so CreateRoom returns
        // false until the flag is set again.
        IdentityVerified = false;
    }

    private void MarkReleaseUnverified()
    {
        Phase = ConnectionPhase.Failed;
        Failure = "The installed public release could not be verified.";
    }

    private void MarkCreationCancelled()
    {
        _pendingCreate=null;
        _cancelCreation=null;
        StatusLine="Room cancelled; reservations refunded.";
    }
}
