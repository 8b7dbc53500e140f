/*
 * Builds the motion requirement set for a 24-bone spatial humanoid rig from a project's bone list.
 * Each non-root bone becomes a gated band on its bind offset length. A fixed list of symmetry,
 * gait correlation, angular speed, bow, jump and foot-contact requirements follows, each with its
 * own action, loadout, phase or stage filter. The rig frame uses +X as mirror normal, +Y as up and
 * +Z as forward, and the left shin's offset length serves as the reference length.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Quality;

using Math = System.Math;

public static class SpatialHumanoidRequirements
{
    public static MotionRequirementSet Create(ElvoLinProject project)
    {
        // The topology check requires exactly 24 bones, including l_toe, r_toe, l_upperarm and
        // r_upperarm. Any other input throws ArgumentException instead of producing a partial set.
        if (project.Bones == null || project.Bones.Count != 24 ||
            !new[] { "l_toe", "r_toe", "l_upperarm", "r_upperarm" }.All(n => project.Bones.Any(b => b.Name == n)))
            throw new ArgumentException("Select the explicit spatial humanoid reference topology.");
        // ReferenceLength is the Euclidean length of l_shin's offset, taken in float through the
        // Sqrt extension below; an offset of (0, -0.45, 0) gives 0.45. The rig must hold exactly
        // one l_shin, because Single throws on none or several.
        var set = new MotionRequirementSet
        {
            Id = "humanoid_3d.grounded-stylized",
            Revision = "1",
            Frame = new MotionRigFrame
            {
                MirrorNormal = [1, 0, 0],
                Up = [0, 1, 0],
                Forward = [0, 0, 1],
                ReferenceLength = project.Bones.Single(b => b.Name == "l_shin").Offset.Select(v => v * v).Sum().Sqrt()
            }
        };
        foreach (var bone in project.Bones)
        {
            // Every bone binds to itself, and each one gets the same [0, 0, 0, 1] bind-local
            // rotation.
            set.Bindings[bone.Name] = bone.Name;
            set.Parents[bone.Name] = bone.Parent;
            set.BindLocalRotations[bone.Name] = [0, 0, 0, 1];
            // Root bones are still recorded in the maps but get no segment requirement, since a
            // distance band needs a parent joint.
            if (bone.Parent == null) continue;
            // Length is computed in double, and the band allows ±0.1% with a 0.01% tolerance. An
            // offset length of 0.3 gives Min 0.2997, Max 0.3003 and Tolerance 0.00003, while a
            // zero offset gives a zero-width band.
            var length = Math.Sqrt(bone.Offset.Select(v => v * v).Sum());
            set.Requirements.Add(new MotionRequirement
            {
                Id = "segment." + bone.Name,
                Explanation = $"The declared {bone.Parent}/{bone.Name} segment retains its bind distance.",
                Bundle = "rig",
                Gate = true,
                Units = "rig",
                Check = new MotionRequirementCheck
                {
                    Kind = "band",
                    Value = new MotionValue { Kind = "distance", Joint = bone.Parent, OtherJoint = bone.Name },
                    Min = length * 0.999,
                    Max = length * 1.001,
                    Tolerance = length * 0.0001
                }
            });
        }
        // The six limb pairs shared by both mirror checks below, such as l_upperarm with
        // r_upperarm.
        var pairs = new[] { "upperarm", "forearm", "hand", "thigh", "shin", "foot" }
            .Select(n => new MotionJointPair { Left = "l_" + n, Right = "r_" + n }).ToList();
        // Like the gait check, this applies only unarmed; unlike it, it also compares orientations
        // within 3 degrees.
        set.Requirements.Add(new MotionRequirement
        {
            Id = "idle.neutral-symmetry",
            Explanation = "Unarmed neutral idle has mirrored limbs in the declared model frame.",
            Bundle = "locomotion",
            AppliesTo = new MotionApplicability { Actions = ["idle_relaxed", "crouch_idle"], Loadouts = ["unarmed"] },
            Units = "reference",
            Check = new MotionRequirementCheck { Kind = "mirror", Pairs = pairs, CheckOrientation = true,
                Tolerance = 0.015, RotationToleranceDegrees = 3 }
        });
        // Uses PhaseOffset 0.5 and a looser 0.035 tolerance than the idle check's 0.015, without
        // the orientation comparison.
        set.Requirements.Add(new MotionRequirement
        {
            Id = "gait.half-cycle-symmetry",
            Explanation = "Straight unarmed locomotion swaps mirrored limbs after half a gait cycle.",
            Bundle = "locomotion",
            AppliesTo = new MotionApplicability { Actions = ["walk", "brisk_walk", "run", "crouch_walk"],
                Loadouts = ["unarmed"] },
            Units = "reference",
            Check = new MotionRequirementCheck { Kind = "mirror", Pairs = pairs, PhaseOffset = 0.5, Tolerance = 0.035 }
        });
        // Correlates l_hand's Z projection relative to l_upperarm with r_foot's Z projection
        // relative to r_thigh, requiring a correlation between 0.25 and 1. Unlike the symmetry
        // checks, no Units value is set.
        set.Requirements.Add(new MotionRequirement
        {
            Id = "gait.contralateral-arms",
            Explanation = "During straight unarmed gait, the left hand and opposite foot travel in correlated forward directions.",
            Bundle = "locomotion", Importance = "major", Strength = "provisional",
            AppliesTo = new MotionApplicability { Actions = ["walk", "brisk_walk", "run", "crouch_walk"],
                Loadouts = ["unarmed"] },
            Check = new MotionRequirementCheck { Kind = "correlation", Value = new MotionValue
                { Kind = "projection", Joint = "l_hand", OtherJoint = "l_upperarm", Axis = [0, 0, 1] },
                Other = new MotionValue { Kind = "projection", Joint = "r_foot", OtherJoint = "r_thigh",
                    Axis = [0, 0, 1] }, Min = 0.25, Max = 1 }
        });
        // Each of the five joints gets its own requirement with only a Max of 1000 degrees per
        // second and no Min.
        foreach (var joint in new[] { "head", "l_hand", "r_hand", "l_forearm", "r_forearm" })
            set.Requirements.Add(new MotionRequirement
            {
                Id = "smoothness." + joint,
                Explanation = "Motion remains inside a provisional angular speed screening band.",
                Bundle = "rig", Importance = "minor", Strength = "provisional", Units = "degrees/second",
                Check = new MotionRequirementCheck { Kind = "band", Value = new MotionValue
                    { Kind = "angular-speed", Joint = joint }, Max = 1000 }
            });
        // Gated event-order check over five bow events that applies only to the attack_bow_draw
        // action.
        set.Requirements.Add(new MotionRequirement
        {
            Id = "bow.event-order",
            Explanation = "Acquire, nock, draw, anchor and release remain in the declared order.",
            Bundle = "weapons",
            Gate = true,
            AppliesTo = new MotionApplicability { Actions = ["attack_bow_draw"] },
            Check = new MotionRequirementCheck { Kind = "event-order", Events =
                ["ArrowAcquire", "ArrowNock", "DrawStart", "Anchor", "ProjectileLaunch"] }
        });
        // Applies only in the draw and anchor phases. It requires r_hand's X projection relative
        // to l_hand to stay within ±0.02, and X is the frame's mirror normal.
        set.Requirements.Add(new MotionRequirement
        {
            Id = "bow.arrow-line",
            Explanation = "During draw and anchor, the nock hand and bow hand share the declared arrow's lateral plane.",
            Bundle = "weapons", Units = "reference",
            AppliesTo = new MotionApplicability { Actions = ["attack_bow_draw"], Phases = ["draw", "anchor"] },
            Check = new MotionRequirementCheck { Kind = "band", Value = new MotionValue
                { Kind = "projection", Joint = "r_hand", OtherJoint = "l_hand", Axis = [1, 0, 0] },
                Min = -0.02, Max = 0.02 }
        });
        // Gated order Liftoff, Apex, Landing that applies only to the jump action.
        set.Requirements.Add(new MotionRequirement
        {
            Id = "jump.contact-order",
            Explanation = "Takeoff precedes apex and landing.",
            Bundle = "jumping",
            Gate = true,
            AppliesTo = new MotionApplicability { Actions = ["jump"] },
            Check = new MotionRequirementCheck { Kind = "event-order", Events = ["Liftoff", "Apex", "Landing"] }
        });
        // Adds one gated requirement per side, with ids contact.l-plant and contact.r-plant that
        // read the l_plant and r_plant channels, the same strings as QualityVocabulary.Contacts.
        // They apply only at the final stage and cap the residual at 0.015.
        foreach (var side in new[] { "l", "r" })
            set.Requirements.Add(new MotionRequirement
            {
                Id = "contact." + side + "-plant",
                Explanation = "The actual support foot stays on its host-owned target seat when contact is active.",
                Bundle = "locomotion",
                Gate = true, Units = "reference",
                AppliesTo = new MotionApplicability { Stages = ["final"],
                    Actions = ["walk", "brisk_walk", "run", "crouch_walk", "land"] },
                Check = new MotionRequirementCheck { Kind = "band", Value = new MotionValue
                    { Kind = "contact-residual", Channel = side + "_plant" }, Max = 0.015 }
            });
        return set;
    }
    /// <summary>
    /// Float square root used only for ReferenceLength. Because it is private to this static class,
    /// the extension cannot be called from anywhere else.
    /// </summary>
    private static float Sqrt(this float value) => MathF.Sqrt(value);
}
