namespace Galtarex.Contracts;

/// <summary>
/// The identity kinds a challenger can be recorded with.
/// </summary>
/// <remarks>
///   * <c>user</c>    — a signed user identity.
///   * <c>guest</c>   — a guest identity.
///   * <c>simple</c>  — a no-handle fallback.
///   * <c>aldeto</c> — a Aldeto player identity.
/// </remarks>
public static class IdentityKinds
{
    /// <summary>
    /// These tokens are compared case-insensitively by IsIdBearing and IsKnown. Renaming a value
    /// changes which stored kinds count as known or as carrying a user id. ChallengerResult
    /// defaults to Simple when no kind is given.
    /// </summary>
    public const string User = "user";
    public const string Guest = "guest";
    public const string Simple = "simple";
    public const string Aldeto = "aldeto";

    /// <summary>
    /// True for kinds that carry a <c>TalnodorUserId</c> — both
    /// <see cref="User"/> and <see cref="Aldeto"/> identities.
    /// </summary>
    public static bool IsIdBearing(string kind)
        => string.Equals(kind, User, System.StringComparison.OrdinalIgnoreCase)
           || string.Equals(kind, Aldeto, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts the four-kind vocabulary, case-insensitively.
    /// </summary>
    public static bool IsKnown(string kind)
        => string.Equals(kind, User, System.StringComparison.OrdinalIgnoreCase)
           || string.Equals(kind, Guest, System.StringComparison.OrdinalIgnoreCase)
           || string.Equals(kind, Simple, System.StringComparison.OrdinalIgnoreCase)
           || string.Equals(kind, Aldeto, System.StringComparison.OrdinalIgnoreCase);
}
