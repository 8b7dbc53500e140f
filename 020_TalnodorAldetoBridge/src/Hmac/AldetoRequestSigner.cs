/*
 * Stamps an outgoing request with a Unix-seconds timestamp, a key id and a signature over the
 * timestamp, method, path and query, and body hash. The signature is built through AldetoHmac, so
 * a verifier rebuilding the canonical string from those headers and the request gets the same
 * value.
 */
using System.Net.Http.Headers;
using System.Globalization;

namespace Talnodor.Aldeto.Bridge.Hmac;

/// <summary>
/// Adds timestamp, signature and key-id headers to an outgoing request, matching AldetoHmac's
/// canonical string.
/// </summary>
public sealed class AldetoRequestSigner
{
    private readonly string _secret;
    private readonly string _kid;
    private readonly TimeProvider _clock;

    public AldetoRequestSigner(string secret, string kid, TimeProvider? clock = null)
    {
        // The secret is only null-checked here; an empty secret passes construction but makes
        // SignPayload throw when Sign runs.
        _secret = secret ?? throw new ArgumentNullException(nameof(secret));
        _kid = kid ?? throw new ArgumentNullException(nameof(kid));
        _clock = clock ?? TimeProvider.System;
    }

    public void Sign(HttpRequestMessage request, string body)
    {
        ArgumentNullException.ThrowIfNull(request);

        var uri = request.RequestUri ?? throw new InvalidOperationException("RequestUri must be set before signing.");
        // The injected TimeProvider lets tests fix the timestamp; ToUnixTimeSeconds drops the
        // fraction of a second.
        var timestamp = _clock.GetUtcNow().ToUnixTimeSeconds();
        var pathAndQuery = string.IsNullOrWhiteSpace(uri.PathAndQuery) ? "/" : uri.PathAndQuery;
        var hash = AldetoHmac.ComputeBodyHash(body);
        var signature = AldetoHmac.SignPayload(_secret, timestamp, request.Method.Method, pathAndQuery, hash);

        // Clearing earlier values first means signing the same request again leaves one current
        // timestamp, signature and key id instead of stale ones beside them.
        request.Headers.Remove(AldetoHmac.TimestampHeader);
        request.Headers.Remove(AldetoHmac.SignatureHeader);
        request.Headers.Remove(AldetoHmac.KidHeader);
        request.Headers.Add(AldetoHmac.TimestampHeader, timestamp.ToString(CultureInfo.InvariantCulture));
        request.Headers.Add(AldetoHmac.SignatureHeader, signature);
        request.Headers.Add(AldetoHmac.KidHeader, _kid);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }
}
