// A stand-in for the Talnodor platform web service, written from its callers. It answers the
// routes DeviceCodeClient, GaltarexClient and the host's PublicWorkerClient call, offers the /link
// page where a player gets a device code, and relays room WebSockets between players and workers.
using System.Globalization;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Talnodor.Platform.Sdk.Auth;
using Talnodor.Platform.Sdk.Galtarex;
using Talnodor.Platform.Sdk.Hmac;

namespace Talnodor.Platform.StandIn;

public static class PlatformStandIn
{
    private const string Games = "/api/games/galtarex/v1/{environment}";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Builds the stand-in. It listens on 127.0.0.1 at the port of the first bare argument (0 picks
    /// a free one) unless --urls names the address.
    /// </summary>
    public static WebApplication Build(string[] args, PlatformState? state = null)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] is null)
        {
            string port = args.FirstOrDefault(value => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out _)) ?? "0";
            builder.WebHost.UseUrls($"http://{IPAddress.Loopback}:{port}");
        }
        builder.Services.AddSingleton(state ?? new PlatformState());
        WebApplication app = builder.Build();
        app.UseWebSockets();
        MapAccounts(app);
        MapGames(app);
        MapWorkers(app);
        Relay.Map(app);
        return app;
    }

    /// <summary>The address Kestrel bound (with the port it picked).</summary>
    public static Uri Address(WebApplication app) =>
        new(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());

    private static void MapAccounts(WebApplication app)
    {
        // The page a signed-in browser shows the player's device code on. This stand-in signs the
        // browser in by display name.
        app.MapGet("/link", () => Results.Content(Page("""
            <form method="post" action="/link">
              <label>Sign in as <input name="displayName" maxlength="32" required autofocus></label>
              <button type="submit">Get a device code</button>
            </form>
            """), "text/html"));
        app.MapPost("/link", async (HttpRequest request, PlatformState state) =>
        {
            IFormCollection form = await request.ReadFormAsync();
            try
            {
                (PlatformState.User user, string code) = state.IssueDeviceCode(form["displayName"].ToString());
                return Results.Content(Page($"""
                    <p>Signed in as {WebUtility.HtmlEncode(user.DisplayName)}.</p>
                    <p>Type this code into the game within ten minutes:</p>
                    <p><code id="device-code">{code}</code></p>
                    """), "text/html");
            }
            catch (ArgumentException ex)
            {
                return Results.Content(Page($"<p>{WebUtility.HtmlEncode(ex.Message)}</p><p><a href=\"/link\">Back</a></p>"), "text/html", statusCode: 400);
            }
        });
        app.MapPost("/" + DeviceCodeClient.ExchangeRoute, (DeviceCodeExchangeRequest request, PlatformState state) =>
            request is { Provider: "device-code", Code.Length: > 0 } && state.Exchange(request.Code) is { } session
                ? Results.Json(session, Json)
                : Results.Json(new TalnodorError("The device code is unknown, used or expired."), Json, statusCode: 400));

        // Operator route of the stand-in: registers a public worker and hands out its key id and the
        // credential line the worker reads on stdin.
        app.MapPost("/admin/workers", (WorkerRegistration request, PlatformState state) =>
        {
            try
            {
                (string keyId, string credential) = state.RegisterWorker(request.Environment, request.WorkerId);
                return Results.Json(new { request.Environment, request.WorkerId, WorkerKeyId = keyId, Credential = credential }, Json);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new TalnodorError(ex.Message), Json, statusCode: 400);
            }
        });
    }

    private static void MapGames(WebApplication app)
    {
        RouteGroupBuilder games = app.MapGroup(Games);
        games.MapGet("/scenarios", (string environment, PlatformState state) =>
            Known(environment) ?? Answer(GaltarexResponse<GaltarexScenario[]>.Success(state.Scenarios(environment))));
        games.MapGet("/rooms", (string environment, HttpRequest request, PlatformState state) =>
            Player(environment, request, state, user => GaltarexResponse<GaltarexRoom[]>.Success(state.Rooms(environment, user))));
        games.MapPost("/rooms", (string environment, GaltarexCreateRoomRequest body, HttpRequest request, PlatformState state) =>
            Player(environment, request, state, user => state.Create(environment, user, body)));
        games.MapPost("/rooms/{roomId:guid}/join", (string environment, Guid roomId, GaltarexJoinRoomRequest body, HttpRequest request, PlatformState state) =>
            Player(environment, request, state, user => state.Join(environment, user, roomId, body)));
        games.MapPost("/rooms/{roomId:guid}/ticket", (string environment, Guid roomId, GaltarexTicketRequest body, HttpRequest request, PlatformState state) =>
            Player(environment, request, state, user => state.IssueTicket(environment, user, roomId, body,
                new Uri($"{(request.IsHttps ? "wss" : "ws")}://{request.Host}/api/games/galtarex/v1/{environment}/relay"))));
        games.MapPost("/rooms/{roomId:guid}/start", (string environment, Guid roomId, HttpRequest request, PlatformState state) =>
            Player(environment, request, state, user => state.Start(environment, user, roomId)));
        games.MapPost("/rooms/{roomId:guid}/leave", (string environment, Guid roomId, HttpRequest request, PlatformState state) =>
            Player(environment, request, state, user => state.Leave(environment, user, roomId)));
    }

    private static void MapWorkers(WebApplication app)
    {
        RouteGroupBuilder workers = app.MapGroup(Games + "/workers/{workerId}");
        workers.MapPost("/heartbeat", (string environment, string workerId, HttpRequest request, PlatformState state) =>
            Worker<GaltarexWorkerHeartbeat, GaltarexWorkerWork>(environment, workerId, request, state, body => state.Heartbeat(environment, workerId, body)));
        workers.MapPost("/scenarios", (string environment, string workerId, HttpRequest request, PlatformState state) =>
            Worker<GaltarexScenarioPublication[], GaltarexScenario[]>(environment, workerId, request, state, body => state.Publish(environment, workerId, body)));
        workers.MapPost("/rooms/{roomId:guid}/abort", (string environment, string workerId, Guid roomId, HttpRequest request, PlatformState state) =>
            Worker<GaltarexWorkerAbort, GaltarexRoom>(environment, workerId, request, state, body => state.Abort(environment, workerId, roomId, body)));
        workers.MapPost("/rooms/{roomId:guid}/result", (string environment, string workerId, Guid roomId, HttpRequest request, PlatformState state) =>
            Worker<GaltarexSettlementRequest, GaltarexRoom>(environment, workerId, request, state, body => state.Settle(environment, workerId, roomId, body)));
    }

    private sealed record WorkerRegistration(string Environment, string WorkerId);

    private static IResult? Known(string environment) =>
        GaltarexEnvironment.IsValid(environment) ? null
            : Answer(GaltarexResponse<object>.Refused("environment_unknown", "Unknown Galtarex environment."), 404);

    private static IResult Player<T>(string environment, HttpRequest request, PlatformState state, Func<PlatformState.User, GaltarexResponse<T>> work)
    {
        if (Known(environment) is { } unknown) return unknown;
        if (state.Authenticate(request.Headers.Authorization) is not { } user)
            return Answer(GaltarexResponse<T>.Refused("sign_in_required", "Sign in with a verified Talnodor account."), 401);
        GaltarexResponse<T> response = work(user);
        return Answer(response, response.IsSuccess ? 200 : 409);
    }

    /// <summary>Worker calls carry the worker key id and an HMAC of the timestamp and raw body made with the worker secret.</summary>
    private static async Task<IResult> Worker<TBody, T>(string environment, string workerId, HttpRequest request, PlatformState state,
        Func<TBody?, GaltarexResponse<T>> work)
    {
        if (Known(environment) is { } unknown) return unknown;
        string body = await new StreamReader(request.Body).ReadToEndAsync();
        if (!Signed(environment, workerId, request, body, state))
            return Answer(GaltarexResponse<T>.Refused("worker_unauthorized", "The worker key or signature is not valid."), 401);
        TBody? value;
        try { value = JsonSerializer.Deserialize<TBody>(body, Json); }
        catch (JsonException) { return Answer(GaltarexResponse<T>.Refused("request_invalid", "The request body is not valid JSON."), 400); }
        GaltarexResponse<T> response = work(value);
        return Answer(response, response.IsSuccess ? 200 : 409);
    }

    internal static bool Signed(string environment, string workerId, HttpRequest request, string body, PlatformState state)
    {
        PlatformState.Worker? worker = state.FindWorker(environment, workerId);
        return worker is not null && request.Headers["X-Galtarex-Worker-Key"] == worker.KeyId
            && long.TryParse(request.Headers[TalnodorServerHmac.TimestampHeader], NumberStyles.None, CultureInfo.InvariantCulture, out long seconds)
            && (DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(seconds)).Duration() <= TalnodorServerHmac.ClockWindow
            && TalnodorServerHmac.Verify(request.Headers[TalnodorServerHmac.SignatureHeader], worker.Secret, seconds, body);
    }

    private static IResult Answer<T>(GaltarexResponse<T> response, int status = 200) => Results.Json(response, Json, statusCode: status);

    private static string Page(string body) =>
        $"<!doctype html><html><head><meta charset=\"utf-8\"><title>Talnodor sign-in (stand-in)</title></head><body><h1>Talnodor</h1>{body}</body></html>";
}
