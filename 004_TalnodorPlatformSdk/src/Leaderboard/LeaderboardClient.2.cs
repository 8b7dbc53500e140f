/*
 * Posts scores with an HMAC signature and reads leaderboard rows as JSON. A post serializes the
 * score once, signs the timestamp and body through TalnodorServerHmac.Sign, and sends that exact
 * body with timestamp and signature headers. The leaderboard read is a plain GET with no
 * signature. Both calls use relative paths, so the HttpClient needs a BaseAddress.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Talnodor.Platform.Sdk.Hmac;

namespace Talnodor.Platform.Sdk.Leaderboard;

/// <summary>Submits scores using the shared account backend leaderboard contract.</summary>
public sealed class LeaderboardClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly TimeProvider _clock;

    public LeaderboardClient(HttpClient http, TimeProvider? clock = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // Injecting a TimeProvider lets tests fix the signed timestamp. With the system clock, any
        // skew counts against the five-minute ClockWindow.
        _clock = clock ?? TimeProvider.System;
    }

    public async Task SubmitScoreAsync(
        string gameKey,
        object score,
        string sharedSecret,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gameKey);
        ArgumentException.ThrowIfNullOrEmpty(sharedSecret);

        // The body string is serialized once and used for both the signature and the content, so
        // the signed text is exactly the text sent.
        var body = JsonSerializer.Serialize(score, Json);
        var timestamp = _clock.GetUtcNow().ToUnixTimeSeconds();
        var signature = TalnodorServerHmac.Sign(sharedSecret, timestamp, body);

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"/api/leaderboard/{gameKey}/score")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        // These header names match the TalnodorServerHmac constants. The invariant culture keeps
        // the timestamp in the same digits that were signed.
        request.Headers.Add("X-Aldeto-Timestamp", timestamp.ToString(CultureInfo.InvariantCulture));
        request.Headers.Add("X-Aldeto-Sig", signature);

        using var response = await _http
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        // A non-success status throws HttpRequestException, so a rejected signature surfaces as an
        // exception.
        response.EnsureSuccessStatusCode();
    }

    public Task SubmitSurvivalAsync(
        string gameKey,
        SurvivalScore score,
        string sharedSecret,
        CancellationToken cancellationToken = default) =>
        SubmitScoreAsync(gameKey, score, sharedSecret, cancellationToken);

    public async Task<IReadOnlyList<LeaderboardEntry>> GetLeaderboardAsync(
        string gameTypeId,
        CancellationToken cancellationToken = default)
    {
        var rows = await _http.GetFromJsonAsync<List<LeaderboardEntry>>(
                $"/api/game/leaderboard/{gameTypeId}",
                Json,
                cancellationToken)
            .ConfigureAwait(false);
        // A JSON null response body becomes an empty list instead of null.
        return rows ?? [];
    }
}
