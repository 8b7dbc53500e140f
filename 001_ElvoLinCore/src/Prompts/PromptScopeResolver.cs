/*
 * Maps free-form scope text onto one of the four PromptScopes constants, defaulting to clip.
 * Normalize trims and lowercases with the invariant culture before matching, so " Stance " becomes
 * "stance", while null, blank or unknown text such as "pose" all yield "clip".
 */
namespace ElvoLin.Core.Prompts;

/// <summary>
/// Canonical constants for the four prompt scopes. Use these instead of string literals.
/// </summary>
public static class PromptScopes
{
    public const string Rig    = "rig";
    public const string Stance = "stance";
    public const string Clip   = "clip";
    public const string Runtime = "runtime";

    public static IReadOnlyList<string> All { get; } = [Rig, Stance, Clip, Runtime];
}

internal static class PromptScopeResolver
{
    public static string Normalize(string scope)
    {
        if (string.IsNullOrWhiteSpace(scope))
            return PromptScopes.Clip;

        return scope.Trim().ToLowerInvariant() switch
        {
            PromptScopes.Rig     => PromptScopes.Rig,
            PromptScopes.Stance  => PromptScopes.Stance,
            PromptScopes.Runtime => PromptScopes.Runtime,
            _                    => PromptScopes.Clip,
        };
    }
}
