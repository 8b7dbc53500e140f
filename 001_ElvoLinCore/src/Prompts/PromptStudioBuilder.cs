/*
 * Turns a prompt request into an AgentPromptBundle. The first Build overload analyses
 * request.Project, using an empty ElvoLinProject when it is null, then hands off to the second.
 * The second normalizes the scope and resolves a selection name. It then derives a project subset,
 * referenced stances, a shared-origin flag, relevant issues and dynamic rules, all from the
 * analysis's normalized project.
 */
using ElvoLin.Core.Models;
using ElvoLin.Core.Serialization;
using ElvoLin.Core.Validation;

namespace ElvoLin.Core.Prompts;

public static class PromptStudioBuilder
{
    public static AgentPromptBundle Build(AgentPromptRequest request)
    {
        var analysis = ProjectImportAnalyzer.Analyze(request.Project ?? new ElvoLinProject());
        return Build(request, analysis);
    }

    public static AgentPromptBundle Build(AgentPromptRequest request, ImportAnalysisResult analysis)
    {
        // Every later step receives this normalized scope rather than request.Scope, so all of
        // them agree on it.
        var scope = PromptScopeResolver.Normalize(request.Scope);
        // The selection name must be resolved first because the subset, stance list, issue filter
        // and rules all depend on it.
        var selectionName = PromptSelectionResolver.ResolveSelectionName(scope, request.SelectionName, analysis.NormalizedProject);
        var includedProject = PromptSubsetBuilder.Build(scope, selectionName, analysis.NormalizedProject);
        var referencedStances = PromptSelectionResolver.GetReferencedStanceNames(scope, selectionName, analysis.NormalizedProject);
        var hasSharedOrigin = PromptContextBuilder.RequiresSharedOrigin(analysis.TemplateId, analysis.NormalizedProject.Bones);
        var relevantIssues = PromptDynamicRuleBuilder.FilterRelevantIssues(scope, selectionName, referencedStances, analysis.Issues);
        // Dynamic rules are built once and passed both into the body text and into the bundle, so
        // the two cannot differ.
        var dynamicRules = PromptDynamicRuleBuilder.BuildDynamicRules(scope, selectionName, request.TargetEngine, analysis.NormalizedProject, analysis.TemplateId, hasSharedOrigin, referencedStances);

        return new AgentPromptBundle
        {
            Scope = scope,
            Title = PromptContextBuilder.BuildTitle(scope, selectionName),
            IncludedJson = ElvoLinJson.Save(includedProject),
            Body = PromptContextBuilder.BuildBody(
                scope,
                selectionName,
                request.TargetEngine,
                includedProject,
                analysis,
                hasSharedOrigin,
                referencedStances,
                dynamicRules,
                relevantIssues),
            DynamicRules = dynamicRules,
            RelevantIssues = relevantIssues
        };
    }
}
