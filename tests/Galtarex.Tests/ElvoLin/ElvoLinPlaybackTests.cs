/*
 * Tests of the ElvoLin animation library, run from outside it. They sample clips, drive single and
 * layered controllers through fixed time steps, and resolve attack phases. They also solve
 * two-bone, temporal and chain IK, build projects from the bundled libraries, solve trajectory
 * targets into a stance, and run the animation review. Most controller tests start from the arm
 * project that ElvoLinProjectTests.Arm builds and step it in fixed increments, so the expected
 * angles and phases come from adding up those steps.
 */
using ElvoLin.Core.Animation;
using ElvoLin.Core.IK;
using ElvoLin.Core.Math;
using ElvoLin.Core.Models;
using ElvoLin.Core.Quality;
using ElvoLin.Core.Validation;

namespace Galtarex.Tests.ElvoLin;

/// <summary>Playback, IK, the bundled rig libraries and quality review.</summary>
public class ElvoLinPlaybackTests
{
    /// <summary>
    /// Compares by the length of the difference vector, so one tolerance bounds the error across
    /// all three axes together; the message prints both vectors so a failure shows which axis
    /// drifted.
    /// </summary>
    private static void Near(Vec3 expected, Vec3 actual, float tolerance = 1e-3f) =>
        Assert.True((expected - actual).Length() <= tolerance, $"expected {expected.X},{expected.Y},{expected.Z} got {actual.X},{actual.Y},{actual.Z}");

    [Fact]
    public void SampledClipReachesEachStanceAndFiresItsEvent()
    {
        var sampled = ClipSampler.Sample(ElvoLinProjectTests.Arm(), "wave", fps: 10);
        // Eleven frames at 10 per second are consistent with a one-second clip sampled at both its
        // start and its end, tenths 0 through 10.
        Assert.Equal(11, sampled.FrameCount);
        // Half way the arm is raised: upper turned 90° about Z carries the lower bone to -X.
        Near(new Vec3(-1, 1, 0), sampled.Frames[5].Bones.Single(b => b.Name == "lower").WorldPosition);
        // The last frame lands back on the idle stance, with the lower bone straight above the
        // upper one.
        Near(new Vec3(0, 2, 0), sampled.Frames[10].Bones.Single(b => b.Name == "lower").WorldPosition);
        Assert.Contains("peak", sampled.Frames.SelectMany(f => f.FiredEvents));
    }

    [Fact]
    public void ControllersBlendPhasesAndLayerAMaskedOverlay()
    {
        var project = ElvoLinProjectTests.Arm();
        var skeleton = SkeletonBuilder.BuildFromProject(project);
        var controller = new AnimController(skeleton);
        controller.Play(AnimClipCompiler.Compile("wave", project), 1f, project.Clips["wave"].Events!);
        // Updates of a 60th of a second: a longer step counts as a hitch and is clamped to 0.1 s.
        for (var i = 0; i < 15; i++) controller.Update(1f / 60f);
        Assert.Equal(0, controller.CurrentState.PhaseIndex);
        Assert.Equal("raised", controller.CurrentState.ActiveTargetStance);
        // Turns the quaternion back into an angle as 2·acos(|w|); taking |w| makes q and -q give
        // the same angle. Fifteen steps of 1/60 s reach 0.25 s, half way up phase 0, which is
        // about 45°.
        var angle = 2 * MathF.Acos(MathF.Abs(skeleton["upper"]!.LocalRotation.W)) * 180 / MathF.PI;
        Assert.InRange(angle, 40f, 50f);

        // The mask weights only "lower", so the overlay can take over that bone and leave "upper"
        // to the base clip.
        project.BoneMasks["forearm"] = new BoneMaskData { Weights = { ["lower"] = 1f } };
        project.Stances["bent"] = new StanceData { D3 = { ["lower"] = new() { Rz = 90 } } };
        project.Clips["bend"] = new ClipData { TotalDur = 0.5f, Loop = true, Phases = [new PhaseData { Stance = "bent", Fraction = 1 }] };
        var layered = new LayeredAnimController(project);
        layered.SetBaseClipTarget("wave", 1f);
        layered.SetOverlayClipTarget("bend", "forearm", 1f, 1f);
        // Thirty steps of 1/30 s make one second, two loops of the 0.5 s bend clip, which is long
        // enough for both channels to settle.
        for (var i = 0; i < 30; i++) layered.Update(1f / 30f);
        Assert.Equal("overlay", layered.CurrentState.DominantChannelByBone["lower"]);
        Assert.Equal("base", layered.CurrentState.DominantChannelByBone["upper"]);
        // An unknown mask name throws rather than playing the overlay unmasked.
        Assert.Throws<ArgumentException>(() => layered.SetOverlayClipTarget("bend", "no_such_mask", 1f, 1f));
    }

