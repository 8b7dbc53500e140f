/*
 * Wraps one HttpClient as a client for room, friend, invite, presence and status HTTP routes, and
 * hands that same client to the Auth and Leaderboards sub-clients. Create builds an owned
 * HttpClient whose base address is the configured platform URL and whose handler stamps User-Agent
 * and bearer headers on each request; the public constructor uses a caller's client as is. Reads
 * go through GetFromJsonAsync and turn a JSON null body into an empty list or a fallback value.
 * Writes go through PostNoContentAsync, which checks the status and ignores the response body.
 * Dispose releases the HttpClient only when Create built it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Talnodor.Platform.Sdk.Auth;
using Talnodor.Platform.Sdk.Config;
using Talnodor.Platform.Sdk.Leaderboard;

namespace Talnodor.Platform.Sdk.Platform;

/// <summary>
/// Client for the hosted Talnodor account/matchmaking plane (rooms, friends, invites, presence, auth).
/// </summary>
public sealed class TalnodorPlatformClient : IRoomsApi, IFriendsApi, IInvitesApi, IPresenceApi, IStatusApi, IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching. One static
    /// instance serves every call on every client, and it becomes read-only once it has been used
    /// for serialization.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    /// <summary>
    /// True only when Create built the HttpClient, so a caller-supplied client is left open by
    /// Dispose.
    /// </summary>
    private readonly bool _ownsHttp;

    /// <summary>Low-level constructor. The supplied HttpClient is not owned and is not disposed by this client.</summary>
    public TalnodorPlatformClient(HttpClient http, TimeProvider? clock = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _ownsHttp = false;
        // Auth and Leaderboards get this same HttpClient instance, so all three share its base
        // address, default headers and lifetime.
        Auth = new DeviceCodeClient(_http);
        Leaderboards = new LeaderboardClient(_http, clock);
    }

    /// <summary>
    /// Skips the null check because its only caller, Create, always passes a freshly built client.
    /// </summary>
    private TalnodorPlatformClient(HttpClient http, bool ownsHttp, TimeProvider? clock)
    {
        _http = http;
        _ownsHttp = ownsHttp;
        Auth = new DeviceCodeClient(_http);
        Leaderboards = new LeaderboardClient(_http, clock);
    }

    /// <summary>Preferred constructor. Always owns its HttpClient (with the per-request header handler).</summary>
    public static TalnodorPlatformClient Create(TalnodorClientOptions options, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The options' user agent and token are read once here, so changing the options afterwards
        // does not affect this client.
        var http = new HttpClient(new PerRequestHeadersHandler(options.UserAgent, options.BearerToken))
        {
            BaseAddress = options.Endpoints.PlatformBaseUrl,
        };
        // ownsHttp: true makes Dispose release this HttpClient and, with it, the handler chain it
        // was built with.
        return new TalnodorPlatformClient(http, ownsHttp: true, clock);
    }

    public DeviceCodeClient Auth { get; }
    public LeaderboardClient Leaderboards { get; }

    // ----- namespaced feature APIs (exposed both as properties and as IRoomsApi/IFriendsApi/... implementations) -----
    public IRoomsApi Rooms => this;
    /// <summary>
    /// Each feature property returns this same object typed as one interface, so all five views
    /// share one HttpClient.
    /// </summary>
    public IFriendsApi Friends => this;
    public IInvitesApi Invites => this;
    public IPresenceApi Presence => this;
    public IStatusApi Status => this;

    /// <inheritdoc/>
    public async Task<IReadOnlyList<RoomSummary>> ListRoomsAsync(CancellationToken cancellationToken = default)
        => await _http.GetFromJsonAsync<List<RoomSummary>>("/api/rooms", Json, cancellationToken).ConfigureAwait(false) ?? new List<RoomSummary>();

    /// <inheritdoc/>
    public async Task<CoopRoom> CreateRoomAsync(CreateRoomRequest request, CancellationToken cancellationToken = default)
    {
        // Routes begin with a slash, so they resolve from the host root of BaseAddress: any path
        // segment in BaseAddress is replaced, not prefixed.
        using var response = await _http.PostAsJsonAsync("/api/rooms", request, Json, cancellationToken).ConfigureAwait(false);
        // A non-success status throws HttpRequestException before any body is read, so an error
        // payload is never deserialized as a room.
        response.EnsureSuccessStatusCode();
        // A literal JSON null body deserializes to null and becomes an exception, because the
        // method returns a non-null room.
        return await response.Content.ReadFromJsonAsync<CoopRoom>(Json, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("CreateRoom returned an empty body.");
    }

    /// <inheritdoc/>
    public async Task<CoopRoom> GetRoomAsync(string roomId, CancellationToken cancellationToken = default)
        => await _http.GetFromJsonAsync<CoopRoom>("/api/rooms/" + Uri.EscapeDataString(roomId), Json, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Room not found.");

    /// <inheritdoc/>
    public Task JoinRoomAsync(string roomId, CancellationToken cancellationToken = default) => PostNoContentAsync("/api/rooms/" + Uri.EscapeDataString(roomId) + "/join", null, cancellationToken);

    /// <inheritdoc/>
    public Task LeaveRoomAsync(string roomId, CancellationToken cancellationToken = default) => PostNoContentAsync("/api/rooms/" + Uri.EscapeDataString(roomId) + "/leave", null, cancellationToken);

    /// <inheritdoc/>
    public async Task<IReadOnlyList<FriendSummary>> ListFriendsAsync(CancellationToken cancellationToken = default)
        => await _http.GetFromJsonAsync<List<FriendSummary>>("/api/friends", Json, cancellationToken).ConfigureAwait(false) ?? new List<FriendSummary>();

    /// <inheritdoc/>
    public Task SendFriendRequestAsync(string addresseeUserId, CancellationToken cancellationToken = default)
        => PostNoContentAsync("/api/friends/requests", new { addresseeUserId }, cancellationToken);

    /// <inheritdoc/>
    public Task RespondFriendRequestAsync(string requesterUserId, bool accept, CancellationToken cancellationToken = default)
        => PostNoContentAsync("/api/friends/requests/respond", new { requesterUserId, accept }, cancellationToken);

    /// <inheritdoc/>
    public async Task<IReadOnlyList<PlatformInvite>> ListInvitesAsync(CancellationToken cancellationToken = default)
        => await _http.GetFromJsonAsync<List<PlatformInvite>>("/api/invites", Json, cancellationToken).ConfigureAwait(false) ?? new List<PlatformInvite>();

    /// <inheritdoc/>
    public Task SendInviteAsync(SendInviteRequest request, CancellationToken cancellationToken = default)
        => PostNoContentAsync("/api/invites", request, cancellationToken);

    /// <inheritdoc/>
    public Task RespondInviteAsync(string inviteId, bool accept, CancellationToken cancellationToken = default)
        => PostNoContentAsync("/api/invites/" + Uri.EscapeDataString(inviteId) + "/respond", new { accept }, cancellationToken);

    /// <inheritdoc/>
    public async Task<IReadOnlyList<PresenceInfo>> GetPresenceAsync(IReadOnlyCollection<string> userIds, CancellationToken cancellationToken = default)
    {
        // Each id is percent-escaped on its own and then joined with literal commas, so a comma
        // inside an id cannot split it: ["a b", "c,d"] becomes a%20b,c%2Cd. An empty collection
        // sends userIds with an empty value.
        var ids = string.Join(",", System.Linq.Enumerable.Select(userIds, Uri.EscapeDataString));
        // GetFromJsonAsync throws HttpRequestException on a non-success status; a JSON null body
        // becomes an empty list.
        return await _http.GetFromJsonAsync<List<PresenceInfo>>("/api/presence?userIds=" + ids, Json, cancellationToken).ConfigureAwait(false) ?? new List<PresenceInfo>();
    }

    /// <inheritdoc/>
    public Task SetActivityAsync(string activity, CancellationToken cancellationToken = default)
        => PostNoContentAsync("/api/presence/activity", new { activity }, cancellationToken);

    /// <inheritdoc/>
    public async Task<SystemStatus> GetLiveStatusAsync(CancellationToken cancellationToken = default)
        => await _http.GetFromJsonAsync<SystemStatus>("/api/system/live-status", Json, cancellationToken).ConfigureAwait(false)
            ?? new SystemStatus(false, "unavailable", 0);

    /// <summary>
    /// Used by every write route. Anonymous bodies serialize under the web options, so new {
    /// requesterUserId, accept } is sent as {"requesterUserId":...,"accept":true}.
    /// </summary>
    private async Task PostNoContentAsync(string route, object? body, CancellationToken cancellationToken)
    {
        // A null body posts with no content at all rather than the JSON text null, which is how
        // join and leave are sent.
        using var response = body is null
            ? await _http.PostAsync(route, content: null, cancellationToken).ConfigureAwait(false)
            : await _http.PostAsJsonAsync(route, body, Json, cancellationToken).ConfigureAwait(false);
        // Non-success statuses surface as HttpRequestException; the using disposes the response on
        // both branches.
        response.EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        // A client passed to the public constructor is never disposed here. After an owned one is
        // released, the Auth and Leaderboards clients sharing it fail with
        // ObjectDisposedException.
        if (_ownsHttp)
        {
            _http.Dispose();
        }
    }

    /// <summary>
    /// Per-request header stamping: adds the configured User-Agent and bearer token to every outgoing request.
    /// </summary>
    private sealed class PerRequestHeadersHandler : DelegatingHandler
    {
        private readonly string _userAgent;
        /// <summary>
        /// Null or whitespace means no Authorization header is added.
        /// </summary>
        private readonly string? _bearerToken;

        /// <summary>
        /// Each handler creates its own HttpClientHandler, so every client from Create has its own
        /// connection pool.
        /// </summary>
        public PerRequestHeadersHandler(string userAgent, string? bearerToken) : base(new HttpClientHandler())
        {
            _userAgent = userAgent;
            _bearerToken = bearerToken;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!string.IsNullOrWhiteSpace(_userAgent))
            {
                // ParseAdd appends to any User-Agent already on the request instead of replacing
                // it. It throws FormatException if the configured string is not a valid product
                // list.
                request.Headers.UserAgent.ParseAdd(_userAgent);
            }

            if (!string.IsNullOrWhiteSpace(_bearerToken))
            {
                // Assigning overwrites any Authorization header already set on the request, so the
                // configured token is the one sent.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _bearerToken);
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
