namespace Galtarex.Net;

/// The kinds of server a client may reach.
public static class ServerKinds
{
    /// <summary>
    /// Literal lowercase strings naming the server kind. Changing one changes what is compared
    /// across the wire.
    /// </summary>
    public const string Match = "match";
    public const string Battlefield = "battlefield";
}
