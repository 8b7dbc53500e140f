/*
 * Describes an exported payload by its id, schema version, hash string and length, as an immutable
 * record read and written with System.Text.Json.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talnodor.Platform.Sdk.Events;
using Talnodor.Platform.Sdk.Manifests;
using Talnodor.Platform.Sdk.Rhythms;

namespace Talnodor.Platform.Sdk.Galtarex;

/// <summary>
/// Deserializing fails when the JSON has any member not listed here, or lacks any of these four
/// properties.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record GaltarexExportReference(
    [property: JsonRequired] Guid ExportId,
    [property: JsonRequired] int PayloadSchemaVersion,
    [property: JsonRequired] string PayloadSha256,
    [property: JsonRequired] int PayloadLength);
