/*
 * JSON shapes for a local documentation engine: its current transport state, a history of status
 * changes, transport and image settings, and proxied HTTP requests and responses whose bodies
 * travel as Base64 text. Both enums are written as member names, not numbers, wherever they
 * appear.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Documentation;

public sealed class DocumentationTransportUpdate
{
    /// <summary>
    /// The generic JsonStringEnumConverter&lt;T&gt; works with the source-generated context, so
    /// renaming an enum member changes the JSON text it reads and writes.
    /// </summary>
    [JsonPropertyName("status")]
    [JsonConverter(typeof(JsonStringEnumConverter<DocumentationLifecycleStatus>))]
    public DocumentationLifecycleStatus Status { get; set; } = DocumentationLifecycleStatus.NotInstalled;

    [JsonPropertyName("detail")]
    public string Detail { get; set; } = string.Empty;

    [JsonPropertyName("transport")]
    [JsonConverter(typeof(JsonStringEnumConverter<DocumentationTransportKind>))]
    public DocumentationTransportKind Transport { get; set; } = DocumentationTransportKind.Unknown;

    [JsonPropertyName("pid")]
    public int? Pid { get; set; }

    [JsonPropertyName("running")]
    public bool Running { get; set; }

    /// <summary>
    /// Defaults to the moment the object is built, so a reply without a timestamp reads as the time
    /// of deserialization.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("ready")]
    public bool Ready { get; set; }

    [JsonPropertyName("changed")]
    public bool Changed { get; set; }
}

/// <summary>
/// Written by name, so member order can change without affecting JSON, but names cannot.
/// </summary>
public enum DocumentationLifecycleStatus { NotInstalled, Checking, Downloading, Installing, Starting, Running, Ready, Updating, Restarting, Stopping, Idle, Failed }
public enum DocumentationTransportKind { Unknown, Wasm, ContainerVm, Mock }

public sealed class DocumentationTransportPreference
{
    /// <summary>
    /// Held as a string rather than DocumentationTransportKind.
    /// </summary>
    [JsonPropertyName("preferredTransport")]
    public string? PreferredTransport { get; set; }
}

public sealed class DocumentationEngineConfiguration
{
    [JsonPropertyName("repositoryImage")]
    public string? RepositoryImage { get; set; }
}

public sealed class DocumentationLifecycleChange
{
    /// <summary>
    /// Unlike the current update, a missing timestamp here stays at DateTimeOffset's default value.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; set; }

    [JsonPropertyName("status")]
    [JsonConverter(typeof(JsonStringEnumConverter<DocumentationLifecycleStatus>))]
    public DocumentationLifecycleStatus Status { get; set; }

    [JsonPropertyName("detail")]
    public string? Detail { get; set; }

    [JsonPropertyName("transport")]
    [JsonConverter(typeof(JsonStringEnumConverter<DocumentationTransportKind>))]
    public DocumentationTransportKind Transport { get; set; }
}

public sealed class DocumentationEngineLifecycle
{
    [JsonPropertyName("current")]
    public DocumentationTransportUpdate Current { get; set; } = new();

    [JsonPropertyName("history")]
    public IReadOnlyList<DocumentationLifecycleChange> History { get; set; } = [];
}

public sealed class DocumentationProxyRequest
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    [JsonPropertyName("method")]
    public string Method { get; set; } = "GET";

    /// <summary>
    /// Each header maps to a list so a repeated header keeps all its values.
    /// </summary>
    [JsonPropertyName("headers")]
    public Dictionary<string, IReadOnlyList<string>> Headers { get; set; } = new();

    /// <summary>
    /// Body bytes as Base64 text, since JSON strings cannot carry raw binary.
    /// </summary>
    [JsonPropertyName("bodyBase64")]
    public string? BodyBase64 { get; set; }
}

public sealed class DocumentationProxyResponse
{
    [JsonPropertyName("statusCode")]
    public int StatusCode { get; set; }

    [JsonPropertyName("headers")]
    public Dictionary<string, IReadOnlyList<string>> Headers { get; set; } = new();

    [JsonPropertyName("bodyBase64")]
    public string? BodyBase64 { get; set; }
}
