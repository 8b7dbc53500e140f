using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Talnodor.Platform.Sdk.Auth;
using Talnodor.Platform.Sdk.Galtarex;
using Galtarex.Contracts;

namespace Galtarex.Accounts;

/// <summary>The client shell's account owner: one TalnodorSession plus a LocalGuest.
/// One bearer serves all platform games (SDK fact — games have no login surface of
/// their own). The session token never leaves protected disk storage; the shell and
/// UI see identity + phase only. Save/load never consults this type.</summary>
public sealed class AccountService : IDisposable
{
    private readonly TalnodorSessionStore _sessions;
    private readonly GuestProfileStore _guests;
    private readonly DeviceCodeClient _client;
    private readonly HttpClient _platform;
    private readonly object _gate = new();
    private AccountSnapshot _snapshot;
    private GuestProfile _guest;
    private CancellationTokenSource? _signInCts;

    /// <summary>Starts from protected disk state, never the network.</summary>
    public AccountService(
        GaltarexAccountsConfig config,
        HttpMessageHandler? handler = null,
        HttpMessageHandler? platformHandler = null)
    {
        if (!config.Enabled)
        {
            PlatformProblem = "Accounts are disabled; offline and LAN play remain available.";
        }
        string guestDirectory = config.ResolveDirectory();
        try
        {
            config.ResolveSessionDirectory();
        }
        catch (ArgumentException ex)
        {
            // A disabled-accounts message takes priority over the directory error, because only
            // the first problem is kept.
            if (PlatformProblem is null)
            {
                PlatformProblem = ex.Message;
            }
            // The session directory could not be resolved, so the config is rewritten to a
            // loopback dev target. This lets the stores and clients still be built, while
            // PlatformProblem blocks every platform request and sign-in.
            config = config with { Environment = "dev", PlatformBaseUrl = "http://127.0.0.1" };
        }
        _sessions = new TalnodorSessionStore(config.ResolveSessionDirectory());
        _guests = new GuestProfileStore(guestDirectory);
        _client = new DeviceCodeClient(config.ResolveBaseUrl(), handler);
        var baseAddress = new Uri(config.ResolveBaseUrl() + "/");
        _platform = new HttpClient(new PlatformAuthorization(
            this, baseAddress, config.Environment, platformHandler)) { BaseAddress = baseAddress };
        Matches = new GaltarexClient(_platform, config.Environment);
        PublicMatches = config.PublicMatches && PlatformProblem is null;
        Environment = config.Environment;
        _guest = _guests.LoadOrCreate();
        // When any platform problem is set, the stored session is never read, so the player always
        // starts signed out as the guest.
        TalnodorSession? stored = PlatformProblem is null ? _sessions.Load() : null;
        if (stored is { IsActive: true })
        {
            _snapshot = new AccountSnapshot(
                AccountPhase.SignedIn, UserIdentity(stored), null, stored.ExpiresUtc);
            return;
        }
        // A session exists on disk but is no longer active. The player falls back to the guest
        // identity, with a prompt to sign in again.
        if (stored is not null)
        {
            _snapshot = new AccountSnapshot(
                AccountPhase.SignedOut, GuestIdentity(), "Your Talnodor session expired — sign in again.", ExpiresUtc: null);
            return;
        }
        _snapshot = new AccountSnapshot(
            AccountPhase.SignedOut, GuestIdentity(), PlatformProblem, ExpiresUtc: null);
    }

    public AccountSnapshot Snapshot { get { lock (_gate) return _snapshot; } }

    public GaltarexClient Matches { get; }

    public bool PublicMatches { get; }

    public string? PlatformProblem { get; }

    public string Environment { get; }

    public PlayerIdentity StartSimpleSession() => new("simple", null, SimpleSessionName);

    public string DeviceCodeUrl => _client.DeviceCodeWebUrl;

