using Talnodor.Platform.Sdk.Galtarex;
using Galtarex.Contracts;

namespace Galtarex.Game;

/// <summary>
/// Everything needed to start a local or online Kill Point match.
///
/// Online access is now in two explicit authorities. Production/shared joins use
/// a renewable Galtarex access grant issued by the verified Talnodor host.
/// LAN/local work uses a separate owner grant issued by the explicit access
/// ceremony and held only in operating memory. The client adapter never lets a
/// caller choose a raw token transport or advertise an endpoint.
/// </summary>
public sealed record MatchLaunchPlan
{
    /// <summary>Render gameplay presentation. Headless tests and AI keep this false.</summary>
    public bool Interactive { get; init; }

    /// <summary>
    /// Offline only: opt-in tutorial discipline for the player slot. Guided
    /// learning pauses scheduled battle time until the player explicitly
    /// continues; AI opponents and online matches stay unaffected.
    /// </summary>
    public bool GuidedLearning { get; init; }

    /// <summary>User-selected presentation speed. Combat simulation ticks remain fixed.</summary>
    public LocalPacingMode Pacing { get; init; }

    /// <summary>
    /// Explicit LAN-only host grant. It is present only after the owner has
    /// exchanged private material in the access ceremony and has a currently
    /// admitted private LAN scope. The value is never loaded from launch files.
    /// </summary>
    public string? LanOwnerGrant { get; init; }

    /// <summary>The single authority for public/shared Talnodor-authorized joins.</summary>
    public GaltarexAdmissionTicket? PublicAdmission { get; init; }

    /// <summary>
    /// Internal host/LAN SDK child. It consumes already bound local material and
    /// never exposes the bearer as an app-visible disclosure.
    /// </summary>
    public GaltarexClient? PublicClient { get; init; }

    /// <summary>
    /// No initializer is set, so this stays null unless the caller assigns it, even though the type
    /// is non-nullable.
    /// </summary>
    public string Host { get; init; }

    /// <summary>
    /// Stays 0 unless the caller assigns a port.
    /// </summary>
    public int Port { get; init; }

    /// <summary>"challenger" or "host". A host owns the challenger's admission only on an authorized scope.</summary>
    public string Role { get; init; } = "challenger";

    /// <summary>
    /// Empty rather than null when the caller does not assign it.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    public string ClassId { get; init; } = string.Empty;

    /// <summary>
    /// Like Host, this is null when the caller does not assign it.
    /// </summary>
    public string TalnodorUserId { get; init; }

    /// <summary>
    /// Null when the caller does not assign it.
    /// </summary>
    public string IdentityKind { get; init; }

    public ScenarioDefinition? Scenario { get; init; }

    /// <summary>Online-only: keep the app alive on healthy Galtarex room checks after a match leaves the battlefield.</summary>
    public bool ReturnToBattlefield { get; init; }

    /// <summary>Optional scenario override.</summary>
    public ulong? Seed { get; init; }

    /// <summary>KP wager; both sides of an online match must agree on it.</summary>
    public long Pot { get; init; } = 1000L;

    /// <summary>
    /// Only role and interactivity appear in the text form, so logging a plan never prints grants,
    /// admission, client, identity or connection details; new members should stay out of it too.
    /// </summary>
    public override string ToString() => $"MatchLaunchPlan role={Role} interactive={Interactive}";
}
