/*
 * Strategy step kinds and failure handling, both converted to and from JSON by member name. Skip
 * and Abort are the two failure choices.
 */
using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

[JsonConverter(typeof(JsonStringEnumConverter<StrategyStepKind>))]
public enum StrategyStepKind
{
    Stun,
    AreaDamage,
    Heal,
    Retreat,
    Attack,
    Skill,
    Cast,
    CastSlotAtActor,
    CastSlotAtPosition,
}

[JsonConverter(typeof(JsonStringEnumConverter<StrategyFailure>))]
public enum StrategyFailure
{
    Skip,
    Abort,
}
