using System.Runtime.CompilerServices;
using Talnodor.TopDown.Aldeto;
using Talnodor.TopDown.ElvoLin;

namespace Galtarex.Tests.ClientLibs;

/// <summary>The shipped rig projects (content/rigs) through the client's ElvoLin rig adapter.</summary>
public sealed class RigAdapterTests
{
    private static string Rigs([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", "..", "content", "rigs"));

    private static ElvoLinRigAdapter? Load(string name, string? contractId = null, string? projectPath = null) =>
        ElvoLinRigAdapter.TryLoad(projectPath ?? Path.Combine(Rigs(), name + ".json"),
            Path.Combine(Rigs(), name + ".contract.json"), contractId ?? "galtarex_" + name);

    [Fact]
    public void HumanoidLoadsAndPosesItsClips()
    {
        var rig = Load("humanoid");
        Assert.NotNull(rig);
        Assert.Contains("walk", rig.ClipNames);
        int hand = rig.BoneIndices["r_hand"];

        // A walk swings the arms: the right hand is elsewhere half a cycle later.
        var stride = rig.Sample("walk", 0f)!;
        var passing = rig.Sample("walk", .5f)!;
        Assert.Equal(rig.BoneIndices.Count, stride.Bones.Count);
        Assert.True(MathF.Abs(stride.Bones[hand].WorldX - passing.Bones[hand].WorldX) > .02f);

        // A punch placed at the end of its strike reaches far ahead of the rest pose's hand.
        Assert.True(rig.TryGetAttackSplit("attack_unarmed_punch", out var split));
        Assert.Equal(1f, split.WindupFraction + split.StrikeFraction + split.RecoveryFraction, 3);
        var hit = rig.TryPose(7, new RigPlaybackRequest("attack_unarmed_punch", new SwingSample(1, SwingStage.Strike, 1f), float.NaN), .016f);
        Assert.NotNull(hit);
        Assert.True(hit.Bones[hand].WorldX > rig.RestPose[hand].WorldX + .15f);
        Assert.Contains(7, rig.TrackedActorIds);
        rig.Forget(7);
        Assert.DoesNotContain(7, rig.TrackedActorIds);

        // Unknown clips pose nothing, so the painter can fall back.
        Assert.Null(rig.TryPose(7, new RigPlaybackRequest("attack_nothing", null, 0f), .016f));
        Assert.False(rig.TryGetAttackSplit("walk", out _));
    }

    [Fact]
    public void CreatureRigsAreTurnedOntoTheGround()
    {
        // The creature library authors +Y up and +Z forward; its front-left hip (x .22 left, z .28
        // ahead) lands at .28 forward and .22 left of the body on the ground plane.
        var rig = Load("quadruped");
        Assert.NotNull(rig);
        var hip = rig.RestPose[rig.BoneIndices["leg_0_root"]];
        Assert.Equal(.28f, hip.WorldX, 3);
        Assert.Equal(.22f, hip.WorldY, 3);
        Assert.NotNull(Load("spider")?.Sample("walk", .25f));
    }

    [Fact]
    public void ARigIsRefusedUnderAnotherContractOrWhenItBreaksItsOwn()
    {
        Assert.Null(Load("humanoid", contractId: "galtarex_spider"));
        Assert.Null(Load("humanoid", projectPath: Path.Combine(Rigs(), "missing.json")));

        // Dropping a contracted clip from the project breaks the contract.
        string folder = Directory.CreateTempSubdirectory("rig-").FullName, broken = Path.Combine(folder, "humanoid.json");
        var project = global::ElvoLin.Core.Serialization.ElvoLinJson.LoadFile(Path.Combine(Rigs(), "humanoid.json"));
        project.Clips.Remove("run");
        global::ElvoLin.Core.Serialization.ElvoLinJson.SaveFile(broken, project);
        Assert.Null(Load("humanoid", projectPath: broken));
        Directory.Delete(folder, true);
    }
}
