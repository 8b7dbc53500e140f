using Galtarex.Contracts.Login;

namespace Galtarex.Accounts;

/// <summary>The login lifecycle.</summary>
public enum AccountPhase
{
    /// <summary>Not signed in this session.</summary>
    SignedOut,
    /// <summary>An auth code arrived; its token/account lookup is in flight.</summary>
    Exchanging,
    /// <summary>Signed in.</summary>
    SignedIn,
    /// <summary>The exchange failed.</summary>
    Failed,

    // The client's names for the exchange in flight.
    Signing = Exchanging,
    SigningIn = Exchanging,
}
