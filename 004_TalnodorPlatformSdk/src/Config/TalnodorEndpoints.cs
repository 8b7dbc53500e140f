using System;

namespace Talnodor.Platform.Sdk.Config
{
    /// <summary>
    /// Where the platform lives.  Production is the default.  When you run a
    /// local copy of the website for development, create a TalnodorEndpoints
    /// pointing at it and hand it to your client.
    /// </summary>
    public sealed class TalnodorEndpoints
    {
        /// <summary>
        /// Shared instance; init-only properties keep it from being changed after construction.
        /// </summary>
        public static TalnodorEndpoints Production { get; } = new TalnodorEndpoints
        {
            PlatformBaseUrl = new Uri("https://www.platform-host.example", UriKind.Absolute),
        };

        public required Uri PlatformBaseUrl { get; init; }

        /// <summary>
        /// Throws UriFormatException when the string is not an absolute URI.
        /// </summary>
        public static TalnodorEndpoints ForBaseUrl(string baseUrl)
            => new TalnodorEndpoints { PlatformBaseUrl = new Uri(baseUrl, UriKind.Absolute) };

        /// <summary>Derive endpoints from an environment name and an optional
        /// location.  Development uses the given location when one is supplied;
        /// every other case uses production.</summary>
        public static TalnodorEndpoints For(
            TalnodorEnvironment environment, string? developmentBaseUrl = null)
        {
            // A Development request with a blank or whitespace location falls back to production.
            if (environment == TalnodorEnvironment.Development
                && !string.IsNullOrWhiteSpace(developmentBaseUrl))
                return ForBaseUrl(developmentBaseUrl);

            return Production;
        }
    }
}
