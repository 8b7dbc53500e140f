namespace Galtarex.Net;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// A rejected verb (WM-4 <c>rejectedVerb</c>) — the named verb was not applied.
/// </summary>
public sealed record VerbRejected
{
    /// <summary>Verb name as it appeared on the wire.</summary>
    public string Verb { get; init; } = string.Empty;

    /// <summary>Refusal code.</summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>Human-readable refusal detail.</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>Forward-compatibility bag for additive rejectedVerb fields.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

/// <summary>
/// A whole-lobby notice (WM-4 <c>serverNotice</c>).
/// Distinct from per-verb <c>rejectedVerb</c> rejections.
/// </summary>
public sealed record ServerNotice
{
    /// <summary>Notice code.</summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>Human-readable notice detail.</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>Forward-compatibility bag for additive serverNotice fields.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
