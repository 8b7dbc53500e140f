namespace Talnodor.Platform.Sdk.Config;

/// <summary>
/// Process configuration only.
/// </summary>
public sealed class TalnodorClientOptions
{
    /// <summary>
    /// Unless set, requests go to the production endpoints.
    /// </summary>
    public TalnodorEndpoints Endpoints { get; init; } = TalnodorEndpoints.Production;

    /// <summary>
    /// Sent as `Authorization: Bearer …`. Never log.
    /// </summary>
    public string? BearerToken { get; init; }

    /// <summary>
    /// This default user agent applies when none is configured.
    /// </summary>
    public string UserAgent { get; init; } = "Talnodor.Platform.Sdk";
}
