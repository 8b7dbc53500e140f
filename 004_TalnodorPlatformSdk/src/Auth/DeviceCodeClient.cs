/*
 * Exchanges a device code typed by the player for a platform session by posting it to the exchange
 * route, resolved against the client's base address. The HTTP client is either borrowed from the
 * caller or built from a base URL and then owned, and only an owned client is released by Dispose.
 * ExchangeAsync turns each handled outcome into a Success or Failure result: a non-success status
 * carries the platform's error text, while cancellation and HTTP or JSON errors become fixed
 * messages rather than exceptions.
 */
using System.Net.Http.Json;

namespace Talnodor.Platform.Sdk.Auth;

/// <summary>
/// Device-code sign-in: the player opens DeviceCodeWebUrl in a browser, reads the code shown there
/// and types it into the game, which exchanges it here for a TalnodorSession.
/// </summary>
public sealed class DeviceCodeClient : IDisposable
{
    public const string ExchangeRoute = "api/auth/device-code/exchange";

    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    /// <summary>Uses the caller's HttpClient and its BaseAddress; the client is not disposed.</summary>
    public DeviceCodeClient(HttpClient http)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    public DeviceCodeClient(string baseUrl, HttpMessageHandler? handler = null)
    {
        // A trailing slash is forced so that relative routes resolve beneath the base path. For
        // example, a base of .../v1 becomes .../v1/, so the exchange route and "link" land under
        // v1 instead of replacing it.
        _http = new HttpClient(handler ?? new HttpClientHandler()) { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/", UriKind.Absolute) };
        _ownsHttp = true;
    }

    /// <summary>The page where a signed-in browser shows the player's code.</summary>
    public string DeviceCodeWebUrl => new Uri(_http.BaseAddress!, "link").ToString();

    public async Task<ExchangeResult> ExchangeAsync(string code, CancellationToken cancellationToken = default)
    {
        var request = new DeviceCodeExchangeRequest("device-code", code, null, Environment.MachineName, Environment.MachineName, "");
        try
        {
            using var response = await _http.PostAsJsonAsync(ExchangeRoute, request, SdkJsonContext.Default.DeviceCodeExchangeRequest, cancellationToken).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return new ExchangeResult.Failure(TalnodorIdentityClient.ReadError(body));
            var session = System.Text.Json.JsonSerializer.Deserialize(body, SdkJsonContext.Default.TalnodorSession);
            // A session counts only when both UserId and Token are non-empty. A null
            // deserialization, or either field missing, yields Failure.
            return session is { UserId.Length: > 0, Token.Length: > 0 }
                ? new ExchangeResult.Success(session)
                : new ExchangeResult.Failure("The platform returned no session.");
        }
        catch (OperationCanceledException)
        {
            return new ExchangeResult.Failure("Sign-in was cancelled.");
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException)
        {
            return new ExchangeResult.Failure("The platform could not be reached.");
        }
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }

    public abstract record ExchangeResult
    {
        /// <summary>
        /// The private constructor makes Success and Failure the only possible results, so callers
        /// can match on exactly these two.
        /// </summary>
        private ExchangeResult() { }

        public sealed record Success(TalnodorSession Session) : ExchangeResult;

        public sealed record Failure(string Message) : ExchangeResult;
    }
}
