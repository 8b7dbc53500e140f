namespace Galtarex.Accounts;

/// <summary>Who is playing: Kind is "user", "guest" or "simple"; only a user has a TalnodorUserId.</summary>
public sealed record PlayerIdentity(string Kind, string? TalnodorUserId, string DisplayName);

/// <summary>What the shell and UI see of the account: phase and identity, never the token.</summary>
public sealed record AccountSnapshot(AccountPhase Phase, PlayerIdentity Identity, string? FailureMessage, DateTimeOffset? ExpiresUtc);
