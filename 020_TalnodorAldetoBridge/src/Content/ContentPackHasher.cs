using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Talnodor.Aldeto.Bridge.Content;

/// <summary>
/// Canonical JSON serialization + hashing helper.
///
/// Mirrors Godot's <c>ContentPackCodec.cs::Canonicalize</c> per
/// DataCodecPlan_v2.md §F.6.2 + §F.5.7 — keys in document order,
/// indented output, <c>\n</c> newline (so SHA256 is byte-stable across
/// machines/CI) and a trailing newline.
/// </summary>
public static class ContentPackHasher
{
    /// <summary>Per §F.4 lockstep parity, the stable JSON form uses
    /// <c>\n</c> newlines — never <c>\r\n</c> — so the hash is
    /// byte-stable across Windows/Linux builds and CI runners.</summary>
    public const string StableJsonNewLine = "\n";

    /// <summary>
    /// Serialize <paramref name="element"/> indented with LF newlines and a
    /// trailing newline — matches Godot <c>ContentPackCodec.Canonicalize</c>.
    /// </summary>
    public static string Canonicalize(JsonElement element)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, CanonicalWriterOptions))
        {
            WriteCanonicalElement(writer, element);
        }

        // Trailing newline.
        return Encoding.UTF8.GetString(stream.ToArray()) + StableJsonNewLine;
    }

    private static void WriteCanonicalElement(Utf8JsonWriter writer, JsonElement element)
    {
        // Each value is re-emitted through the shared writer so indentation and newline form come
        // from CanonicalWriterOptions, not from the source text; property order stays as read.
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var prop in element.EnumerateObject())
                {
                    // Duplicate property names are written out as they occur, not merged.
                    writer.WritePropertyName(prop.Name);
                    WriteCanonicalElement(writer, prop.Value);
                }
                writer.WriteEndObject();
                break;

            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    WriteCanonicalElement(writer, item);
                }
                writer.WriteEndArray();
                break;

            case JsonValueKind.String:
                writer.WriteStringValue(element.GetString());
                break;

            case JsonValueKind.Number:
                // Integers that fit in a long are written exactly; anything else, such as 1.5 or
                // 1e30, goes through double, so very large or very precise numbers may be written
                // in a different form than the source.
                if (element.TryGetInt64(out var intValue))
                {
                    writer.WriteNumberValue(intValue);
                }
                else
                {
                    writer.WriteNumberValue(element.GetDouble());
                }
                break;

            case JsonValueKind.True:
            case JsonValueKind.False:
                writer.WriteBooleanValue(element.GetBoolean());
                break;

            // Undefined and any unexpected kind are written as null so the writer always gets a
            // complete value.
            case JsonValueKind.Null:
            case JsonValueKind.Undefined:
            default:
                writer.WriteNullValue();
                break;
        }
    }

    /// <summary>
    /// Indented output with a fixed LF newline gives the same bytes on every OS; changing either
    /// setting changes every hash.
    /// </summary>
    private static readonly JsonWriterOptions CanonicalWriterOptions = new()
    {
        Indented = true,
        NewLine = StableJsonNewLine,
    };

    /// <summary>
    /// Comments and trailing commas are skipped during parsing, so they never affect the hash.
    /// </summary>
    public static JsonDocumentOptions DocumentOptions { get; } = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>Hash a raw pack JSON document, excluding <c>contentHash</c>.</summary>
    public static string HashPackJson(string packJson)
    {
        using var doc = JsonDocument.Parse(packJson, DocumentOptions);
        // contentHash is dropped before hashing so a pack can carry its own hash without that
        // field changing the result.
        return ComputeHash(CanonicalizeExcludingRootKey(doc.RootElement, "contentHash"));
    }

    /// <summary>Canonicalize a JSON object while omitting one top-level key (e.g. <c>contentHash</c>).</summary>
    public static string CanonicalizeExcludingRootKey(JsonElement element, string excludeKey)
    {
        // Non-object roots have no top-level keys to exclude, so they are canonicalized whole.
        if (element.ValueKind != JsonValueKind.Object)
        {
            return Canonicalize(element);
        }

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, CanonicalWriterOptions))
        {
            writer.WriteStartObject();
            foreach (var prop in element.EnumerateObject())
            {
                // Only the root key is excluded, with an exact case-sensitive match; a nested
                // contentHash or one spelled in another case is still hashed.
                if (string.Equals(prop.Name, excludeKey, StringComparison.Ordinal))
                {
                    continue;
                }

                writer.WritePropertyName(prop.Name);
                WriteCanonicalElement(writer, prop.Value);
            }

            writer.WriteEndObject();
        }

        // Must stay byte-identical to Canonicalize, including the trailing newline, or a pack
        // hashes differently depending on which path is used.
        return Encoding.UTF8.GetString(stream.ToArray()) + StableJsonNewLine;
    }

    /// <summary>
    /// Compute the lowercase-hex SHA256 of a string under UTF-8.
    /// </summary>
    public static string ComputeHash(string content)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(content));
        // Lowercased so the 64-character hex digest compares equal as a string regardless of which
        // side produced it.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public static string HashElement(JsonElement element)
        => ComputeHash(Canonicalize(element));
}
