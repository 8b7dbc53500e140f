/*
 * Builds the orientation and sanity-check lines for a prompt. Template-specific phrases for the
 * mirror axis and sign flips are chosen first and spliced into a fixed list describing the
 * coordinate frame, FK, probes and position channels. A landmark line taken from the real l_/r_
 * bone offsets of the given project subset is then added, followed by scope-specific sanity lines,
 * where any unmatched scope is treated as a clip. The private helpers read offset components and
 * format their signs and values for that landmark line.
 */
using System.Globalization;
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Prompts;

internal static class PromptOrientationSanityChecks
{
	public static IReadOnlyList<string> BuildPromptLines(
		string scope,
		string targetEngine,
		ElvoLinProject subset,
		string templateId,
		bool usesSharedOrigin)
	{
		// Each switch below falls back to convention-neutral wording for custom template ids,
		// telling the model to read the side axis from the offsets instead of assuming X or Y.
		var sideAxisRule = templateId switch
		{
			"platform_humanoid" =>
				"Canonical platform (side-view) rigs use l_* for model-left bones, normally on +X, and r_* for model-right bones, normally on -X. Mirror axis is X.",
			"top_down_humanoid" =>
				"Canonical top-down rigs face +X with the body bone extending along +X. Because the X-Y plane is the floor, model-left bones (l_*) sit on +Y and model-right bones (r_*) sit on -Y; mirror axis is Y, so mirroring keeps ry, sign-flips rx/rz/py, and keeps px/pz.",
			_ =>
				"If a custom rig uses l_/r_ names, treat them as model-left/model-right landmarks and preserve their current axis signs unless changing the rig convention."
		};

		// This phrase ends in a semicolon because it is spliced into the middle of the
		// default-facing sentence, just before " the model's front is +X regardless."
		var mirrorRuleShort = templateId switch
		{
			"platform_humanoid" =>
				"l_* bones sit on +X because that is the model's own left side (their left hand) - which appears on the viewer's right when the model is shown facing world +X. Mirror convention is l_*/r_* with opposite X signs;",
			"top_down_humanoid" =>
				"Top-down rigs lie in the X-Y floor plane, so l_* bones sit on +Y (the model's own left side when it faces +X) and r_* bones sit on -Y. Mirror convention is l_*/r_* with opposite Y signs;",
			_ =>
				"l_* bones are the model's own left side and r_* its right; read which axis separates them from the bone offsets rather than assuming one. Mirror convention is l_*/r_* with opposite signs on that side axis;"
		};

		// This phrase completes the symmetry sentence "set l_* and r_* as exact mirrors ...", so
		// its wording starts mid-sentence.
		var mirrorFlipShort = templateId switch
		{
			"platform_humanoid" =>
				"using the canonical convention - keep rx, sign-flip ry, sign-flip rz, sign-flip px, keep py and pz",
			"top_down_humanoid" =>
				"using the top-down convention - keep ry, sign-flip rx, sign-flip rz, sign-flip py, keep px and pz",
			_ =>
				"across the axis that separates the sides - sides on X: keep rx, sign-flip ry, rz and px; sides on Y: keep ry, sign-flip rx, rz and py"
		};

		// Only the rig sanity line uses this phrase.
		var mirrorOppositeAxisShort = templateId switch
		{
			"platform_humanoid" => "opposite X signs",
			"top_down_humanoid" => "opposite Y signs",
			_ => "opposite signs on their side axis"
		};

		// These lines appear in this order in every scope. Only the mirror phrases, the side-axis
		// rule and the origin sentence vary, by template id and usesSharedOrigin.
		var lines = new List<string>
		{
			"ElvoLin orientation is Y-up, right-handed, meter-based, and parent-local; child FK still uses P_world = P_parent + rotate(Q_parent, P_local) and Q_world = Q_parent * Q_local.",
			"Authored rx/ry/rz values are Euler degrees converted to quaternions in X -> Y -> Z order.",
			"Positive angles follow the right-hand rule around the bone's local axis: point your right thumb along local +X, +Y, or +Z, and your curled fingers show positive rotation.",
			"Default facing convention: every bone at rx=ry=rz=0 means the model faces +X (world right). " + mirrorRuleShort + " the model's front is +X regardless. idle / td_idle / any \"rest\" stance referenced by a loop clip's first phase should be all-zero rotations so frame 0 of every default animation opens facing right. Action stances (windups, strikes, casts) legitimately start non-zero - that is intentional pose, not bias.",
			"Before large angle edits, probe +10 degrees on one axis at a time; if the endpoint moves opposite from expectation, fix the sign or basis mapping once, not both.",
			"Symmetry first: for poses that should look neutral or ready (idle / block / cast_start / walk_contact_*), set l_* and r_* as exact mirrors " + mirrorFlipShort + ". The 2D angle flips outright. Break symmetry only on the acting side for one-sided action poses.",
			AnimationConventions.MagnitudeBandsPromptLine(),
			"FK propagation rules of thumb: rotating chest rotates head/neck/arms/hands together; rotating hips rotates everything; counter-rotate the head when you twist the torso (spine.ry +12 -> head.ry -10 to keep face forward); author at proximal joints first (upper arm), fine-tune at distal joints (forearm / hand) to avoid long-lever overshoot.",
			"Pose decomposition heuristic - convert a phrase to angles via named moves rather than raw degrees: 'lean torso forward' = spine +rx 5-20; 'twist torso to model-right' = spine +ry 5-25; 'tilt head right' = head +rz; 'raise upper arm forward' = l_arm/r_arm mirrored rz (l +, r -); 'curl forearm in' = l_frontarm/r_frontarm mirrored rz matching its arm.",
			sideAxisRule,
			usesSharedOrigin
				? "d3.origin.p* moves the whole character relative to the gameplay object; non-origin p* channels mean runtime local position is bindOffset + delta."
				: "For custom rigs without a shared origin, preserve the existing root/facing convention unless the rig edit intentionally changes it.",
			"Three position channels - do not mix: bones[].offset edits parent-relative bind layout (rig change); d3.origin.p* moves the whole character for one stance (use for 'lurches forward this frame'); d3.<bone>.p* is animated bind-offset delta (use for 'this hand pokes out further during a peek pose'). Runtime resolves non-origin p* as bindOffset + delta.",
			"Engine basis conversion is p_engine = C * p_elvolin and R_engine = C * R_elvolin * inverse(C); if determinant(C) < 0 or axes reflect handedness, use a matrix or explicit axis remap rather than a raw quaternion.",
			"Rotation difference checks: local correction is deltaLocal = inverse(currentLocal) * targetLocal; world correction is deltaWorld = targetWorld * inverse(currentWorld).",
			"Attachment checks: frame.BoneAssets is the desired current binding set after project defaults and stance overrides."
		};

		// The landmark line is added only when the subset has at least one l_/r_ pair it can
		// describe. A null or empty bone list gives an empty string and nothing is added.
		var landmarkLine = BuildOrientationLandmarkLine(subset.Bones);
		if (!string.IsNullOrWhiteSpace(landmarkLine))
		{
			lines.Add(landmarkLine);
		}

		// Adds two or three closing checks for the scope. The runtime case adds its engine-axis
		// line only for a non-blank engine name.
		switch (scope)
		{
			case "rig":
				lines.Add("Rig sanity: after hierarchy or offset edits, mirrored side pairs should keep " + mirrorOppositeAxisShort + " and similar lengths unless asymmetry is intentional.");
				lines.Add("Rig sanity: preserve parent-local offsets, model-left/model-right naming, and shared-origin behavior where the template expects it.");
				break;
			case "stance":
				lines.Add("Stance sanity: author rotations around each bone's local axes; use mirrored signs intentionally for symmetric limbs instead of moving child offsets to compensate.");
				lines.Add("Stance sanity: move d3.origin only for whole-character placement, not to hide a local bone angle sign error.");
				break;
			case "runtime":
				lines.Add("Runtime sanity: debug one frame by logging each mapped bone's world position plus local +X/+Y/+Z directions after basis conversion.");
				lines.Add("Runtime sanity: verify the engine root carries gameplay movement while the ElvoLin origin carries only animation-space full-character delta.");
				if (!string.IsNullOrWhiteSpace(targetEngine))
				{
					lines.Add("Runtime sanity for " + targetEngine.Trim() + ": state which engine axis receives ElvoLin +X, +Y, and +Z before showing transform writeback.");
				}
				break;
			default:
				lines.Add("Clip sanity: keep stance transitions continuous, keep event times normalized inside 0..1, and avoid accidental d3.origin teleports.");
				lines.Add("Clip sanity: when loop=true, the first phase's stance pose must be numerically near the last phase's stance pose on every d3.<bone> rotation channel (within ~2 deg) and on d3.origin (within ~0.01 m), or the loop will pop at wrap-around.");
				lines.Add("Clip sanity: if start and end stances differ by design (e.g. a windup-into-strike that should NOT loop), set loop=false instead of papering over the pop.");
				break;
		}

		return lines;
	}