    [Fact]
    public void ReversedPlaybackAnimatesBackThroughAnEarlierPhase()
    {
        var project = ElvoLinProjectTests.Arm();
        var skeleton = SkeletonBuilder.BuildFromProject(project);
        var controller = new AnimController(skeleton);
        controller.Play(AnimClipCompiler.Compile("wave", project), 1f);
        // 0.75 s in: half way back down in phase 1 (raised -> idle).
        for (var i = 0; i < 45; i++) controller.Update(1f / 60f);
        Assert.Equal(1, controller.CurrentState.PhaseIndex);
        controller.Reverse();
        // 0.5 s back lands a quarter into the clip, half way up in phase 0 (idle -> raised).
        for (var i = 0; i < 30; i++) controller.Update(1f / 60f);
        Assert.Equal(0, controller.CurrentState.PhaseIndex);
        var angle = 2 * MathF.Acos(MathF.Abs(skeleton["upper"]!.LocalRotation.W)) * 180 / MathF.PI;
        // At 0.25 the arm is half way up again, about 45°, the same angle reached going forward.
        Assert.InRange(angle, 40f, 50f);
    }

    [Fact]
    public void LoopEventCrossedJustBeforeTheWrapFiresAgainNextIteration()
    {
        var project = ElvoLinProjectTests.Arm();
        var controller = new AnimController(SkeletonBuilder.BuildFromProject(project));
        var fired = 0;
        controller.OnAnimEvent = name => { if (name == "late") fired++; };
        controller.Play(AnimClipCompiler.Compile("wave", project), 1f, new Dictionary<string, float> { ["late"] = 0.97f });
        // Nineteen steps of 0.05 s stop at 0.95, just short of the event at 0.97.
        for (var i = 0; i < 19; i++) controller.Update(0.05f);
        // One update from 0.95 past 0.97 wraps into the next iteration.
        controller.Update(0.05f + 1f / 60f);
        Assert.Equal(1, controller.Cursor.LoopCount);
        Assert.Equal(1, fired);
        // The next iteration reaches 0.97 again without wrapping; the event fires there too.
        for (var i = 0; i < 70 && controller.Cursor.NormalizedTime < 0.975f; i++) controller.Update(1f / 60f);
        Assert.Equal(1, controller.Cursor.LoopCount);
        Assert.Equal(2, fired);
    }

    [Fact]
    public void CrossfadeAtTimePastTheEndOfAOneShotClipEndsTheCrossfade()
    {
        var project = ElvoLinProjectTests.Arm();
        project.Clips["wave"].Loop = false;
        var controller = new AnimController(SkeletonBuilder.BuildFromProject(project));
        // Per the test's name, the crossfade starts at a time past the end of the one-shot clip.
        controller.CrossfadeAtTime(AnimClipCompiler.Compile("wave", project), 1f, 0.2f, 1.5f);
        // Thirty steps of 1/60 s give 0.5 s, and by then neither playback nor the crossfade may
        // still be active.
        for (var i = 0; i < 30; i++) controller.Update(1f / 60f);
        Assert.False(controller.CurrentState.Playing);
        Assert.False(controller.CurrentState.IsCrossfading);
    }

