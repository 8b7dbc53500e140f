/*
 * Immutable record of a dialog's speaker, text, dismissable flag and option list.
 */
using System.Collections.Generic;

namespace GameAgent.Abstractions;

public sealed record ActiveDialogSummary(
    int DecisionPointId,
    int DialogInstanceId,
    string Speaker,
    string Text,
    bool Dismissable,
    IReadOnlyList<DialogOptionSummary> Options);
