namespace Galtarex.Contracts;

/// <summary>
/// The stable wire tokens for <see cref="MatchPhase"/>.
/// </summary>
public static class MatchPhases
{
    /// <summary>
    /// Idle doubles as the fallback in both directions. Unlisted enum values write "idle", and
    /// unrecognised tokens read back as Idle. The string switch in FromWireToken is case-sensitive,
    /// unlike IdentityKinds.
    /// </summary>
    public const string Idle = "idle";
    public const string Seating = "seating";
    public const string Prep = "prep";
    /// <summary>
    /// The token is "intro", not the member name, so tokens cannot be derived from enum names.
    /// </summary>
    public const string WaveIntro = "intro";
    public const string Fighting = "fighting";
    public const string Breather = "breather";
    public const string Settled = "settled";

    /// <summary>The phase's stable on-the-wire token (see <see cref="MatchPhases"/>).</summary>
    public static string ToWireToken(this MatchPhase phase) => phase switch
    {
        MatchPhase.Seating => Seating,
        MatchPhase.Prep => Prep,
        MatchPhase.WaveIntro => WaveIntro,
        MatchPhase.Fighting => Fighting,
        MatchPhase.Breather => Breather,
        MatchPhase.Settled => Settled,
        _ => Idle,
    };

    /// <summary>Parses a wire token back to its phase; unrecognised tokens read as Idle.</summary>
    public static MatchPhase FromWireToken(string token) => token switch
    {
        Seating => MatchPhase.Seating,
        Prep => MatchPhase.Prep,
        WaveIntro => MatchPhase.WaveIntro,
        Fighting => MatchPhase.Fighting,
        Breather => MatchPhase.Breather,
        Settled => MatchPhase.Settled,
        _ => MatchPhase.Idle,
    };
}
