/*
 * System.Text.Json records for a server catalog: a schema version, an optional default target id
 * and a list of server targets, each with an id, host, port, staff-only flag and aliases.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Distribution;

public sealed record ServerCatalogDocument
{
    public const int MaxSupportedSchemaVersion = 1;

    public int SchemaVersion { get; init; } = 1;
    public DateTimeOffset? GeneratedAt { get; init; }
    public string? DefaultTargetId { get; init; }
    public List<ServerTargetEntry> Targets { get; init; } = [];

    /// <summary>
    /// On deserialization, JSON properties with no matching member are collected here and written
    /// back on serialization, so unknown fields survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; init; } = [];
}

public sealed record ServerTargetEntry
{
    public required string Id { get; init; }
    public string? Label { get; init; }
    public required string Host { get; init; }
    /// <summary>
    /// Stays 0 when the JSON omits the port.
    /// </summary>
    public int Port { get; init; }
    public bool StaffOnly { get; init; }
    public List<string> Aliases { get; init; } = [];

    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; init; } = [];
}
