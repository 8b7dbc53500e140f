/*
 * Describes one requested input field, with a string value capped at 2048 characters by default.
 */
namespace Talnodor.Platform.Sdk.ControlCenter;

public sealed record TerminalInputField(string Id, string Label, bool Required, string ValueType = "string", int MaxLength = 2048, IReadOnlyList<string>? AllowedValues = null);