    /// <summary>The shell already parsed two groups of four (the TalnodorLogin
    /// contract: never split a kebab slug). Exchange runs off the UI thread, one
    /// at a time, with a cancellable token; the code is never logged or echoed.</summary>
    public void BeginSignIn(string code)
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            if (PlatformProblem is { } platformProblem)
            {
                _snapshot = _snapshot with { Phase = AccountPhase.Failed, FailureMessage = platformProblem };
                return;
            }
            if (_snapshot.Phase == AccountPhase.Exchanging)
            {
                return; // at most one exchange in flight
            }
            cts = new CancellationTokenSource();
            // The previous token source is disposed only here, after a new exchange is admitted.
            // The Exchanging check above means no exchange is using it by then.
            _signInCts?.Dispose();
            _signInCts = cts;
            _snapshot = _snapshot with { Phase = AccountPhase.Exchanging, FailureMessage = null };
        }
        // This is fire-and-forget. All results and state changes flow back through _gate inside
        // RunExchangeAsync.
        _ = RunExchangeAsync(code, cts);
    }

    /// <summary>Cancels the exchange in flight; play continues as the guest.</summary>
    public void CancelSignIn()
    {
        lock (_gate)
        {
            _signInCts?.Cancel();
        }
    }

    /// <summary>Clears the stored session. Local records stay on this machine, tagged
    /// as the player who created them; nothing is uploaded or reassigned.</summary>
    public void SignOut()
    {
        lock (_gate)
        {
            _signInCts?.Cancel();
            _signInCts = null;
            _sessions.Clear();
            _snapshot = new AccountSnapshot(
                AccountPhase.SignedOut, GuestIdentity(), PlatformProblem, ExpiresUtc: null);
        }
    }

    public void RenameGuest(string name)
    {
        lock (_gate)
        {
            _guest = _guests.SetName(name);
            // A signed-in user's identity is left alone. The new name shows once the player falls
            // back to the guest.
            if (_snapshot.Identity.Kind == "guest")
            {
                _snapshot = _snapshot with { Identity = GuestIdentity() };
            }
        }
    }

    private async Task RunExchangeAsync(string code, CancellationTokenSource cts)
    {
        DeviceCodeClient.ExchangeResult result = await _client.ExchangeAsync(code, cts.Token).ConfigureAwait(false);
        lock (_gate)
        {
            // The exchange result is kept only when this exchange's own token source is still
            // current. SignOut and Dispose null the field, so a result that completes after either
            // is dropped. A call that only cancels leaves the field in place, so an outcome from
            // an exchange that ignores its token can still land.
            if (!ReferenceEquals(_signInCts, cts))
            {
                return; // cancelled, or signed out: the stale outcome is discarded
            }
            switch (result)
            {
                case DeviceCodeClient.ExchangeResult.Success success:
                    _sessions.Save(success.Session);
                    _snapshot = new AccountSnapshot(
                        AccountPhase.SignedIn,
                        UserIdentity(success.Session),
                        null,
                        success.Session.ExpiresUtc);
                    break;
                case DeviceCodeClient.ExchangeResult.Failure failure:
                    // On failure, a still-active stored session keeps the player signed in as that
                    // user. Only the phase and message report the failure.
                    var existing = _sessions.Load();
                    _snapshot = existing is { IsActive: true }
                        ? new AccountSnapshot(
                            AccountPhase.Failed, UserIdentity(existing), failure.Message, existing.ExpiresUtc)
                        : new AccountSnapshot(
                            AccountPhase.Failed, GuestIdentity(), failure.Message, ExpiresUtc: null);
                    break;
            }
        }
    }

    private static PlayerIdentity UserIdentity(TalnodorSession session) => new(
        "user",
        session.UserId,
        string.IsNullOrWhiteSpace(session.DisplayName) ? "Talnodor User" : session.DisplayName);

    private PlayerIdentity GuestIdentity() => new("guest", null, _guest.Name);

    public void Dispose()
    {
        lock (_gate)
        {
            _signInCts?.Cancel();
            _signInCts?.Dispose();
            _signInCts = null;
        }
        _client.Dispose();
        _platform.Dispose();
    }

    /// <summary>
    /// This is computed once per process, so every simple session in one run shares the same name.
    /// For example, Next returning 42 gives "Wanderer-0042".
    /// </summary>
    private static readonly string SimpleSessionName = $"Wanderer-{Random.Shared.Next(0, 10000):D4}";

    /// <summary>One locked validator for every platform request: it attaches the
    /// active session's bearer. Simple play never touches this path.</summary>
    private sealed class PlatformAuthorization(
        AccountService owner, Uri expected, string environment, HttpMessageHandler? inner)
        : DelegatingHandler(inner ?? new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // This throws before any network I/O when accounts are disabled or misconfigured.
            if (owner.PlatformProblem is { } problem)
            {
                throw new InvalidOperationException(problem);
            }
            Uri? uri = request.RequestUri;
            // Exactly this host:port-origin platform + this one environment's game prefix.
            if (uri is null
                || uri.GetLeftPart(UriPartial.Authority) != expected.GetLeftPart(UriPartial.Authority)
                || !uri.AbsolutePath.StartsWith(
                    "/api/games/galtarex/v1/" + environment + "/", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Account authorization cannot leave its platform and environment.");
            }
            lock (owner._gate)
            {
                // The session is re-read from storage under the gate on every request. A sign-out
                // or expiry therefore takes effect on the next call. Expired sessions are sent
                // without any Authorization header.
                var session = owner._sessions.Load();
                if (session is not null && session.IsActive)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
                }
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
