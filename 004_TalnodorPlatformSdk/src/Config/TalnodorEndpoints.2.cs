namespace Talnodor.Platform.Sdk.Config;

/// <summary>
/// Base URLs only. Preserves WP8D guidance: no proxy resolution,
/// no bypass of WebView2/MAUI platform semantics.
/// </summary>
public sealed class TalnodorEndpoints
{
    /// <summary>
    /// Canonical Talnodor product/API host.
    /// </summary>
    public static TalnodorEndpoints Production { get; } = new()
    {
        PlatformBaseUrl = new Uri("https://www.talnodor.example", UriKind.Absolute)
    };

    /// <summary>
    /// Both factories build this with UriKind.Absolute, so a relative or invalid string throws
    /// instead of producing an endpoint.
    /// </summary>
    public required Uri PlatformBaseUrl { get; init; }

    /// <summary>Auth/API host for a non-default development builder.</summary>
    public static TalnodorEndpoints ForBaseUrl(string baseUrl) => new()
    {
        PlatformBaseUrl = new Uri(baseUrl, UriKind.Absolute)
    };

    /// <summary>
    /// Select production, or a local/development base URL only when the signed
    /// builder selects a non-production environment. An omitted development URL
    /// remains the platform default rather than inventing another endpoint.
    /// </summary>
    public static TalnodorEndpoints For(
        TalnodorEnvironment environment,
        string? developmentBaseUrl = null)
    {
        // A development URL is used only for the Development environment and only when it is
        // non-blank; every other case returns the shared Production instance.
        if (environment != TalnodorEnvironment.Development ||
            string.IsNullOrWhiteSpace(developmentBaseUrl))
        {
            return Production;
        }
        return ForBaseUrl(developmentBaseUrl);
    }
}
