/*
 * Decides which project item a prompt focuses on and which stances it pulls in, given an already
 * normalized scope. The stance scope resolves a stance name, clip and runtime resolve a clip name,
 * and rig returns null because it has no single selection.
 */
using ElvoLin.Core.Models;
using ElvoLin.Core.Validation;

namespace ElvoLin.Core.Prompts;

internal static class PromptSelectionResolver
{
    public static string? ResolveSelectionName(string scope, string? selectionName, ElvoLinProject project)
    {
        if (scope == PromptScopes.Stance)
            return ProjectNameResolver.ResolveStanceNameOrDefault(project, selectionName);

        if (scope == PromptScopes.Clip || scope == PromptScopes.Runtime)
            return ProjectNameResolver.ResolveClipNameOrDefault(project, selectionName);

        return null;
    }

    public static List<string> GetReferencedStanceNames(string scope, string? selectionName, ElvoLinProject project)
    {
        if ((scope == PromptScopes.Clip || scope == PromptScopes.Runtime) &&
            !string.IsNullOrWhiteSpace(selectionName) &&
            ProjectNameResolver.TryResolveClipName(project, selectionName!, out var resolvedClipName) &&
            project.Clips.TryGetValue(resolvedClipName!, out var clip))
        {
            // Each phase's stance name goes through the resolver and keeps its raw spelling when
            // resolution fails. Blanks are dropped, and duplicates are removed ignoring case,
            // keeping the first spelling seen.
            return clip.Phases
                .Select(phase => ProjectNameResolver.TryResolveStanceName(project, phase.Stance, out var resolvedStanceName) ? resolvedStanceName : phase.Stance)
                .Where(stanceName => !string.IsNullOrWhiteSpace(stanceName))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // Reached for rig or stance scope, a blank selection, or a clip that cannot be resolved or
        // found.
        return [];
    }
}
