/*
 * Converts enum values to and from JSON strings without throwing on unexpected input. A string
 * naming a defined member reads as that member, and any other token reads as a per-type fallback.
 * Writing substitutes the same fallback for undefined values, and each sealed subclass only fixes
 * that fallback for one enum.
 */
using System;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

/// <summary>
/// Safe enum deserialization: unlisted/drifted tokens map to the safest default rather than crashing.
/// </summary>
internal abstract class SafeStringEnumJsonConverter<TEnum> : JsonConverter<TEnum> where TEnum : struct, Enum
{
    /// <summary>
    /// Returned for every unusable token, and written in place of any value that is not a declared
    /// member.
    /// </summary>
    private readonly TEnum _fallback;

    protected SafeStringEnumJsonConverter(TEnum fallback)
    {
        _fallback = fallback;
    }

    public override TEnum Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        if (reader.TokenType == System.Text.Json.JsonTokenType.String)
        {
            string? raw = reader.GetString();
            // Matching is case-sensitive, so "unknown" does not match Unknown. TryParse also
            // accepts numeric strings such as "7" and comma lists of names. IsDefined then rejects
            // any result that is not a declared member, so "7" falls back unless 7 is some
            // member's value.
            if (raw is not null && Enum.TryParse<TEnum>(raw, ignoreCase: false, out TEnum parsed) && Enum.IsDefined(typeof(TEnum), parsed))
            {
                return parsed;
            }
        }
        else if (reader.TokenType is System.Text.Json.JsonTokenType.StartObject or System.Text.Json.JsonTokenType.StartArray)
        {
            // Skipping moves the reader to the matching end token, which a converter must do
            // before returning. Numbers, booleans and null need no skip and also yield the
            // fallback.
            reader.Skip();
        }

        return _fallback;
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, TEnum value, System.Text.Json.JsonSerializerOptions options)
    {
        var effective = Enum.IsDefined(typeof(TEnum), value) ? value : _fallback;
        // Writes the member name exactly as declared, which the case-sensitive Read accepts, so
        // written values read back unchanged.
        writer.WriteStringValue(Enum.GetName(effective));
    }
}

internal sealed class ProjectRoomCapabilityModeJsonConverter : SafeStringEnumJsonConverter<ProjectRoomCapabilityMode>
{
    /// <summary>
    /// The parameterless constructor lets the converter be named in a JsonConverter attribute.
    /// Unreadable capability modes fall back to ReadOnlySafe, not Unknown.
    /// </summary>
    public ProjectRoomCapabilityModeJsonConverter() : base(ProjectRoomCapabilityMode.ReadOnlySafe) { }
}

internal sealed class RoomActionEnvelopeStateJsonConverter : SafeStringEnumJsonConverter<RoomActionEnvelopeState>
{
    /// <summary>
    /// Like the remaining converters below, this one falls back to Unknown.
    /// </summary>
    public RoomActionEnvelopeStateJsonConverter() : base(RoomActionEnvelopeState.Unknown) { }
}

internal sealed class ProjectRoomCommandScopeJsonConverter : SafeStringEnumJsonConverter<ProjectRoomCommandScope>
{
    public ProjectRoomCommandScopeJsonConverter() : base(ProjectRoomCommandScope.Unknown) { }
}

internal sealed class ProjectRoomCommandReversibilityJsonConverter : SafeStringEnumJsonConverter<ProjectRoomCommandReversibility>
{
    public ProjectRoomCommandReversibilityJsonConverter() : base(ProjectRoomCommandReversibility.Unknown) { }
}

internal sealed class ProjectRoomCommandArgumentKindJsonConverter : SafeStringEnumJsonConverter<ProjectRoomCommandArgumentKind>
{
    public ProjectRoomCommandArgumentKindJsonConverter() : base(ProjectRoomCommandArgumentKind.Unknown) { }
}
