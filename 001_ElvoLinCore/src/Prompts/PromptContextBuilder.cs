/*
 * Assembles the text of a prompt pack: a title, and a body made of named sections that are handed
 * to PromptSectionComposer. The scope string drives every branch. "rig", "stance" and "runtime"
 * are matched exactly, and any other value is treated as a clip prompt. Reader, Context, Task and
 * Output Contract lines are built here, while the remaining sections are delegated to sibling
 * builders with the same scope, subset and analysis. All methods are static and share no state.
 * RequiresSharedOrigin is a standalone predicate over the template id and bone list.
 */
using System.Linq;
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Prompts;

internal static class PromptContextBuilder
{
    /// <summary>
    /// Example: scope "stance" with selection "idle" gives "ElvoLin stance prompt: idle". Scope
    /// "runtime" with a blank selection gives "ElvoLin runtime prompt". Any unknown scope gets the
    /// clip title.
    /// </summary>
    public static string BuildTitle(string scope, string selectionName)
    {
        var suffix = string.IsNullOrWhiteSpace(selectionName) ? string.Empty : $": {selectionName}";
        return scope switch
        {
            "rig" => $"ElvoLin rig prompt{suffix}",
            "stance" => $"ElvoLin stance prompt{suffix}",
            "runtime" => $"ElvoLin runtime prompt{suffix}",
            _ => $"ElvoLin clip prompt{suffix}"
        };
    }

    /// <summary>
    /// The array order here is the section order of the output. The Reader lines list that same
    /// order to the model, so reordering sections means updating both places. analysis.TemplateId
    /// feeds both the orientation checks and the checklist, so both sections describe the same
    /// template.
    /// </summary>
    public static string BuildBody(
        string scope,
        string selectionName,
        string targetEngine,
        ElvoLinProject subset,
        ImportAnalysisResult analysis,
        bool usesSharedOrigin,
        IReadOnlyList<string> referencedStances,
        IReadOnlyList<string> dynamicRules,
        IReadOnlyList<ProjectValidationIssue> relevantIssues)
    {
        return PromptSectionComposer.ComposeSections(new[]
        {
            new PromptSection("Reader", BuildReaderLines(scope, selectionName)),
            new PromptSection("Context", BuildContextLines(scope, selectionName, targetEngine, subset, analysis, referencedStances)),
            new PromptSection("Reference Frame Contract", PromptReferenceFrameContract.BuildPromptLines(scope, targetEngine)),
            new PromptSection("Orientation Sanity Checks", PromptOrientationSanityChecks.BuildPromptLines(scope, targetEngine, subset, analysis.TemplateId, usesSharedOrigin)),
            new PromptSection("Task", BuildTaskLines(scope, selectionName, targetEngine)),
            new PromptSection("Dynamic Rules", PromptDynamicRuleBuilder.BuildDynamicRuleLines(dynamicRules, relevantIssues)),
            new PromptSection("Output Contract", BuildOutputContractLines(scope)),
            new PromptSection("Acceptance Checklist", PromptChecklistBuilder.BuildAcceptanceChecklistLines(scope, selectionName, targetEngine, subset, analysis.TemplateId, usesSharedOrigin))
        });
    }

    private static List<string> BuildReaderLines(string scope, string selectionName)
    {
        // Only "runtime" gets the Runtime AI role. Every other scope, including unknown ones, gets
        // the Editor AI role that returns project JSON.
        var roleName = scope == "runtime"
            ? "Your role: you are the Runtime AI. You drive the rig at game time. Return guidance or code; do NOT return ElvoLin JSON."
            : "Your role: you are the Editor AI. You author project data. Return one full ElvoLin project JSON when asked for changes.";
        var selectionSummary = string.IsNullOrWhiteSpace(selectionName) ? "(none)" : selectionName;
        return new List<string>
        {
            $"You are receiving a ElvoLin prompt pack. Scope: {scope}. Selection: {selectionSummary}.",
            roleName,
            "Pack sections, in order: Context, Reference Frame Contract, Orientation Sanity Checks, Task, Dynamic Rules, Output Contract, Acceptance Checklist.",
            "The IncludedJson payload attached to this pack is the relevant project subset and is the source of truth for names, shape, and current values.",
            "Be conservative on first edits; the Acceptance Checklist tells you exactly what must hold for the result to import cleanly."
        };
    }

