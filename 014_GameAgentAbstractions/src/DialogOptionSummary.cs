/*
 * Immutable record pairing an option id and label with an enabled flag.
 */
namespace GameAgent.Abstractions;

public sealed record DialogOptionSummary(
    int OptionId,
    string Label,
    bool Enabled);
