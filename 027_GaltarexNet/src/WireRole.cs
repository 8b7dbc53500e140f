namespace Galtarex.Net;

/// The wire role names: master or challenger.
public static class WireRole
{
    /// <summary>
    /// These literal lowercase strings travel on the wire, so changing one changes the protocol.
    /// </summary>
    public const string Master = "master";
    public const string Challenger = "challenger";
}
