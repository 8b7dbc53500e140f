using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

/// <summary>Closed condition-expression shape: fact leaves composed by
/// all/any.</summary>
[JsonDerivedType(typeof(FactCondition), "fact")]
[JsonDerivedType(typeof(AllCondition), "all")]
[JsonDerivedType(typeof(AnyCondition), "any")]
public abstract record ConditionExpression;

/// <summary>A single fact comparison.</summary>
public sealed record FactCondition : ConditionExpression
{
    /// <summary>
    /// Serialized under the "fact" discriminator; all three members are required, so JSON lacking
    /// any of them fails to deserialize.
    /// </summary>
    public required string Fact { get; init; }
    public required ConditionOp Op { get; init; }
    public required double Value { get; init; }
}
