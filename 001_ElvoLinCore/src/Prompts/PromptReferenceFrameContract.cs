/*
 * Builds the fixed list of reference-frame rules placed into a prompt, then appends advice for the
 * requested scope. The eight base lines are always present. The switch adds one line for rig, for
 * stance and for the default clip case, or two to three for runtime, so a call yields nine to
 * eleven lines. The scope is matched against exact lowercase literals, so callers are expected to
 * pass a value already run through PromptScopeResolver.Normalize. Any other spelling, including
 * "Rig" in capitals, falls through to the clip advice.
 */
namespace ElvoLin.Core.Prompts;

internal static class PromptReferenceFrameContract
{
    /// <summary>
    /// Only the runtime scope reads targetEngine; every other scope ignores it.
    /// </summary>
    public static IReadOnlyList<string> BuildPromptLines(string scope, string targetEngine)
    {
        // A fresh list is built on each call, so scope lines appended below never carry over into
        // another call's result. The base conventions always come first, with the scope advice
        // after them.
        var lines = new List<string>
        {
            "ElvoLin space is Y-up, right-handed, meter-based, and stores authored rotations as Euler degrees in rx, ry, rz; runtime evaluation converts them to quaternions using intrinsic X -> Y -> Z order (the runtime quaternion is Qx * Qy * Qz).",
            "Bone transforms are local to their parent. A root bone uses its local pose directly; a child resolves as P_world = P_parent + rotate(Q_parent, P_local) and Q_world = Q_parent * Q_local (parent on the left).",
            "Default facing: at rx=ry=rz=0 the model faces world +X (right). l_*/r_* name the model's own left/right sides, never the viewer's, and the rig decides which axis separates them: platform (side-view) rigs put l_* on +X and r_* on -X (the model's left hand shows on the viewer's right when it faces right), while top-down rigs lie in the X-Y floor plane and put l_* on +Y and r_* on -Y. The 2D viewport draws the head as a sphere plus a small forward-direction triangle on the +X side so the bone's facing is visible regardless of body orientation.",
            "On shared-origin rigs, d3.origin.p* is the full-character animation delta from the gameplay object origin, while non-origin d3.<bone>.p* is an animated local bind-offset delta, so runtime local position is bindOffset + delta.",
            "When describing rotation differences, use pre-multiply world deltas as deltaWorld = targetWorld * inverse(currentWorld), and post-multiply local deltas as deltaLocal = inverse(currentLocal) * targetLocal.",
            "When converting to an engine basis, map positions with p_engine = C * p_elvolin and rotations with R_engine = C * R_elvolin * inverse(C), where C maps ElvoLin axes into engine axes.",
            "If the engine conversion flips handedness or uses a reflection, do not treat it as an ordinary quaternion rotation; convert through a matrix or an explicit axis remap so left/right and forward stay model-relative.",
            "frame.BoneAssets is the desired current binding set after project defaults and stance overrides. The game should create, replace, or remove attached objects to match that set each frame or at stance changes."
        };

        // The case labels repeat the PromptScopes values as literals. There is no "clip" case
        // because clip and any unrecognized scope share the default branch.
        switch (scope)
        {
            case "rig":
                lines.Add("For rig work, preserve parent-local offsets, explicit parents, model-relative l_/r_ side names, and the shared origin root when present.");
                break;
            case "stance":
                lines.Add("For stance work, keep every bone's local rotation readable, move d3.origin only for intentional whole-character placement, and use non-origin p* only when a specific bone needs local translation.");
                break;
            case "runtime":
                lines.Add("For runtime work, start engine-agnostic: evaluate ElvoLin under the gameplay object, write frame.Bones into engine transforms by bone name, then apply engine-specific basis conversion.");
                lines.Add("Compact engine notes should mention Unity, Godot, and Three.js conventions only after the generic C# flow, unless the request names one engine.");
                // A null, empty or whitespace engine name adds nothing. Otherwise leading and
                // trailing whitespace is removed before the name is interpolated into the
                // sentence.
                if (!string.IsNullOrWhiteSpace(targetEngine))
                    lines.Add($"For {targetEngine.Trim()}, explain which engine axes correspond to ElvoLin +X, +Y, and +Z before showing code.");
                break;
            default:
                lines.Add("For clip work, keep transitions continuous across stance phases, avoid accidental origin teleports, keep loop endpoints compatible when loop is true, and keep event times normalized.");
                break;
        }

        return lines;
    }
}
