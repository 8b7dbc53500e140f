using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Galtarex.Match;
using Talnodor.Platform.Sdk.Auth;
using Talnodor.Platform.Sdk.Galtarex;
using Talnodor.Platform.StandIn;
using Server = Talnodor.Platform.StandIn.PlatformStandIn;

namespace Galtarex.Tests.PlatformStandIn;

/// <summary>The Talnodor platform stand-in, started in-process on a loopback port it picks.</summary>
internal sealed partial class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly HttpClient _browser;

    private StandIn(WebApplication app)
    {
        _app = app;
        Address = Server.Address(app);
        _browser = new HttpClient { BaseAddress = Address };
    }

    public Uri Address { get; }

    public static async Task<StandIn> StartAsync(long startingBalance = 0)
    {
        WebApplication app = Server.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"],
            new PlatformState(startingBalance));
        await app.StartAsync();
        return new StandIn(app);
    }

    /// <summary>What a player does in the browser: opens the link page, signs in by name and reads the device code.</summary>
    public async Task<string> DeviceCodeAsync(string linkUrl, string displayName)
    {
        using HttpResponseMessage page = await _browser.PostAsync(linkUrl, new FormUrlEncodedContent([new("displayName", displayName)]));
        page.EnsureSuccessStatusCode();
        return CodePattern().Match(await page.Content.ReadAsStringAsync()).Groups[1].Value;
    }

    /// <summary>A signed-in player's HttpClient (bearer from a device-code exchange) and its account id.</summary>
    public async Task<(string UserId, HttpClient Http)> SignInAsync(string displayName)
    {
        using var auth = new DeviceCodeClient(Address.ToString());
        var result = (DeviceCodeClient.ExchangeResult.Success)await auth.ExchangeAsync(await DeviceCodeAsync(auth.DeviceCodeWebUrl, displayName));
        var http = new HttpClient { BaseAddress = Address };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", result.Session.Token);
        return (result.Session.UserId, http);
    }

    /// <summary>The operator registers a worker: its key id and the credential line it reads on stdin.</summary>
    public async Task<(string KeyId, string Credential, string WorkerSecret, string PeerSecret)> RegisterWorkerAsync(string workerId)
    {
        using HttpResponseMessage response = await _browser.PostAsJsonAsync("/admin/workers", new { environment = "dev", workerId });
        using JsonDocument answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        string credential = answer.RootElement.GetProperty("credential").GetString()!;
        using JsonDocument secrets = JsonDocument.Parse(credential);
        return (answer.RootElement.GetProperty("workerKeyId").GetString()!, credential,
            secrets.RootElement.GetProperty("workerSecret").GetString()!, secrets.RootElement.GetProperty("peerSecret").GetString()!);
    }

    /// <summary>This build's release, as the client and the host compute it from the files beside them.</summary>
    public static GaltarexReleaseIdentity ThisBuild()
    {
        MatchIdentity identity = MatchIdentity.Load(AppContext.BaseDirectory, 0, null);
        using JsonDocument manifest = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "GameData", "Phase1", "content-manifest.json")));
        return new GaltarexReleaseIdentity("galtarex-test", identity.SdkVersion, MatchSimulation.SimCoreToken, identity.ContentHash,
            manifest.RootElement.GetProperty("protocolVersion").GetInt32(), identity.ContentSchemaVersion);
    }

    public async ValueTask DisposeAsync()
    {
        _browser.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    [GeneratedRegex("<code id=\"device-code\">([A-Z0-9-]+)</code>")]
    private static partial Regex CodePattern();
}
