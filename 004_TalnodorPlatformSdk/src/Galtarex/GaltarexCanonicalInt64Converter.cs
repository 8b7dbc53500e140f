/*
 * Reads and writes nonnegative long values as plain decimal JSON strings, so each value has
 * exactly one text form. Numeric tokens, signs, whitespace, leading zeros and negatives are
 * rejected.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Galtarex;

/// <summary>
/// Fences cross the language and database boundary exactly as canonical decimal strings,
/// never as JSON numbers or locale-formatted text.
/// </summary>
public sealed class GaltarexCanonicalInt64Converter : JsonConverter<long>
{
    public override long Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType is not JsonTokenType.String)
        {
            throw new JsonException("A fence must be a decimal string.");
        }

        string? text = reader.GetString();
        // The 19-character limit fits long.MaxValue, 9223372036854775807. A 19-digit string above
        // it, such as 9999999999999999999, passes the digit checks but fails TryParse. "0" is
        // accepted, while "007" is rejected.
        if (text is not { Length: > 0 and <= 19 } ||
            (text.Length > 1 && text[0] is '0') ||
            text.Any(value => value is < '0' or > '9') ||
            !long.TryParse(
                text,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out long value))
        {
            throw new JsonException("A fence must be a canonical nonnegative Int64 decimal string.");
        }

        return value;
    }

    public override void Write(
        Utf8JsonWriter writer,
        long value,
        JsonSerializerOptions options)
    {
        if (value < 0)
        {
            throw new JsonException("A fence cannot be negative.");
        }

        // Invariant formatting of a nonnegative long yields bare digits with no separators, which
        // is exactly what Read accepts back.
        writer.WriteStringValue(value.ToString(CultureInfo.InvariantCulture));
    }
}
