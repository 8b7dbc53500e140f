/*
 * Checks the platform SDK clients against ScriptedHandler, which records each request with its
 * body and answers with a reply built by the test, so nothing leaves the process. Each test builds
 * a client over an HttpClient on that handler, makes one or more calls, then asserts on the
 * recorded paths, headers and bodies and on the parsed results. FixedClock pins the time so
 * signatures and manifests are repeatable, and the class's temp directory is deleted on Dispose.
 * The documentation history tests build events with HistoryEvent and reply with receipts holding
 * the digest the protocol computes for them.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Talnodor.Platform.Sdk.Auth;
using Talnodor.Platform.Sdk.ControlCenter;
using Talnodor.Platform.Sdk.Distribution;
using Talnodor.Platform.Sdk.Documentation;
using Talnodor.Platform.Sdk.Feedback;
using Talnodor.Platform.Sdk.Galtarex;
using Talnodor.Platform.Sdk.Hmac;
using Talnodor.Platform.Sdk.Leaderboard;
using Talnodor.Platform.Sdk.Platform;

namespace Galtarex.Tests.Platform;

/// <summary>Answers every request with the scripted reply and keeps what was sent.</summary>
internal sealed class ScriptedHandler(Func<HttpRequestMessage, string?, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Requests are kept in arrival order, and tests index this list as the order of their calls.
    /// </summary>
    public List<(HttpRequestMessage Request, string? Body)> Seen { get; } = [];

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read before the answer is built so tests can assert on it later; it is null
        // when the request has no content.
        string? body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        // Locked so concurrent sends append without racing on the list.
        lock (Seen) Seen.Add((request, body));
        return answer(request, body);
    }
}

/// <summary>
/// Returns the same instant on every call, so code that stamps or signs with the time gets a known
/// value.
/// </summary>
internal sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => now;
}

public sealed class PlatformCallsTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("galtarex-sdk-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// Relative SDK routes resolve against this base address; tests check only the path.
    /// </summary>
    private static HttpClient Http(HttpMessageHandler handler) => new(handler) { BaseAddress = new Uri("https://platform.test/") };

    [Fact]
    public async Task CoopRooms_CreatePostsTheRequestAndReadsTheRoom()
    {
        var handler = new ScriptedHandler((_, _) => ScriptedHandler.Json(
            """{"id":"r1","name":"Arena","ownerUserId":"u1","gameKey":"galtarex","state":"open","capacity":4,"memberCount":1}"""));
        using var client = new TalnodorPlatformClient(Http(handler));

        CoopRoom room = await client.Rooms.CreateRoomAsync(new CreateRoomRequest("Arena", "galtarex", 4));

        var (request, body) = Assert.Single(handler.Seen);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("/api/rooms", request.RequestUri!.AbsolutePath);
        // The request serializes with camelCase names and private defaulting to false, exactly as
        // compared.
        Assert.Equal("""{"name":"Arena","gameKey":"galtarex","capacity":4,"private":false}""", body);
        Assert.Equal(new CoopRoom("r1", "Arena", "u1", "galtarex", "open", 4, 1), room);
    }

    [Fact]
    public async Task GaltarexRooms_JoinGoesToTheEnvironmentRouteAndRefusalsComeBackAsErrors()
    {
        var roomId = Guid.NewGuid();
        var release = new GaltarexReleaseIdentity("r1", "1.0", Guid.NewGuid().ToString(), new string('a', 64), 1, 1);
        // The listing path ends in /rooms and gets an empty value; every other path, here the
        // join, gets a 409 with an error body.
        var handler = new ScriptedHandler((request, _) => request.RequestUri!.AbsolutePath.EndsWith("/rooms")
            ? ScriptedHandler.Json("""{"value":[],"error":null}""")
            : ScriptedHandler.Json("""{"value":null,"error":{"code":"room_full","message":"The room is full."}}""", HttpStatusCode.Conflict));
        var client = new GaltarexClient(Http(handler), "dev");

        var listed = await client.RoomsAsync();
        var joined = await client.JoinAsync(roomId, new GaltarexJoinRoomRequest(Guid.NewGuid(), "hero", release, 10, true));

        Assert.True(listed.IsSuccess);
        Assert.Empty(listed.Value!);
        // Seen[1] is the join, after the listing; the route holds the environment and the room id
        // in hyphenated D form.
        Assert.Equal($"/api/games/galtarex/v1/dev/rooms/{roomId:D}/join", handler.Seen[1].Request.RequestUri!.AbsolutePath);
        Assert.Contains("\"acceptedEntryFee\":10", handler.Seen[1].Body);
        Assert.False(joined.IsSuccess);
        // A refusal comes back as a result carrying the platform's error code rather than as an
        // exception.
        Assert.Equal("room_full", joined.Error!.Code);
    }

    [Fact]
    public async Task Leaderboard_SignsTheExactBodyAndReadsTheBoard()
    {
        var now = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        // GET reads the board; the submit is a POST answered 202 with no body.
        var handler = new ScriptedHandler((request, _) => request.Method == HttpMethod.Get
            ? ScriptedHandler.Json("""{"scores":[{"userId":"u1","displayName":"Ana","score":900,"rank":1}]}""")
            : new HttpResponseMessage(HttpStatusCode.Accepted));
        var client = new LeaderboardClient(Http(handler), new FixedClock(now));

        await client.SubmitSurvivalAsync("galtarex", new SurvivalScore("p1", "Ana", 12, 40, 600), "shared-secret");
        var board = await client.GetLeaderboardAsync("galtarex");

        var (request, body) = handler.Seen[0];
        Assert.Equal("/api/leaderboard/galtarex/score", request.RequestUri!.AbsolutePath);
        // The fixed clock gives the timestamp header 1700000000, and the signature must verify
        // over the exact body sent with the same key string and fail with another.
        Assert.Equal("1700000000", request.Headers.GetValues(TalnodorServerHmac.TimestampHeader).Single());
        string signature = request.Headers.GetValues(TalnodorServerHmac.SignatureHeader).Single();
        Assert.True(TalnodorServerHmac.Verify(signature, "shared-secret", 1_700_000_000, body!));
        Assert.False(TalnodorServerHmac.Verify(signature, "other-secret", 1_700_000_000, body!));
        Assert.Equal(new LeaderboardEntry("u1", "Ana", 900, 1), Assert.Single(board));
    }

    [Fact]
    public async Task Feedback_InvalidReportsNeverLeaveAndValidOnesGetAReceipt()
    {
        var id = Guid.NewGuid();
        var handler = new ScriptedHandler((_, _) => ScriptedHandler.Json($$"""{"submissionId":"{{id}}","itemId":"{{id}}","version":1,"status":"received"}"""));
        var client = new GameFeedbackClient(Http(handler));
        var report = new FeedbackSubmission
        {
            SubmissionId = id, GameId = "galtarex", Title = "Stuck at wave 3", Comment = "The wave never ends.",
            BuildSha256 = new string('0', 64), Samples = [new FeedbackSample(1, 16, null, 2, 3, "wave.stall")],
        };

        // Both invalid reports throw ArgumentException before any request is made: a game id with
        // a space, and a sample with NaN.
        await Assert.ThrowsAsync<ArgumentException>(() => client.SubmitAsync(report with { GameId = "bad key" }));
        await Assert.ThrowsAsync<ArgumentException>(() => client.SubmitAsync(report with { Samples = [new FeedbackSample(double.NaN, 16, null, 0, 0, "x")] }));
        Assert.Empty(handler.Seen);

        var receipt = await client.SubmitAsync(report);

        Assert.Equal("/api/game-feedback/v1/submissions", Assert.Single(handler.Seen).Request.RequestUri!.AbsolutePath);
        Assert.Equal(new FeedbackReceipt(id, id, 1, "received"), receipt);
    }

    [Fact]
    public async Task ControlCenter_RegisterSendsTheBearerAndFailuresCarryThePlatformError()
    {
        // Only a bearer of "good" gets a registration; any other gets 403 with an error message.
        var handler = new ScriptedHandler((request, _) => request.Headers.Authorization?.Parameter == "good"
            ? ScriptedHandler.Json($$"""
                {"instance":{"id":"{{Guid.Empty}}","instanceKey":"k","name":"Desk","publicAlias":"desk","appVersion":"1","status":"online",
                 "lastHeartbeatUtc":null,"createdUtc":"2026-01-01T00:00:00Z","disconnected":false,"disconnectedReason":null,"ngrokPublicUrl":null,
                 "ngrokPublicUrlVerifiedUtc":null,"lastSeenIp":null,"capabilitiesJson":null},
                 "heartbeatIntervalSeconds":30,"offlineThresholdSeconds":90,"bridgeKeyId":"b","bridgeSecret":"s","bridgeSecretFingerprint":"f",
                 "endpointPublishingAvailable":false,"endpointPublishingError":null}
                """)
            : ScriptedHandler.Json("""{"error":"Instance limit reached."}""", HttpStatusCode.Forbidden));
        var client = new ControlCenterAccountClient(Http(handler));
        var request = new ControlCenterRegisterRequest("k", "Desk", "desk", "1", "{}");

        var registered = await client.RegisterAsync("good", request);
        // The refusal surfaces as TalnodorApiException carrying the status code and the platform's
        // error text as its message.
        var refused = await Assert.ThrowsAsync<TalnodorApiException>(() => client.RegisterAsync("other", request));

        Assert.Equal("/api/control-center/instances", handler.Seen[0].Request.RequestUri!.AbsolutePath);
        Assert.Contains("\"instanceKey\":\"k\"", handler.Seen[0].Body);
        Assert.Equal(30, registered.HeartbeatIntervalSeconds);
        Assert.Equal("Desk", registered.Instance.Name);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal("Instance limit reached.", refused.Message);
    }

    /// <summary>
    /// Builds an event for the given store whose privacy block carries the digest of its own
    /// content, which Validate accepts in the first history test.
    /// </summary>
    private static DocumentationHistoryEvent HistoryEvent(Guid store)
    {
        var content = new DocumentationHistoryContent("How do waves scale?", "Linearly.", null, "approved", null, []);
        return new DocumentationHistoryEvent(1, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 1, store, null, "psa", "default", "run-1", "answer",
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(-1), null, new DocumentationHistoryProvenance("1.0"),
            new DocumentationHistoryPrivacy("redacted", "receipt-1", DocumentationHistoryProtocol.Digest(content), new string('b', 64)), content);
    }

    [Fact]
    public async Task DocumentationHistory_UploadsEventsAndDownloadsOnlyThisScopesPage()
    {
        var store = Guid.NewGuid();
        var sent = HistoryEvent(store);
        DocumentationHistoryProtocol.Validate(sent);
        string scope = DocumentationHistoryAttestation.Scope("acct");
        // The handler captures pageScope, so changing it after the first download makes the next
        // page claim another owner's scope.
        string pageScope = scope;
        var handler = new ScriptedHandler((request, _) => request.Method == HttpMethod.Post
            ? ScriptedHandler.Json(JsonSerializer.Serialize(new[] { new DocumentationHistoryReceipt(sent.EventId, sent.OperationId, DocumentationHistoryProtocol.Digest(sent), "received") }, DocumentationHistoryProtocol.Json))
            : ScriptedHandler.Json(JsonSerializer.Serialize(new DocumentationHistoryPage(null, "c1",
                [new DocumentationHistoryImport(sent, pageScope, "acct", DateTimeOffset.UnixEpoch, false, "received", [])]), DocumentationHistoryProtocol.Json)));
        var transport = new DocumentationHistoryHttpTransport(new HttpClient(handler), new Uri("https://docs.test"), "acct", store,
            (message, _) => { message.Headers.Authorization = new("Bearer", "token"); return Task.CompletedTask; });

        var receipts = await transport.UploadAsync([sent], default);
        var page = await transport.DownloadAsync(null, default);
        pageScope = DocumentationHistoryAttestation.Scope("someone-else");
        // A page whose items carry another scope is refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => transport.DownloadAsync("c1", default));

        var (upload, body) = handler.Seen[0];
        // The upload goes to the events route with owner, an empty project and the store id in D
        // form in the query.
        Assert.Equal($"https://docs.test/api/connected/documentation/history/v1/events?owner=acct&project=&storeId={store:D}", upload.RequestUri!.ToString());
        Assert.Equal("token", upload.Headers.Authorization!.Parameter);
        string digest = DocumentationHistoryProtocol.Digest(sent);
        // The uploaded body is compared by digest, so JSON formatting does not matter.
        Assert.Equal(digest, DocumentationHistoryProtocol.Digest(Assert.Single(JsonSerializer.Deserialize<DocumentationHistoryEvent[]>(body!, DocumentationHistoryProtocol.Json)!)));
        Assert.Equal("received", Assert.Single(receipts).Status);
        Assert.Equal(digest, DocumentationHistoryProtocol.Digest(Assert.Single(page.Items).Event));
        Assert.Equal("c1", page.NextCursor);
    }

    /// <summary>
    /// Protect and Unprotect return their input unchanged, so the queue's protection step does
    /// nothing in this test.
    /// </summary>
    private sealed class PlainProtection : IDocumentationHistoryProtection
    {
        public string Protect(string plaintext) => plaintext;
        public string Unprotect(string ciphertext) => ciphertext;
    }

    [Fact]
    public async Task DocumentationHistory_QueueSyncUploadsImportsAndQuarantinesWhatItCannotRead()
    {
        var store = Guid.NewGuid();
        string scope = DocumentationHistoryAttestation.Scope("acct");
        var local = HistoryEvent(store);
        var remote = HistoryEvent(Guid.NewGuid());
        var future = HistoryEvent(Guid.NewGuid());
        string readable = JsonSerializer.Serialize(new DocumentationHistoryImport(remote, scope, "peer", DateTimeOffset.UtcNow, false, "received", []), DocumentationHistoryProtocol.Json);
        // The same kind of import rewritten to schema version 2, which the queue cannot read.
        string unreadable = JsonSerializer.Serialize(new DocumentationHistoryImport(future, scope, "peer", DateTimeOffset.UtcNow, false, "received", []), DocumentationHistoryProtocol.Json)
            .Replace("\"schemaVersion\":1", "\"schemaVersion\":2");
        // Routes by the last path segment: events takes uploads, changes serves the page, and
        // anything else, the acknowledgement, is acknowledged.
        var handler = new ScriptedHandler((request, _) => request.RequestUri!.AbsolutePath.Split('/')[^1] switch
        {
            "events" => ScriptedHandler.Json(JsonSerializer.Serialize(new[] { new DocumentationHistoryReceipt(local.EventId, local.OperationId, DocumentationHistoryProtocol.Digest(local), "received") }, DocumentationHistoryProtocol.Json)),
            "changes" => ScriptedHandler.Json($$"""{"beforeCursor":null,"nextCursor":"c1","items":[{{readable}},{{unreadable}}]}"""),
            _ => ScriptedHandler.Json("""{"acknowledged":true}"""),
        });
        var transport = new DocumentationHistoryHttpTransport(new HttpClient(handler), new Uri("https://docs.test"), "acct", store,
            (message, _) => { message.Headers.Authorization = new("Bearer", "token"); return Task.CompletedTask; });
        var queue = new DocumentationHistoryQueue(Path.Combine(_directory, "history"), new PlainProtection());

        await queue.EnqueueAsync(local);
        await queue.SynchronizeAsync(store, transport);
        var observed = await queue.ObserveAsync();
        var quarantined = await queue.ReadQuarantineAsync();

        // Sync order: upload pending events, download changes, then acknowledge with cursor c1
        // taken from the page.
        Assert.Equal(["events", "changes", "acknowledgements"], handler.Seen.Select(s => s.Request.RequestUri!.AbsolutePath.Split('/')[^1]));
        Assert.Contains("\"cursor\":\"c1\"", handler.Seen[2].Body);
        // No uploads remain pending once the receipt matched the local event.
        Assert.Equal(0, observed.PendingUploads);
        var item = Assert.Single(quarantined);
        Assert.Equal(future.EventId, item.EventId);
        Assert.True(item.PayloadRetained);
        // The quarantine keeps the raw item and the lower-case hex SHA-256 of the exact JSON text
        // received.
        Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(unreadable))), item.QuarantineSha256);
    }

    [Fact]
    public void Distribution_RepairManifestHashesTheFilesAndSkipsLocalState()
    {
        // A client folder with a binary, a guest.json and a log under logs; only the binary should
        // end up in the manifest.
        string root = Path.Combine(_directory, "client");
        Directory.CreateDirectory(Path.Combine(root, "logs"));
        File.WriteAllText(Path.Combine(root, "Galtarex.dll"), "binary");
        File.WriteAllText(Path.Combine(root, "guest.json"), "{}");
        File.WriteAllText(Path.Combine(root, "logs", "run.txt"), "log");

        var manifest = DistributionManifestWriter.BuildRepairManifest(root, "1.2.0", new string('A', 64), clock: new FixedClock(DateTimeOffset.UnixEpoch));
        DistributionManifestWriter.WriteRepair(_directory, manifest);

        var file = Assert.Single(manifest.Files);
        Assert.Equal("Galtarex.dll", file.Path);
        // The hash is upper-case hex, and size 6 is the byte length of "binary".
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("binary"u8)), file.Sha256);
        Assert.Equal(6, file.Size);
        // The written file is read back with the writer's own JSON options and must round-trip the
        // version and the files.
        var written = JsonSerializer.Deserialize<RepairManifestDocument>(File.ReadAllText(Path.Combine(_directory, DistributionManifestWriter.RepairFileName)), DistributionManifestWriter.JsonOptions);
        Assert.Equal("1.2.0", written!.Version);
        Assert.Equal(manifest.Files, written.Files);
    }
}
