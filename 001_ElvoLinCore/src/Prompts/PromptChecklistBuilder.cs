/*
 * Builds the Acceptance Checklist as a list of plain strings. The scope string picks one of four
 * fixed groups of lines. Three of the inputs each add one conditional line inside their group: the
 * template id, the shared-origin flag and the target engine. After the switch, one more line is
 * added for any scope when the project subset carries boneAssets. The returned list is new on each
 * call, so callers may append to it or reorder it.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Prompts;

/// <summary>
/// Composes the Acceptance Checklist lines emitted to the user-facing prompt.
/// Lines are scoped to the target prompt (rig / stance / runtime / clip) and gated on the
/// content actually present in the project subset (e.g. the boneAssets check is
/// only added when the subset has project or stance boneAssets). Pure: no I/O, no state.
/// </summary>
internal static class PromptChecklistBuilder
{
    /// <summary>
    /// Only some inputs matter for each scope: selectionName is read only for "stance",
    /// targetEngine only for "runtime", and templateId only for "rig". usesSharedOrigin affects
    /// "rig" and "stance". subset is dereferenced for every scope, so it must be non-null, and so
    /// must its BoneAssets and Stances.
    /// </summary>
    public static List<string> BuildAcceptanceChecklistLines(
        string scope,
        string selectionName,
        string targetEngine,
        ElvoLinProject subset,
        string templateId,
        bool usesSharedOrigin)
    {
        var lines = new List<string>();
        // Scope matching is exact and case-sensitive, so a value such as "Rig" falls through to
        // the default (clip) lines.
        switch (scope)
        {
            case "rig":
                lines.Add("The response is valid ElvoLin project JSON that can be imported directly.");
                lines.Add("bones[] remains internally consistent with explicit parents and offsets.");
                lines.Add("The rig preserves ElvoLin's Y-up right-handed parent-local reference frame and model-relative left/right side names.");
                lines.Add("Mirrored side pairs preserve intended X signs and local-axis orientation.");
                lines.Add("Every affected stance and clip still references valid bones, stances, and clips.");
                // The template-specific rig convention line comes from PromptDynamicRuleBuilder,
                // so the wording stays shared with the Dynamic Rules section.
                lines.Add(PromptDynamicRuleBuilder.BuildRigConventionChecklistLine(templateId));
                if (usesSharedOrigin)
                {
                    lines.Add("d3.origin still represents full-character translation and non-origin d3.<bone>.p* channels stay as per-bone bind-offset deltas.");
                }
                lines.Add("Weapon sockets l_hand and r_hand are preserved and every boneAssets entry resolves to a real bone in the rig.");
                break;
            case "stance":
                lines.Add("The response is valid ElvoLin project JSON that can be imported directly.");
                // When selectionName is "idle", this reads "The selected stance 'idle' has full d3
                // coverage…". When it is null, empty or whitespace, the quoted name is dropped
                // entirely.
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
            case "runtime":
                lines.Add("The answer starts with a generic existing-C#-game integration flow.");
                lines.Add("The answer references ElvoLinJson, SkeletonBuilder.BuildFromProject, AnimClipCompiler, AnimController, ResolvedPlaybackState, and EnginePoseFrameBuilder.");
                lines.Add("The answer covers bone mapping, transform writeback, attachments, events, and clip completion.");
                lines.Add("The answer explains parent-local to world transform math, rotation deltas, and engine basis conversion before engine-specific notes.");
                lines.Add("The answer includes a debug verification strategy for world positions, local axes, and +10 degree probe rotations.");
                lines.Add("The answer keeps gameplay or world root separate from the animated skeleton.");
                // A null or whitespace engine adds no line. Otherwise the name is trimmed, so
                // surrounding spaces never reach the prompt.
                if (!string.IsNullOrWhiteSpace(targetEngine))
                {
                    lines.Add($"The answer appends {targetEngine.Trim()} notes after the generic section.");
                }
                break;
            // Handles "clip" and every scope value not matched above, so unknown scopes get the
            // clip checklist.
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
        }

        // Runs after the switch, so runtime prompts also get this line. It fires when the
        // project-level boneAssets are non-empty or when any single stance has its own boneAssets.
        if (subset.BoneAssets.Count > 0 || subset.Stances.Values.Any(stance => stance.BoneAssets.Count > 0))
        {
            lines.Add("Project boneAssets remain valid, and stance boneAssets only override them where intended.");
        }

        return lines;
    }
}
