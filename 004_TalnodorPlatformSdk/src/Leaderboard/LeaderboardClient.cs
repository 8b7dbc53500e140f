/*
 * Sends and reads leaderboard data through a caller-supplied HttpClient, using relative paths that
 * depend on its base address. Signed submission serialises the score once, signs the timestamp and
 * that exact body with TalnodorServerHmac.Sign, and sends both values as headers. The survival and
 * external-score wrappers feed into that signed path. Local submission posts with no signature
 * headers. Reads either deserialise the external leaderboard directly or map a private wire shape
 * to LeaderboardEntry.
 */
using System.Net.Http.Json;
using System.Text;
using System.Globalization;
using System.Text.Json;
using Talnodor.Platform.Sdk.Hmac;

namespace Talnodor.Platform.Sdk.Leaderboard;

/// <summary>Generic XYZ leaderboard client that never assumes a fixed score schema.</summary>
public sealed class LeaderboardClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading for every call here; changing
    /// them also changes the bytes that get signed.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly TimeProvider _clock;

    /// <summary>Creates a client for the supplied fully authorised HTTP client.</summary>
    public LeaderboardClient(HttpClient http, TimeProvider? clock = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // An injected TimeProvider lets tests fix the timestamp, and with it the signature.
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Submits an arbitrary server-authored score object with HMAC headers.</summary>
    public async Task SubmitScoreAsync(string gameKey, object score, string sharedSecret, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gameKey);
        ArgumentException.ThrowIfNullOrEmpty(sharedSecret);
        // The same string is signed and sent as content, so the signature covers exactly the bytes
        // the server receives.
        var body = JsonSerializer.Serialize(score, Json);
        // Whole seconds only: an instant 1.9 s after the epoch gives 1.
        var ts = _clock.GetUtcNow().ToUnixTimeSeconds();
        var sig = TalnodorServerHmac.Sign(sharedSecret, ts, body);
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"/api/leaderboard/{Uri.EscapeDataString(gameKey)}/score")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        // Invariant formatting keeps this header identical to the number in the signed message.
        request.Headers.Add(TalnodorServerHmac.TimestampHeader, ts.ToString(CultureInfo.InvariantCulture));
        request.Headers.Add(TalnodorServerHmac.SignatureHeader, sig);

        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A non-success status throws HttpRequestException, so callers only see completion on
        // success.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Compatibility wrapper that submits a survival score object with HMAC headers.</summary>
    public Task SubmitSurvivalAsync(string gameKey, SurvivalScore score, string sharedSecret, CancellationToken cancellationToken = default)
        => SubmitScoreAsync(gameKey, score, sharedSecret, cancellationToken);

    /// <summary>Submits external scores using the shared secret.</summary>
    public Task SubmitScoresAsync(string gameKey, ExternalScoreSubmission scores, string sharedSecret,
        CancellationToken cancellationToken = default)
        => SubmitScoreAsync(gameKey, scores, sharedSecret, cancellationToken);

    /// <summary>Submits external scores through the local endpoint without HMAC headers.</summary>
    public async Task SubmitLocalScoresAsync(string gameKey, ExternalScoreSubmission scores,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gameKey);
        using var response = await _http.PostAsJsonAsync(
            $"/api/leaderboard/{Uri.EscapeDataString(gameKey)}/local/score", scores, Json, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Retrieves an external leaderboard definition generically at runtime.</summary>
    public Task<ExternalLeaderboard?> GetExternalLeaderboardAsync(string gameKey, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gameKey);
        // Yields null when the response body is JSON null; a non-success status throws.
        return _http.GetFromJsonAsync<ExternalLeaderboard>(
            $"/api/leaderboard/{Uri.EscapeDataString(gameKey)}", Json, cancellationToken);
    }

    /// <summary>
    /// A null id becomes an empty path segment instead of throwing. A null response or missing
    /// Scores gives an empty list, and each UserId becomes PlayerId with Fields left null.
    /// </summary>
    public async Task<IReadOnlyList<LeaderboardEntry>> GetLeaderboardAsync(string gameTypeId, CancellationToken cancellationToken = default)
        => (await _http.GetFromJsonAsync<LeaderboardResponse>($"/api/game/leaderboard/{Uri.EscapeDataString(gameTypeId ?? string.Empty)}", Json, cancellationToken).ConfigureAwait(false))
            ?.Scores?.Select(score => new LeaderboardEntry(score.UserId, score.DisplayName, score.Score, score.Rank)).ToList()
            ?? new List<LeaderboardEntry>();

    private sealed record LeaderboardResponse(List<LeaderboardWireEntry> Scores);
    private sealed record LeaderboardWireEntry(string UserId, string DisplayName, long Score, int Rank);
}
