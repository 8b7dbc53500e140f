namespace Talnodor.Platform.Sdk.Config
{
    /// <summary>
    /// Optional overrides for the platform clients: the endpoints to use, a
    /// bearer token and the user agent.
    /// </summary>
    public sealed class TalnodorClientOptions
    {
        /// <summary>
        /// Without an override every client uses the shared production endpoints instance.
        /// </summary>
        public TalnodorEndpoints Endpoints { get; init; } = TalnodorEndpoints.Production;
        public string? BearerToken { get; init; }
        public string UserAgent { get; init; } = "Talnodor.Platform.Sdk";
    }
}
