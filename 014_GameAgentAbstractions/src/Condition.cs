/*
 * Comparison operators and strategy condition kinds. Both are written to and read from JSON by
 * member name, not by number, through string enum converters.
 */
using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

[JsonConverter(typeof(JsonStringEnumConverter<ConditionOp>))]
public enum ConditionOp : byte
{
    Eq, Ne, Lt, Le, Gt, Ge,
}

[JsonConverter(typeof(JsonStringEnumConverter<StrategyConditionKind>))]
public enum StrategyConditionKind
{
    All,
    Any,
    Not,
    Known,
    Unknown,
    Eq,
    Ne,
    Lt,
    Le,
    Gt,
    Ge,
}
