/*
 * Sends the platform's rooms, friends, invites, presence and live-status HTTP calls through one
 * client that implements every API interface itself. A single HttpClient serves all calls and is
 * also handed to the auth and leaderboard clients, so they share its base address and, when built
 * via Create, its header handler. Reads deserialize JSON with web defaults; most of them turn a
 * null body into an empty list or a fallback value. Writes post JSON or no content and throw on a
 * non-success status. Dispose releases the HttpClient only when this client created it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Talnodor.Platform.Sdk.Auth;
using Talnodor.Platform.Sdk.Config;
using Talnodor.Platform.Sdk.Leaderboard;

namespace Talnodor.Platform.Sdk.Platform;

/// <summary>Co-op rooms: list, create, read, join and leave.</summary>
public interface IRoomsApi
{
    Task<IReadOnlyList<RoomSummary>> ListRoomsAsync(CancellationToken cancellationToken = default);
    Task<CoopRoom> CreateRoomAsync(CreateRoomRequest request, CancellationToken cancellationToken = default);
    Task<CoopRoom> GetRoomAsync(string roomId, CancellationToken cancellationToken = default);
    Task JoinRoomAsync(string roomId, CancellationToken cancellationToken = default);
    Task LeaveRoomAsync(string roomId, CancellationToken cancellationToken = default);
}

/// <summary>Friends: send/respond to requests, list roster.</summary>
public interface IFriendsApi
{
    Task<IReadOnlyList<FriendSummary>> ListFriendsAsync(CancellationToken cancellationToken = default);
    Task SendFriendRequestAsync(string addresseeUserId, CancellationToken cancellationToken = default);
    Task RespondFriendRequestAsync(string requesterUserId, bool accept, CancellationToken cancellationToken = default);
}

/// <summary>
/// Invites: list them, send one, and accept or decline one by invite id.
/// </summary>
public interface IInvitesApi
{
    Task<IReadOnlyList<PlatformInvite>> ListInvitesAsync(CancellationToken cancellationToken = default);
    Task SendInviteAsync(SendInviteRequest request, CancellationToken cancellationToken = default);
    Task RespondInviteAsync(string inviteId, bool accept, CancellationToken cancellationToken = default);
}

/// <summary>
/// Presence: look up several users in one request and set an activity string.
/// </summary>
public interface IPresenceApi
{
    Task<IReadOnlyList<PresenceInfo>> GetPresenceAsync(IReadOnlyCollection<string> userIds, CancellationToken cancellationToken = default);
    Task SetActivityAsync(string activity, CancellationToken cancellationToken = default);
}

/// <summary>
/// Live system status; the implementation returns a fallback value rather than null.
/// </summary>
public interface IStatusApi
{
    Task<SystemStatus> GetLiveStatusAsync(CancellationToken cancellationToken = default);
}

/// <summary>Top-level SDK entrypoint. One HttpClient shared by auth, leaderboards and the platform APIs.</summary>
public sealed class TalnodorPlatformClient : IRoomsApi, IFriendsApi, IInvitesApi, IPresenceApi, IStatusApi, IDisposable
{
    /// <summary>
    /// Web defaults mean camelCase property names on write and case-insensitive matching on read,
    /// shared by every call here.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    /// <summary>
    /// True only when Create built the HttpClient; Dispose checks it.
    /// </summary>
    private readonly bool _ownsHttp;

    /// <summary>Injection constructor for hosts that already own the HttpClient; it is not disposed.</summary>
    public TalnodorPlatformClient(HttpClient http, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        _http = http;
        _ownsHttp = false;
        // Auth and Leaderboards get this same HttpClient, so its base address and handler apply to
        // their requests too.
        Auth = new DeviceCodeClient(http);
        Leaderboards = new LeaderboardClient(http, clock);
    }

    /// <summary>
    /// Used only by Create, which always passes a newly constructed HttpClient, so no null check is
    /// needed.
    /// </summary>
    private TalnodorPlatformClient(HttpClient http, bool ownsHttp, TimeProvider? clock)
    {
        _http = http;
        _ownsHttp = ownsHttp;
        Auth = new DeviceCodeClient(http);
        Leaderboards = new LeaderboardClient(http, clock);
    }

    /// <summary>
    /// Owns its HttpClient: applies the options UserAgent and BearerToken per request and uses the platform base URL.
    /// </summary>
    public static TalnodorPlatformClient Create(TalnodorClientOptions options, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        return new TalnodorPlatformClient(new HttpClient(new PerRequestHeadersHandler(options.UserAgent, options.BearerToken))
        {
            BaseAddress = options.Endpoints.PlatformBaseUrl
        }, ownsHttp: true, clock);
    }

    public DeviceCodeClient Auth { get; }
    public LeaderboardClient Leaderboards { get; }

    /// <summary>
    /// Each facade property returns this same instance viewed through one interface, so no extra
    /// objects or state exist per API.
    /// </summary>
    public IRoomsApi Rooms => this;
    public IFriendsApi Friends => this;
    public IInvitesApi Invites => this;
    public IPresenceApi Presence => this;
    public IStatusApi Status => this;

    /// <summary>
    /// GetFromJsonAsync throws HttpRequestException on a non-success status; a JSON null body
    /// becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<RoomSummary>> ListRoomsAsync(CancellationToken cancellationToken = default) =>
        await _http.GetFromJsonAsync<List<RoomSummary>>("/api/rooms", Json, cancellationToken).ConfigureAwait(false) ?? new List<RoomSummary>();

    public async Task<CoopRoom> CreateRoomAsync(CreateRoomRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync("/api/rooms", request, Json, cancellationToken).ConfigureAwait(false);
        // Checked before reading, so an error payload is never parsed as a room.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CoopRoom>(Json, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("CreateRoom returned an empty body.");
    }

    /// <summary>
    /// The id is escaped as one path segment, e.g. "a/b" becomes "a%2Fb" and cannot alter the
    /// route. A JSON null body throws here instead of returning a fallback.
    /// </summary>
    public async Task<CoopRoom> GetRoomAsync(string roomId, CancellationToken cancellationToken = default) =>
        await _http.GetFromJsonAsync<CoopRoom>($"/api/rooms/{Uri.EscapeDataString(roomId)}", Json, cancellationToken).ConfigureAwait(false)
        ?? throw new InvalidOperationException("Room not found.");

    /// <summary>
    /// Join and leave send a POST with no content at all, not an empty JSON object.
    /// </summary>
    public Task JoinRoomAsync(string roomId, CancellationToken cancellationToken = default) =>
        PostNoContentAsync($"/api/rooms/{Uri.EscapeDataString(roomId)}/join", null, cancellationToken);

    public Task LeaveRoomAsync(string roomId, CancellationToken cancellationToken = default) =>
        PostNoContentAsync($"/api/rooms/{Uri.EscapeDataString(roomId)}/leave", null, cancellationToken);

    public async Task<IReadOnlyList<FriendSummary>> ListFriendsAsync(CancellationToken cancellationToken = default) =>
        await _http.GetFromJsonAsync<List<FriendSummary>>("/api/friends", Json, cancellationToken).ConfigureAwait(false) ?? new List<FriendSummary>();

    /// <summary>
    /// With web defaults the anonymous object serializes as {"addresseeUserId":"..."}.
    /// </summary>
    public Task SendFriendRequestAsync(string addresseeUserId, CancellationToken cancellationToken = default) =>
        PostNoContentAsync("/api/friends/requests", new { addresseeUserId }, cancellationToken);

    /// <summary>
    /// Serializes as {"requesterUserId":"...","accept":true} or false for a decline.
    /// </summary>
    public Task RespondFriendRequestAsync(string requesterUserId, bool accept, CancellationToken cancellationToken = default) =>
        PostNoContentAsync("/api/friends/requests/respond", new { requesterUserId, accept }, cancellationToken);

    public async Task<IReadOnlyList<PlatformInvite>> ListInvitesAsync(CancellationToken cancellationToken = default) =>
        await _http.GetFromJsonAsync<List<PlatformInvite>>("/api/invites", Json, cancellationToken).ConfigureAwait(false) ?? new List<PlatformInvite>();

    public Task SendInviteAsync(SendInviteRequest request, CancellationToken cancellationToken = default) =>
        PostNoContentAsync("/api/invites", request, cancellationToken);

    /// <summary>
    /// The invite id goes in the path and only the decision is in the body, as {"accept":true}.
    /// </summary>
    public Task RespondInviteAsync(string inviteId, bool accept, CancellationToken cancellationToken = default) =>
        PostNoContentAsync($"/api/invites/{Uri.EscapeDataString(inviteId)}/respond", new { accept }, cancellationToken);

    public async Task<IReadOnlyList<PresenceInfo>> GetPresenceAsync(IReadOnlyCollection<string> userIds, CancellationToken cancellationToken = default)
    {
        // Each id is escaped before joining, so a comma inside an id becomes %2C and cannot split
        // it: ids "a" and "b c" give userIds=a,b%20c. An empty collection sends "userIds=" with no
        // value.
        var joined = string.Join(",", userIds.Select(Uri.EscapeDataString));
        return await _http.GetFromJsonAsync<List<PresenceInfo>>($"/api/presence?userIds={joined}", Json, cancellationToken).ConfigureAwait(false)
            ?? new List<PresenceInfo>();
    }

    public Task SetActivityAsync(string activity, CancellationToken cancellationToken = default) =>
        PostNoContentAsync("/api/presence/activity", new { activity }, cancellationToken);

    /// <summary>
    /// A null body yields a placeholder of false, "unavailable" and 0 instead of throwing; a
    /// non-success status still throws.
    /// </summary>
    public async Task<SystemStatus> GetLiveStatusAsync(CancellationToken cancellationToken = default) =>
        await _http.GetFromJsonAsync<SystemStatus>("/api/system/live-status", Json, cancellationToken).ConfigureAwait(false)
        ?? new SystemStatus(false, "unavailable", 0);

    /// <summary>
    /// Shared by every write. A null body sends no content, anything else is sent as JSON. A
    /// non-success status throws HttpRequestException, and the using disposes the response either
    /// way.
    /// </summary>
    private async Task PostNoContentAsync(string route, object? body, CancellationToken cancellationToken)
    {
        using var response = body is null
            ? await _http.PostAsync(route, content: null, cancellationToken).ConfigureAwait(false)
            : await _http.PostAsJsonAsync(route, body, Json, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        // An injected client is left open because the host owns it; when owned, Auth and
        // Leaderboards lose it too, since they hold the same instance.
        if (_ownsHttp)
        {
            _http.Dispose();
        }
    }

    /// <summary>Per-request UserAgent + Authorization stamped onto each outgoing request.</summary>
    private sealed class PerRequestHeadersHandler : DelegatingHandler
    {
        private readonly string _userAgent;
        private readonly string _bearerToken;

        /// <summary>
        /// A fresh HttpClientHandler as the inner handler makes this handler plus that one the
        /// whole pipeline for clients built by Create.
        /// </summary>
        public PerRequestHeadersHandler(string userAgent, string bearerToken) : base(new HttpClientHandler())
        {
            _userAgent = userAgent;
            _bearerToken = bearerToken;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Null or blank values add no header. ParseAdd throws FormatException for a user-agent
            // string it cannot parse.
            if (!string.IsNullOrWhiteSpace(_userAgent))
            {
                request.Headers.UserAgent.ParseAdd(_userAgent);
            }
            if (!string.IsNullOrWhiteSpace(_bearerToken))
            {
                // Assigned rather than added, so it replaces any Authorization header already set
                // on the request.
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _bearerToken);
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
