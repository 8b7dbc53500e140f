namespace Talnodor.Platform.Sdk.Config;

/// <summary>Which platform a client talks to; TalnodorEndpoints.For picks the base URL from it.</summary>
public enum TalnodorEnvironment
{
    Production,
    Development
}