    [Fact]
    public void AttackPhasesComeFromMetadataOrFallBack()
    {
        // The fractions 0.3, 0.2 and 0.5 sum to 1. The hit at 0.4 lies inside the strike span,
        // which runs from 0.3 to 0.5.
        var clip = new ClipData { TotalDur = 1, AttackPhases = new AttackPhaseMetadata { WindupFraction = .3f, StrikeFraction = .2f, RecoveryFraction = .5f, HitFraction = .4f } };
        var explicitPhases = AttackPhaseResolver.Resolve(clip);
        Assert.True(explicitPhases.FromExplicitMetadata);
        Assert.Equal(.4f, explicitPhases.HitFraction, 3);
        // Without AttackPhases the resolver still returns phases, but marks them as not taken from
        // metadata.
        Assert.False(AttackPhaseResolver.Resolve(new ClipData { TotalDur = 1 }).FromExplicitMetadata);
    }

    [Fact]
    public void TwoBoneAndChainSolversReachTheTarget()
    {
        var shoulder = Vec3.Zero;
        var target = new Vec3(0.3f, 0.3f, 0f);
        // The total reach is 0.3 + 0.25 = 0.55, and the target sits about 0.424 from the shoulder,
        // so it can be reached exactly.
        Assert.True(TwoBoneIk.Solve(shoulder, target, 0.3f, 0.25f, Vec3.UnitY, out var elbow, out var wrist));
        Near(target, wrist);
        Assert.Equal(0.3f, (elbow - shoulder).Length(), 3);
        Assert.Equal(0.25f, (wrist - elbow).Length(), 3);
        // The elbow bends toward the +Y pole.
        Assert.True(Vec3.Dot(elbow - shoulder, Vec3.UnitY) > 0f);
        // Out of reach: the wrist stops short on the line to the target.
        Assert.True(TwoBoneIk.Solve(shoulder, new Vec3(2, 0, 0), 0.3f, 0.25f, Vec3.UnitY, out _, out var clamped));
        // A target at x = 2 is beyond the 0.55 reach, so the arm stretches straight along X and
        // the wrist stops near 0.55.
        Assert.InRange(clamped.X, 0.54f, 0.55f);
        // A zero-length bone makes the solve fail.
        Assert.False(TwoBoneIk.Solve(shoulder, target, 0f, 0.25f, Vec3.UnitY, out _, out _));

        var state = new TemporalIkState();
        TemporalTwoBoneIk.Solve(shoulder, target, 0.3f, 0.25f, Vec3.UnitY, 1f / 60f, state, out _, out var first);
        TemporalTwoBoneIk.Solve(shoulder, new Vec3(0, 0.45f, 0), 0.3f, 0.25f, Vec3.UnitY, 1f / 60f, state, out _, out var smoothed);
        // The state carries over from the first call, so when the target jumps to (0, 0.45, 0) the
        // wrist moves only part of the way.
        Assert.True((smoothed - first).Length() < (new Vec3(0, 0.45f, 0) - first).Length());

        // Three unit segments give a reach of 3; the target is about 2.12 away, so it can be
        // reached.
        Span<Vec3> chain = [Vec3.Zero, new(0, 1, 0), new(0, 2, 0), new(0, 3, 0)];
        Assert.True(ChainIkSolver.Solve(chain, new Vec3(1.5f, 1.5f, 0)));
        Near(new Vec3(1.5f, 1.5f, 0), chain[3], 0.01f);
        // Solving moves joints but keeps each segment at its length of 1.
        Assert.Equal(1f, (chain[1] - chain[0]).Length(), 2);
    }

