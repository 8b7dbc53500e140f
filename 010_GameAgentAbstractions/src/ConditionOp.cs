/*
 * Comparison operators that are written to and read from JSON by member name rather than by
 * number, because of the attribute.
 */
using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

[JsonConverter(typeof(JsonStringEnumConverter<ConditionOp>))]
public enum ConditionOp : byte
{
    Eq = 0,
    Ne = 1,
    Lt = 2,
    Le = 3,
    Gt = 4,
    Ge = 5,
}