	/// <summary>
	/// Reports the side-axis signs of the first l_* bone, in list order, that has an r_* partner,
	/// and returns immediately, so later pairs are never examined. Bones with blank names are left
	/// out of the lookup map, and two names differing only by case make ToDictionary throw.
	/// </summary>
	public static string BuildOrientationLandmarkLine(IReadOnlyList<BoneDefinition>? bones)
	{
		if (bones == null || bones.Count == 0)
		{
			return string.Empty;
		}

		var boneMap = bones
			.Where(static bone => !string.IsNullOrWhiteSpace(bone.Name))
			.ToDictionary(static bone => bone.Name, StringComparer.OrdinalIgnoreCase);

		foreach (var leftBone in bones.Where(static bone => bone.Name.StartsWith("l_", StringComparison.OrdinalIgnoreCase)))
		{
			// The suffix keeps its original casing, but the lookup ignores case, so "L_Hand" pairs
			// with "r_hand".
			var rightBoneName = "r_" + leftBone.Name[2..];
			if (!boneMap.TryGetValue(rightBoneName, out var rightBone))
			{
				continue;
			}

			var leftX = GetOffsetAxis(leftBone, 0);
			var leftY = GetOffsetAxis(leftBone, 1);
			var rightX = GetOffsetAxis(rightBone, 0);
			var rightY = GetOffsetAxis(rightBone, 1);

			// Y is reported only when the Y signs are opposite and the X signs are not; every
			// other case reports X, even when neither axis is opposite. For example, l_hand [0,
			// 0.25, 0] with r_hand [0, -0.25, 0] gives "+Y offset (0.25)" and "-Y offset (-0.25)",
			// while [0.2, 1.4] with [-0.2, 1.4] gives the X line.
			if (HasOppositeSigns(leftY, rightY) && !HasOppositeSigns(leftX, rightX))
			{
				return $"Orientation landmarks: {leftBone.Name} has {FormatSign(leftY)}Y offset ({FormatFloat(leftY)}) and {rightBone.Name} has {FormatSign(rightY)}Y offset ({FormatFloat(rightY)}); keep l_* model-left and r_* model-right unless intentionally changing the rig convention.";
			}

			return $"Orientation landmarks: {leftBone.Name} has {FormatSign(leftX)}X offset ({FormatFloat(leftX)}) and {rightBone.Name} has {FormatSign(rightX)}X offset ({FormatFloat(rightX)}); keep l_* model-left and r_* model-right unless intentionally changing the rig convention.";
		}

		return string.Empty;
	}

	private static float GetOffsetAxis(BoneDefinition bone, int axis)
	{
		// A missing component reads as 0, so a short or empty offset array never throws here.
		return bone.Offset.Length > axis ? bone.Offset[axis] : 0f;
	}

	private static bool HasOppositeSigns(float a, float b)
	{
		// Zero has no sign, so a zero component is never counted as opposite to anything.
		return (a > 0f && b < 0f) || (a < 0f && b > 0f);
	}

	private static string FormatSign(float value)
	{
		if (value > 0f)
		{
			return "+";
		}

		// The trailing space makes a zero read as "neutral Y offset" where other values read "+Y"
		// or "-Y".
		return value < 0f ? "-" : "neutral ";
	}

	private static string FormatFloat(float value)
	{
		// Gives up to three decimals with trailing zeros dropped, using the invariant culture so
		// the separator is always '.'. For example, 0.25 gives "0.25" and 1.23456 gives "1.235".
		return value.ToString("0.###", CultureInfo.InvariantCulture);
	}
}
