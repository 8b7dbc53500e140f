/*
 * Exercises the glTF interop layer from file to project. HumanoidGlb writes a 17-joint skinned
 * humanoid with one "wave" animation into a per-test temp directory. The tests read that file back
 * through GltfReader and SkeletonGraph, import poses and rigs from it, and retarget its motion
 * onto the small project that Target builds. Other tests ground clips, bake the arm project from
 * ElvoLinProjectTests into frames, and reduce dense rotation tracks to stances. Target and Arm
 * build a new project on each call, so a test may mutate what it gets. Dispose deletes the temp
 * directory recursively, together with every file written into it.
 */
using ElvoLin.Core.AnimationContracts;
using ElvoLin.Core.Interop;
using ElvoLin.Core.Interop.Gltf;
using ElvoLin.Core.Math;
using ElvoLin.Core.Models;
using ElvoLin.Core.Serialization;

namespace Galtarex.Tests.ElvoLin;

/// <summary>glTF/GLB reading and writing, rig and pose import, retargeting, grounding, baking and clip reduction.</summary>
public sealed class ElvoLinGltfTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of this class for each test, so each test gets its own temp
    /// directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("elvolin-gltf-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A Mixamo-named humanoid (hips at 1 m, arms along ±X) skinned in a GLB, with one animation
    /// "wave" that turns the left upper arm 90° about Z over one second.
    /// </summary>
    private string HumanoidGlb()
    {
        (string Name, int Parent, float X, float Y, float Z)[] joints =
        [
            ("Hips", -1, 0, 1, 0), ("Spine", 0, 0, .15f, 0), ("Spine2", 1, 0, .15f, 0), ("Neck", 2, 0, .15f, 0), ("Head", 3, 0, .1f, 0),
            ("LeftArm", 2, .2f, 0, 0), ("LeftForeArm", 5, .25f, 0, 0), ("LeftHand", 6, .25f, 0, 0),
            ("RightArm", 2, -.2f, 0, 0), ("RightForeArm", 8, -.25f, 0, 0), ("RightHand", 9, -.25f, 0, 0),
            ("LeftUpLeg", 0, .1f, -.05f, 0), ("LeftLeg", 11, 0, -.45f, 0), ("LeftFoot", 12, 0, -.45f, 0),
            ("RightUpLeg", 0, -.1f, -.05f, 0), ("RightLeg", 14, 0, -.45f, 0), ("RightFoot", 15, 0, -.45f, 0),
        ];
        // Translations are local offsets from the parent joint. Children are the indices whose
        // Parent equals this joint's index. For example, Spine2 (index 2) gets [3, 5, 8]: Neck,
        // LeftArm and RightArm.
        var nodes = joints.Select((j, i) => new GltfNode
        {
            Name = "mixamorig:" + j.Name,
            Translation = [j.X, j.Y, j.Z],
            Children = joints.Select((c, k) => (c, k)).Where(p => p.c.Parent == i).Select(p => p.k).ToArray(),
        }).ToList();
        var writer = new GltfBinaryWriter();
        // The sampler's input holds two keyframes, at 0 s and 1 s.
        var times = writer.AddFloatAccessor([0f, 1f], "SCALAR");
        var s = MathF.Sqrt(.5f);
        // These are two quaternions in glTF's x, y, z, w order. The first is identity. The second
        // is (0, 0, √½, √½), which is a 90° turn about Z because sin 45° = cos 45° = √½.
        var turns = writer.AddFloatAccessor([0, 0, 0, 1, 0, 0, s, s], "VEC4");
        // Only node 0 (Hips) is a scene root, and the rest hang below it through Children. The
        // skin lists all 17 nodes as joints in node order.
        var document = new GltfDocument
        {
            Scene = 0,
            Scenes = [new GltfScene { Nodes = [0] }],
            Nodes = nodes,
            Skins = [new GltfSkin { Joints = Enumerable.Range(0, joints.Length).ToArray() }],
            Animations =
            [
                new GltfAnimation
                {
                    // The single channel drives node 5, LeftArm, so only the left upper arm moves.
                    // Every other joint stays at rest.
                    Name = "wave",
                    Samplers = [new GltfAnimationSampler { Input = times, Output = turns, Interpolation = "LINEAR" }],
                    Channels = [new GltfChannel { Sampler = 0, Target = new GltfChannelTarget { Node = 5, Path = "rotation" } }],
                },
            ],
        };
        // Every call writes to the same file name and overwrites the previous copy, so tests that
        // call HumanoidGlb twice still get identical bytes.
        var path = Path.Combine(_dir, "humanoid.glb");
        File.WriteAllBytes(path, writer.ToGlb(document));
        return path;
    }

    /// <summary>
    /// The check uses the Euclidean length of the difference, so the tolerance bounds the whole 3D
    /// error rather than each axis.
    /// </summary>
    private static void Near(Vec3 expected, Vec3 actual, float tolerance = 1e-3f) =>
        Assert.True((expected - actual).Length() <= tolerance, $"expected {expected.X},{expected.Y},{expected.Z} got {actual.X},{actual.Y},{actual.Z}");

    /// <summary>Bones of the project the motion lands on, named as the humanoid resolver knows them.</summary>
    private static ElvoLinProject Target()
    {
        // Offsets mirror the humanoid's translations, with origin added as root and hips 1 m above
        // it, so the source and target rest poses line up joint for joint.
        var project = new ElvoLinProject { FormatVersion = 2 };
        void Bone(string name, string? parent, float x, float y) => project.Bones.Add(new BoneDefinition { Name = name, Parent = parent, Offset = [x, y, 0] });
        Bone("origin", null, 0, 0); Bone("hips", "origin", 0, 1); Bone("spine", "hips", 0, .15f); Bone("chest", "spine", 0, .15f);
        Bone("l_upperarm", "chest", .2f, 0); Bone("l_forearm", "l_upperarm", .25f, 0); Bone("l_hand", "l_forearm", .25f, 0);
        Bone("l_thigh", "hips", .1f, -.05f); Bone("l_shin", "l_thigh", 0, -.45f); Bone("l_foot", "l_shin", 0, -.45f);
        // Both stances start with only an l_upperarm entry at default (zero) rotation. The
        // retargeting test checks that values are written into them.
        project.Stances["a"] = new StanceData { D3 = { ["l_upperarm"] = new() } };
        project.Stances["b"] = new StanceData { D3 = { ["l_upperarm"] = new() } };
        // The wave clip lasts 1 s with two half phases, so stance "a" ends at 0.5 s and "b" at 1
        // s.
        project.Clips["wave"] = new ClipData { TotalDur = 1, Loop = false, Phases = [new PhaseData { Stance = "a", Fraction = .5f }, new PhaseData { Stance = "b", Fraction = .5f }] };
        return project;
    }

    [Fact]
    public void WrittenGlbReadsBackWithItsSkeletonAndAnimation()
    {
        var reader = GltfReader.Load(HumanoidGlb());
        Assert.Equal([0f, 1f], reader.ReadFloats(reader.Document.Animations![0].Samplers[0].Input));
        var graph = SkeletonGraph.Build(reader);
        Assert.Equal(17, graph.Joints.Count);
        // The all-caps lookup finds the mixed-case node name, so FindJoint must match without
        // regard to case.
        var hand = graph.FindJoint("MIXAMORIG:LEFTHAND")!.Value;
        Assert.Equal(graph.FindJoint("mixamorig:LeftForeArm"), graph.Joints[hand].ParentIndex);
        // The rest position sums the chain: Hips (0, 1), Spine and Spine2 add 0.15 each to give y
        // = 1.3, then LeftArm 0.2, LeftForeArm 0.25 and LeftHand 0.25 give x = 0.7.
        Near(new Vec3(.7f, 1.3f, 0), graph.Joints[hand].RestWorldPosition);
        // At 1 s the arm has turned 90° about Z, so the 0.5 m along +X below LeftArm (0.2, 1.3)
        // now points up +Y, giving (0.2, 1.8).
        Near(new Vec3(.2f, 1.8f, 0), graph.SampleWorldPose(0, 1f)[hand].Translation);
        // Half way the linear rotation channel has turned the arm 45°.
        var half = .25f * MathF.Sqrt(.5f);
        Near(new Vec3(.2f + half, 1.3f + half, 0), graph.SampleWorldPose(0, .5f)[graph.FindJoint("mixamorig:LeftForeArm")!.Value].Translation);

        var gltfPath = Path.Combine(_dir, "copy.gltf");
        // A document with a single unnamed-parent node is written as JSON plus a separate buffer,
        // referenced by the uri "copy.bin". The buffer is written beside the file under that same
        // name.
        var (json, bin) = new GltfBinaryWriter().ToGltfWithBin(new GltfDocument { Nodes = [new GltfNode { Name = "solo" }] }, "copy.bin");
        File.WriteAllText(gltfPath, json);
        File.WriteAllBytes(Path.Combine(_dir, "copy.bin"), bin);
        Assert.Equal("solo", SkeletonGraph.Build(GltfReader.Load(gltfPath)).Joints.Single().Name);

        // A buffer embedded as a data: URI reads the same as the .bin beside the file.
        var embedded = Path.Combine(_dir, "embedded.gltf");
        var writer = new GltfBinaryWriter();
        // The accessor is registered on the writer before the empty document is serialised, so the
        // buffer still carries the three floats.
        var accessor = writer.AddFloatAccessor([1f, 2f, 3f], "VEC3");
        // The buffer uri is a base64 data-URI prefix with an empty payload. The next line splices
        // the encoded buffer in right after the prefix.
        var (embeddedJson, embeddedBin) = writer.ToGltfWithBin(new GltfDocument(), "data:application/octet-stream;base64,");
        File.WriteAllText(embedded, embeddedJson.Replace("base64,", "base64," + Convert.ToBase64String(embeddedBin)));
        Assert.Equal([1f, 2f, 3f], GltfReader.Load(embedded).ReadFloats(accessor));

        var truncated = Path.Combine(_dir, "truncated.glb");
        // The first 40 bytes keep the 12-byte GLB header and the 8-byte chunk header, but cut off
        // the JSON chunk, which has to fail with InvalidDataException.
        File.WriteAllBytes(truncated, File.ReadAllBytes(HumanoidGlb())[..40]);
        Assert.Throws<InvalidDataException>(() => GltfReader.Load(truncated));
    }

    [Fact]
    public void PoseImportAndInspectionMapTheHumanoidJoints()
    {
        var glb = HumanoidGlb();
        var target = Target();
        // Inspection against the target bones lists the file's animations; the one animation is
        // "wave".
        var inspection = MotionSourceInspector.Inspect(glb, target.Bones);
        Assert.Equal("wave", inspection.Animations.Single().Name);

        // The map is keyed by target bone name and gives the source joint name. chest resolves to
        // Spine2, the joint the arms hang from.
        var map = HumanoidBoneMapResolver.Resolve(SkeletonGraph.Build(GltfReader.Load(glb)).Joints.Select(j => j.Name), target.Bones.Select(b => b.Name));
        Assert.Equal("mixamorig:LeftArm", map.ByName["l_upperarm"]);
        Assert.Equal("mixamorig:Spine2", map.ByName["chest"]);

        // Sampling at 1 s takes the pose with the arm fully turned to 90°. "raised" does not exist
        // in the target, so it is inserted.
        var imported = PoseImporter.Import(new PoseImportOptions { GltfPath = glb, StanceName = "raised", AnimationName = "wave", TimeSeconds = 1f, Map = map, Current = target });
        Assert.Equal("insert_non_existing", imported.AppliedMode);
        Assert.Equal(90f, imported.Project.Stances["raised"].D3["l_upperarm"].Rz, 1f);
        // The forearm is never turned by the animation, and it gets no entry in the imported
        // stance.
        Assert.DoesNotContain("l_forearm", imported.Stance.D3.Keys);
    }

    [Fact]
    public void RigImportBuildsABoneTreeAndClipsFromTheGlb()
    {
        // Only the file path is given, so the bone names, the bone map and the clips all come from
        // the GLB.
        var result = RigImporter.Import(new RigImportOptions { RiggedGltfPath = HumanoidGlb() });
        var project = result.Project;
        // The report records that the structural classifier took part in building the bone map.
        Assert.True(result.Report.StructuralClassifierUsed);
        Assert.Equal("origin", project.Bones[0].Name);
        foreach (var bone in new[] { "hips", "chest", "head", "l_upperarm", "l_hand", "r_forearm", "l_foot", "r_foot" })
            Assert.Contains(bone, project.Bones.Select(b => b.Name));
        Assert.Contains(result.Report.BoneMap, e => e.Target == "l_upperarm" && e.Source == "mixamorig:LeftArm");
        var wave = project.Clips["wave"];
        // A one-shot of 31 frames at 30 fps lasts 31/30 s.
        Assert.Equal(31f / 30f, wave.TotalDur, 3);
        // The clip's last phase holds the pose at the end of the animation, with the arm at 90°.
        Assert.Equal(90f, project.Stances[wave.Phases[^1].Stance].D3["l_upperarm"].Rz, 1f);

        // Import of the same file with the structural classifier disabled must throw
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => RigImporter.Import(new RigImportOptions
        {
            RiggedGltfPath = HumanoidGlb(),
            Map = new BoneMapConfig { Structural = new StructuralSettings { Enabled = false } },
        }));
    }

    [Fact]
    public void RetargetReplacesClipMotionAndGroundingMeasuresTheFloor()
    {
        var target = Target();
        // The contract is taken from the target project itself, so the rig the motion lands on
        // matches it exactly.
        var contract = AnimationRigContract.FromProject("hero", "humanoid", 1, target, ["origin"]);
        var result = FixedTargetRetargeter.ReplaceMotionOnly(new FixedTargetRetargetOptions
        {
            Current = target, Contract = contract, GltfPath = HumanoidGlb(), ClipName = "wave", GroundingBoneName = "origin",
        });
        Assert.Contains("l_upperarm", result.Report.MappedBones);
        // Stance "a" ends the first half phase of the 1 s clip, so it is sampled at 0.5 s. That is
        // where the linear channel gives 45°; "b" samples at 1 s and gets 90°.
        Assert.Equal(.5f, result.Report.StanceSampleTimes["a"], 3);
        Assert.Equal(45f, result.Project.Stances["a"].D3["l_upperarm"].Rz, 1f);
        Assert.Equal(90f, result.Project.Stances["b"].D3["l_upperarm"].Rz, 1f);
        // The caller's project still has 0° in "b", so retargeting writes into a separate project
        // and leaves the input unchanged.
        Assert.Equal(0f, target.Stances["b"].D3["l_upperarm"].Rz);
        Assert.NotEqual(result.InputFingerprint, result.OutputFingerprint);

        var sunk = result.Project;
        // The added crouch clip holds one stance that lowers origin by 0.2.
        sunk.Clips["crouch"] = new ClipData { TotalDur = 1, Phases = [new PhaseData { Stance = "low", Fraction = 1 }] };
        sunk.Stances["low"] = new StanceData { D3 = { ["origin"] = new() { Py = -.2f } } };
        // 0.05 is the rest height of l_foot, the lowest bone: 1 − 0.05 − 0.45 − 0.45. The crouch
        // needs 0.2 of lift to come back up.
        var grounding = GroundingAnalyzer.AnalyzeAndGround(sunk, "wave", "origin", autoGround: true);
        Assert.Equal(.05f, grounding.IdleFloorY, 3);
        Assert.Equal(.2f, grounding.Clips.Single(c => c.Clip == "crouch").LiftApplied, 2);
        // With autoGround on, the lift is written into the stance, so Py goes from −0.2 to 0.
        Assert.Equal(0f, sunk.Stances["low"].D3["origin"].Py!.Value, 3);
    }

    [Fact]
    public void BakedExportHoldsOneFramePerSample()
    {
        // At 10 fps the 1 s wave clip gives 11 frames, at 0, 0.1, …, 1 s, with both ends included.
        var baked = BakedClipExporter.BuildDocument(ElvoLinProjectTests.Arm(), fps: 10, clipName: "wave");
        var clip = baked.Clips.Single();
        Assert.Equal(["origin", "upper", "lower"], baked.Bones);
        Assert.Equal(11, clip.Frames.Count);
        // Frame 5 is t = 0.5 s. The expected (−1, 1) is upper's world position (0, 1) plus lower's
        // offset (0, 1) turned 90° about Z, which is (−1, 0).
        var raised = clip.Frames[5].World["lower"];
        Assert.Equal(-1f, raised[0], 2);
        Assert.Equal(1f, raised[1], 2);
        // The generated text must contain the quoted "elvolin.baked" string.
        Assert.Contains("\"elvolin.baked\"", BakedClipExporter.Generate(ElvoLinProjectTests.Arm(), 10, "wave"));
    }

    [Fact]
    public void ReductionKeepsOnlyTheKeysTheMotionNeeds()
    {
        var bones = ElvoLinProjectTests.Arm().Bones;
        // Frames f = 0…30 at 30 fps span 0 to 1 s. Upper turns about Z by degrees(f/30), and lower
        // stays at identity.
        DenseClip Dense(Func<float, float> degrees) => new()
        {
            ClipName = "swing", Loop = false, Fps = 30, FrameCount = 31,
            Tracks =
            [
                new DenseClipTrack { BoneName = "upper", Rotation = Enumerable.Range(0, 31).Select(f => Quaternion.FromEulerDegrees(0, 0, degrees(f / 30f))).ToArray() },
                new DenseClipTrack { BoneName = "lower", Rotation = Enumerable.Repeat(Quaternion.Identity, 31).ToArray() },
            ],
        };
        // A steady 0→60° ramp is reproduced within tolerance by its two end keys, so two stances
        // suffice.
        var linear = KeyframeReducer.Reduce(bones, Dense(t => 60 * t), new ClipReductionSettings());
        Assert.True(linear.WithinTolerance);
        Assert.Equal(2, linear.StanceNames.Count);

        // One full sine period swinging ±60° needs interior keys. The cap of 31 allows up to one
        // per frame, and the result must land between 4 and 30.
        var wavy = KeyframeReducer.Reduce(bones, Dense(t => 60 * MathF.Sin(2 * MathF.PI * t)), new ClipReductionSettings { MaxStancesPerClip = 31 });
        Assert.True(wavy.WithinTolerance);
        Assert.InRange(wavy.StanceNames.Count, 4, 30);

        // With at most 3 stances the sine cannot be held within tolerance. The reducer still
        // returns exactly 3 and reports WithinTolerance as false.
        var capped = KeyframeReducer.Reduce(bones, Dense(t => 60 * MathF.Sin(2 * MathF.PI * t)), new ClipReductionSettings { MaxStancesPerClip = 3 });
        Assert.False(capped.WithinTolerance);
        Assert.Equal(3, capped.StanceNames.Count);
    }
}
