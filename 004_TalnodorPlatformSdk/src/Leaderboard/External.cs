using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Leaderboard;

/// <summary>Generic external leaderboard response from the XYZ platform.</summary>
public sealed record ExternalLeaderboard(
    string GameKey,
    string DisplayName,
    IReadOnlyList<ExternalLeaderboardCategory> Categories,
    DateTime? LastUpdatedUtc);

/// <summary>A ranked external leaderboard entry. Additional fields are preserved.</summary>
public sealed record LeaderboardEntry(
    string PlayerId,
    string? DisplayName,
    long Score,
    int Rank)
{
    /// <summary>
    /// JSON properties with no matching member are collected here by name. It stays null when there
    /// are none.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Fields { get; init; }
}
