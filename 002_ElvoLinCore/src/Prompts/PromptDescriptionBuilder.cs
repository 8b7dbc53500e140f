/*
 * Turns an agent prompt request into an AgentPromptBundle. The scope is normalized, a selection
 * name is resolved, and a project subset is built and serialized. Dynamic rules and relevant
 * issues are gathered before the body text is assembled. Every project-dependent step reads
 * analysis.NormalizedProject rather than request.Project, so the analysis passed in decides what
 * the prompt sees. AgentPromptBuilder forwards to the same path, and PromptChecklistBuilder
 * supplies per-scope acceptance checklist lines as plain strings.
 */
using ElvoLin.Core.Serialization;
using ElvoLin.Core.Models;
using ElvoLin.Core.Validation;

namespace ElvoLin.Core.Prompts;

public static class PromptStudioBuilder
{
    /// <summary>
    /// When request.Project is null, an empty ElvoLinProject is analyzed instead, so a request
    /// without a project still produces a bundle through the overload below.
    /// </summary>
    public static AgentPromptBundle Build(AgentPromptRequest request) =>
        Build(request, ProjectImportAnalyzer.Analyze(request.Project ?? new ElvoLinProject()));

    /// <summary>
    /// request.Project is never read in this overload; all project data comes from the supplied
    /// analysis, so the caller must pass an analysis of the intended project.
    /// </summary>
    public static AgentPromptBundle Build(AgentPromptRequest request, ImportAnalysisResult analysis)
    {
        // The normalized scope, not request.Scope, is passed to every later step and stored on the
        // bundle, so each step sees the same value.
        var scope = PromptScopeResolver.Normalize(request.Scope);
        var selectionName = PromptSelectionResolver.ResolveSelectionName(scope, request.SelectionName, analysis.NormalizedProject);
        var subset = PromptSubsetBuilder.Build(scope, selectionName, analysis.NormalizedProject);
        var referencedStances = PromptSelectionResolver.GetReferencedStanceNames(scope, selectionName, analysis.NormalizedProject);
        // Computed once and handed to both BuildDynamicRules and BuildBody, so the rules and the
        // body agree on whether shared-origin wording applies.
        var usesSharedOrigin = PromptContextBuilder.RequiresSharedOrigin(analysis.TemplateId, analysis.NormalizedProject.Bones);
        // Issues are filtered against the same scope, selection and referenced stances used for
        // the subset, and the filtered list goes both into the body and onto the bundle.
        var relevantIssues = PromptDynamicRuleBuilder.FilterRelevantIssues(scope, selectionName, referencedStances, analysis.Issues);
        var dynamicRules = PromptDynamicRuleBuilder.BuildDynamicRules(
            scope,
            selectionName,
            request.TargetEngine,
            analysis.NormalizedProject,
            analysis.TemplateId,
            usesSharedOrigin,
            referencedStances);

        // IncludedJson is the serialized subset, and BuildBody receives that same subset object,
        // so the embedded JSON and the body describe identical data.
        return new AgentPromptBundle
        {
            Scope = scope,
            Title = PromptContextBuilder.BuildTitle(scope, selectionName),
            IncludedJson = ElvoLinJson.Save(subset),
            Body = PromptContextBuilder.BuildBody(
                scope,
                selectionName,
                request.TargetEngine,
                subset,
                analysis,
                usesSharedOrigin,
                referencedStances,
                dynamicRules,
                relevantIssues),
            DynamicRules = dynamicRules,
            RelevantIssues = relevantIssues
        };
    }
}

/// <summary>
/// Forwards unchanged to PromptStudioBuilder.Build, so both entry points yield the same bundle for
/// the same request.
/// </summary>
public static class AgentPromptBuilder
{
    public static AgentPromptBundle Build(AgentPromptRequest request) => PromptStudioBuilder.Build(request);
}

