namespace ElvoLin.Core.Prompts;

/// <summary>A titled block of prompt lines.</summary>
public sealed record PromptSection(string Title, IReadOnlyList<string> Lines);
