using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galtarex.Net;

/// <summary>
/// Sent as the first text message on the WebSocket connection.
/// Loadout and any future fields round-trip with extra-data preservation.
/// Optional identity fields are issued by Talnodor signin and verified at join.
/// </summary>
public sealed record JoinRequest
{
    /// <summary>
    /// Builder LAN host grant. When set, the session may assign IsLanOwner even if builder mode
    /// was finished during setup. Typically TabletGrants.LanPlaytestToken.
    /// </summary>
    public string? LanOwnerGrant { get; init; }

    /// <summary>
    /// Replaces the generated record ToString, which would print every property including
    /// LanOwnerGrant and TalnodorUserId; only Role appears.
    /// </summary>
    public override string ToString() => "JoinRequest role=" + Role;

    /// <summary>challenger or spectator.</summary>
    public string Role { get; init; } = "challenger";

    public string DisplayName { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to a fresh instance, so Compat is non-null even when the field is omitted.
    /// </summary>
    public JoinCompat Compat { get; init; } = new();

    public ChallengerLoadout? Loadout { get; init; }

    public string? TalnodorUserId { get; init; }

    public string? IdentityKind { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