internal static class PromptChecklistBuilder
{
    /// <summary>
    /// Returns a new list on each call. The scope picks one block of lines, where "rig", "stance"
    /// and "runtime" must match exactly and any other value falls to the default clip-and-phase
    /// block.
    /// </summary>
    public static List<string> BuildAcceptanceChecklistLines(
        string scope,
        string selectionName,
        string? targetEngine,
        ElvoLinProject subset,
        string? templateId,
        bool usesSharedOrigin)
    {
        var lines = new List<string>();
        switch (scope)
        {
            case "rig":
                lines.Add("The response is valid ElvoLin project JSON that can be imported directly.");
                lines.Add("bones[] remains internally consistent with explicit parents and offsets.");
                lines.Add("The rig preserves ElvoLin's Y-up right-handed parent-local reference frame and model-relative left/right side names.");
                lines.Add("Mirrored side pairs preserve intended X signs and local-axis orientation.");
                lines.Add("Every affected stance and clip still references valid bones, stances, and clips.");
                // The wording of this line depends on templateId and is produced by
                // PromptDynamicRuleBuilder, not written here.
                lines.Add(PromptDynamicRuleBuilder.BuildRigConventionChecklistLine(templateId));
                // The shared-origin line appears only when the caller's flag is set; otherwise the
                // rig block omits any d3.origin rule.
                if (usesSharedOrigin)
                {
                    lines.Add("d3.origin still represents full-character translation and non-origin d3.<bone>.p* channels stay as per-bone bind-offset deltas.");
                }
                lines.Add("Weapon sockets l_hand and r_hand are preserved and every boneAssets entry resolves to a real bone in the rig.");
                break;
            case "stance":
                lines.Add("The response is valid ElvoLin project JSON that can be imported directly.");
                // A blank selectionName gives "The selected stance has full d3 coverage…", while
                // "idle" gives "The selected stance 'idle' has full d3 coverage…".
                lines.Add($"The selected stance{(string.IsNullOrWhiteSpace(selectionName) ? string.Empty : $" '{selectionName}'")} has full d3 coverage for the active rig.");
                lines.Add("Bone rotations stay local to each parent, using rx/ry/rz Euler degrees that ElvoLin can convert to quaternions.");
                lines.Add("Rotation signs follow the right-hand rule and can be verified with small +10 degree probes.");
                if (usesSharedOrigin)
                {
                    lines.Add("d3.origin remains the full-character translation channel, and non-origin d3.<bone>.p* values are intentional bind-offset deltas.");
                }
                lines.Add("The pose is plausible and readable for the inferred template.");
                lines.Add("Any stance boneAssets are intentional overrides of project boneAssets, each carrying explicit assetId and assetType, with no echoing of project defaults.");
                break;
            // The default label sits before "runtime", but C# matches case labels by value, so
            // "runtime" still reaches its own block.
            default:
                lines.Add("The response is valid ElvoLin project JSON that can be imported directly.");
                lines.Add("Every phase references an existing stance in the returned project.");
                lines.Add("Phase fractions sum to 1.0 and totalDur stays positive.");
                lines.Add("Event times remain normalized inside 0..1.");
                lines.Add("Transitions avoid accidental d3.origin teleports.");
                lines.Add("Looping clips: first-phase stance is the same identifier as (or pose-equivalent to) the last-phase stance; non-loop clips set loop=false.");
                lines.Add("Supporting stance rotations keep local-axis signs consistent across transitions.");
                lines.Add("Looping and timing stay readable for the requested motion.");
                lines.Add("For attack clips, attackPhases fractions are non-negative, sum to ~1.0, and hitFraction sits between windupFraction and windupFraction+strikeFraction.");
                break;
            case "runtime":
                lines.Add("The answer starts with a generic existing-C#-game integration flow.");
                lines.Add("The answer references ElvoLinJson, SkeletonBuilder.BuildFromProject, AnimClipCompiler, AnimController, ResolvedPlaybackState, and EnginePoseFrameBuilder.");
                lines.Add("The answer covers bone mapping, transform writeback, attachments, events, and clip completion.");
                lines.Add("The answer explains parent-local to world transform math, rotation deltas, and engine basis conversion before engine-specific notes.");
                lines.Add("The answer includes a debug verification strategy for world positions, local axes, and +10 degree probe rotations.");
                lines.Add("The answer keeps gameplay or world root separate from the animated skeleton.");
                // Engine notes are requested only for a non-blank engine name, and it is trimmed,
                // so " MyEngine " yields "appends MyEngine notes".
                if (!string.IsNullOrWhiteSpace(targetEngine))
                {
                    lines.Add($"The answer appends {targetEngine.Trim()} notes after the generic section.");
                }
                break;
        }

        // Runs after every scope, runtime included. It fires when the subset has project-level
        // boneAssets or when any stance in it carries its own boneAssets.
        if (subset.BoneAssets.Count > 0 || subset.Stances.Values.Any(stance => stance.BoneAssets.Count > 0))
        {
            lines.Add("Project boneAssets remain valid, and stance boneAssets only override them where intended.");
        }

        return lines;
    }
}