    /// <summary>
    /// Returns true for either humanoid template id regardless of bones. Otherwise it returns true
    /// when any bone is named "origin" in any letter case. Example: template "custom" with a bone
    /// "Origin" gives true. With null bones, only the two template ids can make it true.
    /// </summary>
    public static bool RequiresSharedOrigin(string templateId, IReadOnlyCollection<BoneDefinition>? bones)
    {
        return templateId == "platform_humanoid"
               || templateId == "top_down_humanoid"
               || (bones?.Any(bone => bone.Name.Equals("origin", StringComparison.OrdinalIgnoreCase)) ?? false);
    }

    private static List<string> BuildContextLines(
        string scope,
        string selectionName,
        string targetEngine,
        ElvoLinProject subset,
        ImportAnalysisResult analysis,
        IReadOnlyList<string> referencedStances)
    {
        // A null bone list is treated as empty, so the counts line reports 0 bones and the root
        // and chain steps still run.
        var bones = subset.Bones ?? [];
        // A root is any bone with a null or whitespace parent. Roots with blank names are dropped
        // so they never appear as empty entries.
        var rootNames = bones
            .Where(bone => string.IsNullOrWhiteSpace(bone.Parent))
            .Select(bone => bone.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList();

        var lines = new List<string>
        {
            "Work from the attached IncludedJson snapshot only. It is already in ElvoLin's normalized import format and is the source of truth for schema, names, and current data.",
            "This prompt is intended to work with common general-purpose LLMs such as ChatGPT, Claude, Gemini, or Copilot, so follow the output contract literally instead of falling back to default chat formatting.",
            "Keep property names camelCase and do not repeat the snapshot inside your answer.",
            $"Template: {GetTemplateLabel(analysis.TemplateId)} ({analysis.TemplateId}).",
            $"Scope: {scope}.",
            $"Attached snapshot counts: {bones.Count} bones, {subset.Stances.Count} stance(s), {subset.Clips.Count} clip(s), {subset.BoneMasks.Count} bone mask(s)."
        };

        if (!string.IsNullOrWhiteSpace(selectionName))
        {
            lines.Add($"Current selection: {selectionName}.");
        }

        if (rootNames.Count > 0)
        {
            // FormatNames is given a limit of 6 here; other call sites pass 8 or 4.
            lines.Add($"Root bones in the attached snapshot: {PromptTextFormatter.FormatNames(rootNames, 6)}.");
        }

        var primaryChain = PromptTextFormatter.BuildPrimaryChain(bones);
        if (!string.IsNullOrWhiteSpace(primaryChain))
        {
            lines.Add($"Primary hierarchy chain: {primaryChain}.");
        }

        if (referencedStances.Count > 0)
        {
            lines.Add($"Referenced stance set for this scope: {PromptTextFormatter.FormatNames(referencedStances, 8)}.");
        }

        // Added only for stance scope when the selection names a stance that actually exists in
        // the subset. The lookup uses the dictionary's own key comparer.
        if (scope == "stance" &&
            !string.IsNullOrWhiteSpace(selectionName) &&
            subset.Stances.TryGetValue(selectionName, out var focusedStance))
        {
            lines.Add(BuildStanceOrientationContextLine(selectionName, focusedStance));
        }

        // The literal "clip" check means an unknown scope gets clip tasks but never this timing
        // line. Runtime prompts do get it when the selection names a clip.
        if ((scope == "clip" || scope == "runtime") &&
            !string.IsNullOrWhiteSpace(selectionName) &&
            subset.Clips.TryGetValue(selectionName, out var focusedClip))
        {
            lines.Add(BuildClipTimingContextLine(selectionName, focusedClip));
        }

        if (analysis.AutoRepairs.Count > 0)
        {
            lines.Add($"Normalization already applied before prompt generation: {PromptTextFormatter.FormatNames(analysis.AutoRepairs, 4)}.");
        }

        // The engine is mentioned in three places: here, in the Task lines, and in the runtime
        // checklist. All three trim it and skip blank values.
        if (scope == "runtime" && !string.IsNullOrWhiteSpace(targetEngine))
        {
            lines.Add($"Add engine-specific notes for {targetEngine.Trim()} after the generic existing-C#-game guidance.");
        }

        return lines;
    }

    /// <summary>
    /// Example: D3 keys origin (with position), hip (with position) and head (without position)
    /// give "covers 3 d3 entries; d3.origin is present; non-origin p* deltas on hip".
    /// </summary>
    private static string BuildStanceOrientationContextLine(string stanceName, StanceData stance)
    {
        var hasOrigin = stance.D3.ContainsKey("origin");
        var positionDeltaKeys = stance.D3
            .Where(pair => !pair.Key.Equals("origin", StringComparison.OrdinalIgnoreCase) && pair.Value.HasPosition)
            .Select(pair => pair.Key)
            .ToList();
        var positionDeltaSummary = positionDeltaKeys.Count == 0
            ? "no non-origin p* deltas"
            : $"non-origin p* deltas on {PromptTextFormatter.FormatNames(positionDeltaKeys, 6)}";

        return $"Selected stance orientation context: {stanceName} covers {stance.D3.Count} d3 entries; d3.origin is {(hasOrigin ? "present" : "absent")}; {positionDeltaSummary}.";
    }

    private static string BuildClipTimingContextLine(string clipName, ClipData clip)
    {
        // Duration and event text are formatted by PromptTextFormatter, so this line follows its
        // rounding and summary conventions.
        return $"Selected clip timing: {clipName} has {clip.Phases.Count} phase(s), totalDur {PromptTextFormatter.FormatDuration(clip.TotalDur)}, loop {(clip.Loop ? "on" : "off")}, events {PromptTextFormatter.FormatEventSummary(clip.Events)}.";
    }

    private static List<string> BuildTaskLines(string scope, string selectionName, string targetEngine)
    {
        var lines = new List<string>();
        // Mirrors the scope switch in the checklist builder. Keeping the default here as clip
        // means unknown scopes stay consistent across Task, Output Contract and Acceptance
        // Checklist.
        switch (scope)
        {
            case "rig":
                lines.Add("Improve or extend the rig while keeping the project importable into ElvoLin.");
                lines.Add("If you add, remove, or rename bones, update every affected stance and clip in the returned project JSON so the skeleton still evaluates cleanly.");
                break;
            case "stance":
                lines.Add(string.IsNullOrWhiteSpace(selectionName)
                    ? "Create or improve one stance inside the attached project snapshot."
                    : $"Create or improve the stance '{selectionName}' inside the attached project snapshot.");
                lines.Add("Keep the result focused on the supplied rig and stance unless extra data is genuinely required to support the pose.");
                break;
            case "runtime":
                lines.Add("Explain how to integrate this ElvoLin project into an existing C# game.");
                lines.Add("Start with the generic runtime contract first, then append engine-specific notes only if a target engine was requested.");
                break;
            default:
                lines.Add(string.IsNullOrWhiteSpace(selectionName)
                    ? "Create or improve one clip inside the attached project snapshot."
                    : $"Create or improve the clip '{selectionName}' inside the attached project snapshot.");
                lines.Add("Add or refine supporting stances only when the motion actually needs them, and keep the returned project coherent and importable.");
                break;
        }

        if (scope == "runtime" && !string.IsNullOrWhiteSpace(targetEngine))
        {
            lines.Add($"Requested engine addendum: {targetEngine.Trim()}.");
        }

        return lines;
    }

    private static List<string> BuildOutputContractLines(string scope)
    {
        // Runtime answers are code or guidance only. Every other scope must return a single full
        // project JSON, which matches the JSON-import items in the checklist.
        if (scope == "runtime")
        {
            return new List<string>
            {
                "Return guidance and/or C# code only.",
                "Do not return replacement ElvoLin JSON.",
                "Do not add a preamble, markdown wrapper, or meta commentary about what you are about to do.",
                "Use the shipped ElvoLin class names exactly when you reference runtime APIs.",
                "Keep the answer directly usable in an existing C# game codebase."
            };
        }

        return new List<string>
        {
            "Return one full ElvoLin project JSON document only.",
            "Use the root project shape from the attached snapshot: bones, boneAssets, boneMasks, stances, and clips.",
            "Keep every item already present in the attached snapshot unless the task explicitly changes it.",
            "Do not add conversational lead-in text, summaries, or validation notes outside the JSON payload.",
            "Do not wrap the JSON in markdown fences and do not add prose before or after the JSON."
        };
    }

    /// <summary>
    /// Unrecognised ids, including custom ones, are labelled "Custom Rig". The context line still
    /// prints the raw id beside it, e.g. "Custom Rig (my_rig)".
    /// </summary>
    private static string GetTemplateLabel(string templateId)
    {
        return templateId switch
        {
            "platform_humanoid" => "Platform Humanoid",
            "top_down_humanoid" => "Top-Down Humanoid",
            _ => "Custom Rig"
        };
    }
}
