/*
 * Turns the selected editing scope ("rig", "stance", "runtime", or anything else, which is handled
 * as a clip edit) into plain-English rule strings for a prompt, mixing fixed wording with facts
 * read from the live project such as bone counts, stance coverage, clip timing and events.
 * FilterRelevantIssues narrows validation issues to JSON paths under the selection, and
 * BuildDynamicRuleLines then appends a capped summary of those issues to the rules from
 * BuildDynamicRules. The template-id helpers supply per-template wording and fall back to generic
 * text for unknown ids. Every method is static and keeps no state between calls.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Prompts;

internal static class PromptDynamicRuleBuilder
{
	/// <summary>
	/// Rule order is fixed: four project-wide rules, one origin rule, the boneAssets override rule,
	/// then the scope-specific rules. A scope that matches no case, including null, gets the clip
	/// rules.
	/// </summary>
	public static List<string> BuildDynamicRules(
		string scope,
		string selectionName,
		string targetEngine,
		ElvoLinProject project,
		string templateId,
		bool usesSharedOrigin,
		IReadOnlyList<string> referencedStances)
	{
		var rules = new List<string>
		{
			"Preserve ElvoLin's root project shape: bones, boneAssets, boneMasks, stances, and clips.",
			"Do not invent schema fields, placeholder runtime APIs, or new naming conventions.",
			"Keep existing bone, stance, clip, event, and asset names stable unless the task explicitly requires a rename.",
			"Keep ElvoLin's reference frame stable: Y-up, right-handed, meter units, parent-local transforms, and Euler-degree rx/ry/rz authored rotations converted to quaternions at runtime.",
		};

		// Exactly one of these two origin rules is emitted, so the prompt never states both the
		// shared-origin channel meaning and the warning against adding an origin.
		if (usesSharedOrigin)
		{
			rules.Add("On shared-origin rigs, d3.origin.p* carries full-character translation relative to the game object and bind pose, while non-origin d3.<bone>.p* values are per-bone bind-offset deltas.");
		}
		else
		{
			rules.Add("Do not add a shared origin unless you also update the rig and every affected stance consistently.");
		}
		rules.Add("At runtime, stance boneAssets override project boneAssets for the same bone.");

		switch (scope)
		{
			case "rig":
				rules.Add("Every bone in bones[] must keep an explicit parent reference and a 3-value offset array.");
				rules.Add(BuildRigConventionRule(templateId));
				rules.Add("Preserve model-relative left/right naming: l_* is the model's own left side and r_* is the model's own right side, independent of camera or viewer direction.");
				rules.Add("Keep mirrored side-pair X signs consistent with the orientation landmarks unless the rig convention is intentionally changed everywhere.");
				rules.Add("If you change the rig, keep every referenced stance and clip importable in the same returned project document.");
				rules.Add("boneAssets entries are project-default attachments keyed by bone name with shape { assetId, assetType }. Bones named l_hand and r_hand are the canonical weapon sockets - do not rename or reparent them without updating every boneAssets entry that targets them.");
				break;
			case "stance":
				// Expected d3 entries are the bone count, where a null Bones list counts as 0,
				// plus one extra when the rig uses a shared origin but no bone is already named
				// "origin" (case-insensitive). For example, 14 bones with a shared origin and no
				// origin bone gives 15, and if one of them is named "Origin" it gives 14.
				var expectedEntryCount = (project.Bones?.Count ?? 0) + (usesSharedOrigin && !(project.Bones ?? new List<BoneDefinition>()).Any(static bone => bone.Name.Equals("origin", StringComparison.OrdinalIgnoreCase)) ? 1 : 0);
				// If the selected stance exists, its current d3 count is shown next to the
				// expected count so the gap is visible. Otherwise only the target count is given.
				if (!string.IsNullOrWhiteSpace(selectionName) && project.Stances.TryGetValue(selectionName, out var stanceValue))
				{
					rules.Add($"The selected stance currently covers {stanceValue.D3.Count} d3 entries. Return full coverage for the active rig ({expectedEntryCount} entries expected including origin when required).");
				}
				else
				{
					rules.Add($"Return full d3 coverage for the active rig ({expectedEntryCount} entries expected including origin when required).");
				}
				rules.Add(BuildFacingRule(templateId));
				rules.Add("Keep the stance readable in both 2D and 3D previews, and only move the whole character when the pose intentionally changes world-space placement.");
				rules.Add("Describe pose edits as local bone rotations unless the selected bone intentionally needs a non-origin p* bind-offset delta.");
				rules.Add("When a limb bends the wrong way, correct the local rotation sign using a small +10 degree probe instead of changing the rig offset.");
				if (usesSharedOrigin)
				{
					rules.Add("For shared-origin rigs, keep d3.origin near a neutral 0,0,0 delta unless the pose intentionally shifts the full character, and keep non-origin d3.<bone>.p* values intentional as bind-offset deltas.");
				}
				rules.Add("Use stance.boneAssets only as intentional overrides of project boneAssets (e.g. l_hand sword swapped to a torch for cast_start). Omit boneAssets entirely when no override is needed; do not echo the project defaults.");
				break;
			case "runtime":
				rules.Add("Use the real ElvoLin runtime pipeline: ElvoLinJson, SkeletonBuilder.BuildFromProject, AnimClipCompiler, AnimController, and EnginePoseFrameBuilder.");
				rules.Add("Use AnimController.CurrentState / ResolvedPlaybackState as the shared runtime truth for clip timing, active stance targeting, event output, and attachment resolution.");
				rules.Add("Explain load, compile, play/update, pose evaluation, bone-name mapping, and transform writeback for an existing C# game.");
				rules.Add("Keep the gameplay or world root separate from the animated skeleton root, apply d3.origin as full-character delta, and apply non-origin d3.<bone>.p* channels as bind-offset deltas.");
				rules.Add("Explain attachment resolution with project boneAssets plus stance boneAssets overrides.");
				rules.Add("Explain basis conversion and rotation deltas before engine-specific snippets: p_engine = C * p_elvolin and R_engine = C * R_elvolin * inverse(C).");
				rules.Add("Include a compact verification strategy: debug one frame of world positions and local axes, then confirm +10 degree probes move endpoints in the expected direction.");
				rules.Add("Treat frame.BoneAssets as the desired current binding set; consuming games should create, replace, or remove attached objects to match it.");
				rules.Add("Handle OnAnimEvent and OnClipComplete in the integration flow.");
				rules.Add("Honor BoneMask layering at runtime: blended state from masked overlays composes on top of a base locomotion clip, and masked bones interpolate only on layers where the mask weight is non-zero.");
				// The concrete example is added only when the selection names an existing clip.
				// Its referenced stances are formatted with a limit of 8.
				if (!string.IsNullOrWhiteSpace(selectionName) && project.Clips.TryGetValue(selectionName, out var selectedClip))
				{
					rules.Add($"Use clip '{selectionName}' as the concrete example. It is {PromptTextFormatter.FormatDuration(selectedClip.TotalDur)}, {(selectedClip.Loop ? "loops" : "does not loop")}, and currently references {PromptTextFormatter.FormatNames(referencedStances, 8)}.");
					if (selectedClip.Events.Count > 0)
					{
						rules.Add($"Current event set: {PromptTextFormatter.FormatEventSummary(selectedClip.Events)}.");
					}
				}
				// The engine name is trimmed before use and only adds notes. The generic C#
				// section is always requested first.
				if (!string.IsNullOrWhiteSpace(targetEngine))
				{
					rules.Add($"Append {targetEngine.Trim()} notes after the generic C# integration section. Do not replace the generic section with engine-only guidance.");
				}
				break;
			default:
				// The clip scope reads the selection from Clips, not Stances. If no clip matches,
				// the current phase, duration and event summary lines are left out.
				if (!string.IsNullOrWhiteSpace(selectionName) && project.Clips.TryGetValue(selectionName, out var clip))
				{
					rules.Add($"The selected clip currently has {clip.Phases.Count} phase(s), duration {PromptTextFormatter.FormatDuration(clip.TotalDur)}, and loop {(clip.Loop ? "on" : "off")}.");
					if (clip.Events.Count > 0)
					{
						rules.Add($"Current event set: {PromptTextFormatter.FormatEventSummary(clip.Events)}.");
					}
				}

				rules.Add("Every phase must reference a stance that exists in the returned project JSON.");
				rules.Add("Normalize phase fractions so the full clip sums to exactly 1.0 after all edits.");
				rules.Add("Keep every event timestamp inside 0..1 and keep totalDur positive.");
				rules.Add("Keep clip phase transitions continuous: do not teleport d3.origin unless the motion intentionally changes full-character placement, and keep loop endpoints compatible when loop is true.");
				rules.Add("Use orientation probes on the supporting stances if a transition appears to flip a limb or reverse a turn.");
				rules.Add("If the clip is an attack, populate clip.attackPhases with { windupFraction, strikeFraction, recoveryFraction, hitFraction } in normalized 0..1 values that sum to ~1.0. hitFraction is approximately windupFraction + strikeFraction. AttackPhaseResolver prefers this metadata over inferring from phase ordering.");
				rules.Add("When attackPhases is present, mirror the contact moment as an event named \"hit\" at the same fraction so legacy event-based runtime consumers stay in sync.");
				rules.Add("Keep clips composable with boneMasks: locomotion-driving clips should leave upper-body bones near rest, and upper-body overlay clips (cast, throw, react) should leave lower-body and origin near rest, so they can layer through upper_body_overlay / lower_body_steering masks without fighting each other.");

				if (referencedStances.Count > 0)
				{
					rules.Add($"This clip currently depends on stance(s): {PromptTextFormatter.FormatNames(referencedStances, 8)}.");
				}

				// Min and Max are only called when at least one clip exists, because they throw on
				// an empty sequence. For example, clips lasting 0.4 and 1.2 give a baseline range
				// from 0.4 to 1.2, as formatted by FormatDuration.
				if (project.Clips.Count > 0)
				{
					var minClipDuration = project.Clips.Min(static pair => pair.Value.TotalDur);
					var maxClipDuration = project.Clips.Max(static pair => pair.Value.TotalDur);
					rules.Add($"Current project clip durations range from {PromptTextFormatter.FormatDuration(minClipDuration)} to {PromptTextFormatter.FormatDuration(maxClipDuration)}. Use that as the timing baseline unless the requested motion clearly needs otherwise.");
				}
				break;
		}

		return rules;
	}

	/// <summary>
	/// Copies the rules with ToList so the caller's list is not changed, then appends either a
	/// single "no issues" line or an issue header followed by issue lines.
	/// </summary>
	public static List<string> BuildDynamicRuleLines(
		IReadOnlyList<string> dynamicRules,
		IReadOnlyList<ProjectValidationIssue> relevantIssues)
	{
		var lines = dynamicRules.ToList();
		if (relevantIssues.Count == 0)
		{
			lines.Add("No selection-relevant import analysis issues are currently flagged in the normalized snapshot.");
			return lines;
		}

		lines.Add($"Selection-relevant validation issues to account for: {relevantIssues.Count}.");
		// At most six issues are written out, each as severity, code, path and message, with "
		// Fix: " appended only when a non-blank suggestion exists.
		foreach (var issue in relevantIssues.Take(6))
		{
			var line = $"[{issue.Severity}] {issue.Code} at {issue.Path}: {issue.Message}";
			if (!string.IsNullOrWhiteSpace(issue.SuggestedFix))
			{
				line += " Fix: " + issue.SuggestedFix;
			}
			lines.Add(line);
		}

		// Counts the issues that were left out. For example, 9 relevant issues list six and then
		// report 3 more.
		if (relevantIssues.Count > 6)
		{
			lines.Add($"There are {relevantIssues.Count - 6} more relevant issue(s) beyond the items listed above.");
		}

		return lines;
	}

	/// <summary>
	/// Builds JSONPath-style prefixes for the scope and keeps the issues whose Path falls under any
	/// of them. Rig keeps root and bone issues; stance keeps bone and selected-stance issues; every
	/// other scope keeps bone, selected-clip and referenced-stance issues. Each kept issue is
	/// returned as a new ProjectValidationIssue with the same five properties.
	/// </summary>
	public static List<ProjectValidationIssue> FilterRelevantIssues(
		string scope,
		string selectionName,
		IReadOnlyList<string> referencedStances,
		IReadOnlyList<ProjectValidationIssue> issues)
	{
		var prefixes = new List<string>();
		if (scope == "rig")
		{
			// "$" only matches the exact root path in MatchesIssuePath, so the rig scope does not
			// pull in every stance and clip issue.
			prefixes.Add("$");
			prefixes.Add("$.bones");
		}
		else if (scope == "stance")
		{
			prefixes.Add("$.bones");
			if (!string.IsNullOrWhiteSpace(selectionName))
			{
				prefixes.Add("$.stances." + selectionName);
			}
		}
		else
		{
			prefixes.Add("$.bones");
			if (!string.IsNullOrWhiteSpace(selectionName))
			{
				prefixes.Add("$.clips." + selectionName);
			}

			// Issues on stances that the clip depends on are kept too, since editing a clip can
			// require fixing those stances.
			foreach (var stance in referencedStances)
			{
				prefixes.Add("$.stances." + stance);
			}
		}

		return issues
			.Where(issue => prefixes.Any(prefix => MatchesIssuePath(issue.Path, prefix)))
			.Select(issue => new ProjectValidationIssue
			{
				Severity = issue.Severity,
				Code = issue.Code,
				Message = issue.Message,
				Path = issue.Path,
				SuggestedFix = issue.SuggestedFix
			})
			.ToList();
	}

	/// <summary>
	/// Returns the rig-scope convention rule for a known template id. Any other id, including null,
	/// gets the generic wording that keeps the current facing.
	/// </summary>
	public static string BuildRigConventionRule(string templateId)
	{
		return templateId switch
		{
			"platform_humanoid" => "Keep the rig readable for side-view/platform animation, with balanced leg support and a stable central spine chain.",
			"top_down_humanoid" => "Keep the rig readable for top-down animation, with facing and silhouette driven by the core body or origin chain rather than extreme twists.",
			_ => "Preserve the rig's current facing convention and keep the hierarchy readable for both editing and runtime mapping."
		};
	}

	/// <summary>
	/// Gives the checklist wording that matches BuildRigConventionRule for the same template id,
	/// using the same fallback.
	/// </summary>
	public static string BuildRigConventionChecklistLine(string templateId)
	{
		return templateId switch
		{
			"platform_humanoid" => "The rig still reads clearly for side-view or platform motion.",
			"top_down_humanoid" => "The rig still reads clearly for top-down motion.",
			_ => "The rig still preserves the established custom facing convention."
		};
	}

	/// <summary>
	/// Returns the stance facing rule. Platform wording stresses side-view balance, top-down
	/// wording stresses origin and shoulder facing, and unknown ids keep the existing facing.
	/// </summary>
	public static string BuildFacingRule(string templateId)
	{
		return templateId switch
		{
			"platform_humanoid" => "Keep the pose readable from a side-view perspective, with believable balance over the feet unless the stance is intentionally airborne or recoiling.",
			"top_down_humanoid" => "Keep the pose readable from a top-down perspective, using origin or body facing and shoulder spread to communicate direction instead of extreme twists.",
			_ => "Preserve the rig's established facing direction and keep asymmetry intentional."
		};
	}

	/// <summary>
	/// Matches on segment boundaries: "$.bones" matches "$.bones", "$.bones.x" and "$.bones[3]" but
	/// not "$.bonesExtra". The root prefix is special-cased to an exact match.
	/// </summary>
	private static bool MatchesIssuePath(string path, string prefix)
	{
		if (prefix == "$")
		{
			return string.Equals(path, "$", StringComparison.Ordinal);
		}
		return string.Equals(path, prefix, StringComparison.Ordinal) ||
			path.StartsWith(prefix + ".", StringComparison.Ordinal) ||
			path.StartsWith(prefix + "[", StringComparison.Ordinal);
	}
}
