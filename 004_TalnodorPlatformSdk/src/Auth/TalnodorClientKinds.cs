namespace Talnodor.Platform.Sdk.Auth;

/// <summary>
/// Canonical client-kind identifiers.
/// </summary>
public static class TalnodorClientKinds
{
    public const string Mobile = "mobile";
    public const string Game   = "game";
}
