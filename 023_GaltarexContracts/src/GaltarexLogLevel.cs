using System.Text.Json.Serialization;

namespace Galtarex.Contracts;

/// <summary>
/// Declared from most to least verbose, with Off last.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<GaltarexLogLevel>))]
public enum GaltarexLogLevel
{
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    Off,

    // The host's name for the most verbose level.
    Verbose = Trace,
}
