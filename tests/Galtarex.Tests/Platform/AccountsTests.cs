/*
 * Exercises the account service against scripted HTTP handlers instead of a live platform. Each
 * test gets its own temp directory as the data directory, removed on Dispose. Sign-in is started
 * with a device code and SettledAsync polls until the exchange phase ends. The tests then check
 * the request sent, the snapshot's phase and identity, what the session store on disk holds, and
 * that later calls carry the stored token.
 */
using System.Net;
using Galtarex.Accounts;
using Galtarex.Contracts;
using Talnodor.Platform.Sdk.Auth;

namespace Galtarex.Tests.Platform;

public sealed class AccountsTests : IDisposable
{
    /// <summary>
    /// A fresh temp subdirectory per test, since xUnit creates a new instance for each test method.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("galtarex-accounts-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    // The handlers answer every call, so the loopback origin is never contacted.
    private GaltarexAccountsConfig Config => new() { Environment = "dev", PlatformBaseUrl = "http://127.0.0.1:9", DataDirectory = _directory };

    private static async Task<AccountSnapshot> SettledAsync(AccountService accounts)
    {
        // Waits at most 200 × 25 ms, about five seconds, and returns the snapshot even if the
        // exchange is still running, so a hang shows as a wrong phase.
        for (int i = 0; i < 200 && accounts.Snapshot.Phase == AccountPhase.Exchanging; i++) await Task.Delay(25);
        return accounts.Snapshot;
    }

    [Fact]
    public async Task DeviceCodeSignIn_StoresTheSessionAndAuthorizesGaltarexCalls()
    {
        long expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        // The exchange answer expires an hour ahead, so the stored session is still active.
        var auth = new ScriptedHandler((_, _) => ScriptedHandler.Json($$"""{"userId":"u-7","displayName":"Ana","token":"secret-token","expiresAtUnix":{{expires}}}"""));
        var platform = new ScriptedHandler((_, _) => ScriptedHandler.Json("""{"value":[],"error":null}"""));
        using var accounts = new AccountService(Config, auth, platform);

        accounts.BeginSignIn("ABCD-EFGH");
        var snapshot = await SettledAsync(accounts);
        var rooms = await accounts.Matches.RoomsAsync();

        var (exchange, body) = Assert.Single(auth.Seen);
        Assert.Equal("/api/auth/device-code/exchange", exchange.RequestUri!.AbsolutePath);
        Assert.Contains("\"code\":\"ABCD-EFGH\"", body);
        Assert.Equal(AccountPhase.SignedIn, snapshot.Phase);
        Assert.Equal(new PlayerIdentity("user", "u-7", "Ana"), snapshot.Identity);
        // A new store over the same session directory reads back the token the sign-in saved.
        Assert.Equal("secret-token", new TalnodorSessionStore(Config.ResolveSessionDirectory()).Load()!.Token);
        Assert.True(rooms.IsSuccess);
        // The Galtarex rooms call carries the token from the exchange as its Authorization
        // parameter.
        Assert.Equal("secret-token", Assert.Single(platform.Seen).Request.Headers.Authorization!.Parameter);
        Assert.Equal("/api/games/galtarex/v1/dev/rooms", platform.Seen[0].Request.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task DeviceCodeSignIn_FailureKeepsTheGuestAndShowsThePlatformReason()
    {
        // A 400 whose error field is the text the snapshot must show unchanged.
        var auth = new ScriptedHandler((_, _) => ScriptedHandler.Json("""{"error":"That code has expired."}""", HttpStatusCode.BadRequest));
        using var accounts = new AccountService(Config, auth);

        accounts.BeginSignIn("ABCD-EFGH");
        var snapshot = await SettledAsync(accounts);

        Assert.Equal(AccountPhase.Failed, snapshot.Phase);
        Assert.Equal("That code has expired.", snapshot.FailureMessage);
        Assert.Equal("guest", snapshot.Identity.Kind);
        // Nothing is saved on failure, so Load returns null.
        Assert.Null(new TalnodorSessionStore(Config.ResolveSessionDirectory()).Load());
    }

    [Fact]
    public void SessionStore_SavesLoadsAndClears()
    {
        var store = new TalnodorSessionStore(Path.Combine(_directory, "sessions"));
        var session = new TalnodorSession("u-7", "Ana", "secret-token", DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds());

        store.Save(session);
        var loaded = store.Load();

        Assert.Equal(session, loaded);
        Assert.True(loaded!.IsActive);
        // An expiry of 1, long past, makes the same session inactive.
        Assert.False((session with { ExpiresAtUnix = 1 }).IsActive);
        // On Unix the session file must be readable and writable by its owner alone.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(_directory, "sessions", TalnodorSessionStore.FileName)));
        store.Clear();
        Assert.Null(store.Load());
    }
}