    [Fact]
    public void BundledLibrariesBuildPlayableRigs()
    {
        var topDown = TopDownAnimationLibrary.CreateProject();
        Assert.Equal("top_down_humanoid", ProjectImportAnalyzer.InferTemplateId(topDown.Bones));
        topDown.Clips.Clear();
        // Clearing one project's clips leaves a newly created one untouched, so each call builds a
        // fresh project.
        Assert.NotEmpty(TopDownAnimationLibrary.CreateProject().Clips);
        // At 60 frames per second, 40 to 45 frames bound the attack clip to about 0.67 to 0.75 s.
        Assert.InRange(ClipSampler.Sample(TopDownAnimationLibrary.CreateProject(), "attack", 60).FrameCount, 40, 45);

        var humanoid = SpatialHumanoidLibrary.Create();
        Assert.Equal("humanoid_3d", ProjectImportAnalyzer.InferTemplateId(humanoid.Bones));
        Assert.Contains("walk", humanoid.Clips.Keys);
        // Scale 20 lies outside the range the humanoid library accepts.
        Assert.Throws<ArgumentException>(() => SpatialHumanoidLibrary.Create(scale: 20));

        var spider = SpatialCreatureLibrary.Create("spider");
        Assert.Equal(8, spider.MotionProfile!.Chains.Count);
        Assert.NotEmpty(SpatialCreatureLibrary.CreateRequirements(spider, "spider").Requirements);
    }

    [Fact]
    public void TrajectoryTargetsAreSolvedIntoTheStance()
    {
        var project = SpatialHumanoidLibrary.Create();
        var stance = new StanceData();
        var target = new Vec3(0.3f, 1.1f, 0.35f);
        // Solves the left arm chain, upper arm to forearm to hand, toward the target with a -Z
        // pole and writes the result into the stance.
        MotionTrajectoryAuthoring.SolveTargets(project, stance, [new MotionEffectorTarget
        {
            Start = "l_upperarm", Pivot = "l_forearm", End = "l_hand",
            Position = [target.X, target.Y, target.Z], Pole = [0, 0, -1], BindPlaneNormal = [1, 0, 0],
        }]);
        var skeleton = SkeletonBuilder.BuildFromDefinitions(project.Bones);
        // Applies only the solved stance to a skeleton in bind pose, so the hand's world position
        // shows what the solve produced by itself.
        foreach (var (name, rotation) in stance.D3) skeleton[name]!.ApplyPose(rotation.ToQuaternion(), null);
        var pose = skeleton.GetWorldPose().ToDictionary(b => b.Name);
        Near(target, pose["l_hand"].WorldPosition, 0.01f);
        Assert.True(pose["l_forearm"].WorldPosition.Z < pose["l_upperarm"].WorldPosition.Z + 0.35f);
    }

    [Fact]
    public void ReviewRunPassesASampleAndFailsAnUnmetRequirement()
    {
        var passing = AnimationReviewRunner.Run(AnimationReviewSamples.Create("spider_3d", "idle"));
        Assert.Equal("pass", passing.Status);
        Assert.NotEmpty(passing.Baseline.Sequence.Frames);

        var recipe = AnimationReviewSamples.Create("spider_3d", "idle");
        // A maximum of 0.001 on the distance from leg root to leg tip cannot be met by any real
        // leg, so the gated requirement must be flagged 0 and the run must not pass.
        recipe.Requirements.Requirements.Add(new MotionRequirement
        {
            Id = "leg_0.too-short", Bundle = "rig", Gate = true, Explanation = "An impossible bound, for the test.",
            AppliesTo = new MotionApplicability { Families = ["spider"] },
            Check = new MotionRequirementCheck { Kind = "band", Max = 0.001, Value = new MotionValue { Kind = "distance", Joint = "leg_0.root", OtherJoint = "leg_0.tip" } },
        });
        var failing = AnimationReviewRunner.Run(recipe);
        Assert.Contains(failing.Baseline.Requirements.Results, r => r.RequirementId == "leg_0.too-short" && r.Flag == 0);
        Assert.NotEqual("pass", failing.Status);
    }

    [Fact]
    public void TheNeutralIdleSymmetryCheckIsLeftOutWhenTheIdleHoldsAWeapon()
    {
        var recipe = AnimationReviewSamples.Create("humanoid_3d", "idle_relaxed");
        // With a sword in the loadout, every result of the symmetry requirement must say it was
        // excluded, not failed.
        recipe.Context.Loadout = "sword";
        var results = AnimationReviewRunner.Run(recipe).Baseline.Requirements.Results.Where(r => r.RequirementId == "idle.neutral-symmetry").ToList();
        Assert.NotEmpty(results);
        Assert.All(results, r => Assert.Equal("excluded_loadout:sword", r.Reason));
    }
}
