/*
 * Covers the project model apart from glTF: JSON save and load, import analysis with merge review
 * and apply, rig contracts, legacy rig migration, motion smoothing, legacy Euler conversion,
 * prompt bundles and code generation. Arm is the shared fixture and is also used by
 * ElvoLinGltfTests. It returns a new project on each call, so each test mutates its own copy.
 */
using ElvoLin.Core.AnimationContracts;
using ElvoLin.Core.Interop;
using ElvoLin.Core.Math;
using ElvoLin.Core.Models;
using ElvoLin.Core.Prompts;
using ElvoLin.Core.Serialization;
using ElvoLin.Core.Validation;

namespace Galtarex.Tests.ElvoLin;

/// <summary>Project files, import review and merge, validation, normalisation, prompts and code generation.</summary>
public class ElvoLinProjectTests
{
    /// <summary>A two-bone arm with a rest and a raised stance and a looping wave clip.</summary>
    internal static ElvoLinProject Arm() => new()
    {
        FormatVersion = 2,
        Bones =
        [
            new BoneDefinition { Name = "origin", Offset = [0, 0, 0] },
            new BoneDefinition { Name = "upper", Parent = "origin", Offset = [0, 1, 0] },
            new BoneDefinition { Name = "lower", Parent = "upper", Offset = [0, 1, 0] },
        ],
        Stances =
        {
            ["idle"] = new StanceData { D3 = { ["upper"] = new(), ["lower"] = new() } },
            ["raised"] = new StanceData { D3 = { ["upper"] = new() { Rz = 90 }, ["lower"] = new() { Rz = 0 } } },
        },
        Clips =
        {
            ["wave"] = new ClipData
            {
                TotalDur = 1f, Loop = true, Events = new() { ["peak"] = 0.5f },
                Phases = [new PhaseData { Stance = "raised", Fraction = 0.5f, Ease = "linear" }, new PhaseData { Stance = "idle", Fraction = 0.5f, Ease = "linear" }],
            },
        },
    };

    /// <summary>
    /// Upper and lower each sit 1 unit above their parent. "raised" turns upper 90° about Z, and
    /// the looping wave clip spends half its second on each stance, with a "peak" event at 0.5.
    /// </summary>
    [Fact]
    public void ProjectSavesAsCamelCaseJsonAndLoadsBack()
    {
        var project = Arm();
        // The version is set to 1 before saving. After the save the in-memory project still reads
        // 1, while the loaded copy reads 2.
        project.FormatVersion = 1;
        var json = ElvoLinJson.Save(project);
        // The JSON keys are camelCase: totalDur, d3.
        Assert.Contains("\"totalDur\"", json);
        Assert.Contains("\"d3\"", json);
        Assert.Equal(1, project.FormatVersion);

        var loaded = ElvoLinJson.Load(json);
        Assert.Equal(2, loaded.FormatVersion);
        Assert.Equal(["origin", "upper", "lower"], loaded.Bones.Select(b => b.Name));
        Assert.Equal(90f, loaded.Stances["raised"].D3["upper"].Rz);
        Assert.Equal(0.5f, loaded.Clips["wave"].Events!["peak"]);
        // Malformed JSON makes TryLoad return false with an error message instead of throwing.
        Assert.False(ElvoLinJson.TryLoad("{ not json", out _, out var error));
        Assert.NotNull(error);
    }

    [Fact]
    public void ImportReviewFindsIssuesAndApplyMergesByMode()
    {
        var broken = Arm();
        // The added clip points at a stance that does not exist. That is reported as an error and
        // blocks a replace merge.
        broken.Clips["broken"] = new ClipData { TotalDur = 1, Phases = [new PhaseData { Stance = "missing", Fraction = 1 }] };
        Assert.Contains(ProjectImportAnalyzer.Analyze(broken).Issues, i => i.Severity == "error" && i.Path.Contains("broken"));
        Assert.Contains(ProjectDiagnostics.Validate(broken), line => line.Contains("missing"));
        var blocked = ImportMergePlanner.Review(broken);
        Assert.False(blocked.ReplacePreview.CanApply);
        // Applying a replace whose preview cannot apply throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => ImportMergePlanner.Apply(blocked, new ImportMergeDecision { Mode = "replace" }));

        var incoming = Arm();
        incoming.Stances["wave_up"] = new StanceData { D3 = { ["upper"] = new() { Rz = 45 } } };
        var current = Arm();
        // The current project's idle stance differs from the incoming one, so the check at the end
        // shows which value wins.
        current.Stances["idle"].D3["upper"].Rz = 5;
        var review = ImportMergePlanner.Review(incoming, current);
        Assert.Contains("wave_up", review.InsertNonExistingPreview.AddedStanceNames);
        // Mode "insert" is reported as "insert_non_existing". It adds wave_up, but idle, which
        // already exists, keeps current's 5°.
        var inserted = ImportMergePlanner.Apply(review, new ImportMergeDecision { Mode = "insert" }, current);
        Assert.Equal("insert_non_existing", inserted.AppliedMode);
        Assert.True(inserted.Project.Stances.ContainsKey("wave_up"));
        Assert.Equal(5f, inserted.Project.Stances["idle"].D3["upper"].Rz);
        // An unknown mode string throws ArgumentException.
        Assert.Throws<ArgumentException>(() => ImportMergePlanner.Apply(review, new ImportMergeDecision { Mode = "sideways" }, current));
    }

    [Fact]
    public void ImportAnalysisKeepsABraceInAStanceNameWhoseKeysAreCanonicalized()
    {
        var project = Arm();
        // The stance name contains braces and its bone key is upper case.
        project.Stances["wave{up}"] = new StanceData { D3 = { ["UPPER"] = new() { Rz = 45 } } };
        var result = ProjectImportAnalyzer.Analyze(project);
        // The issue message quotes the stance name with its braces intact. The normalised project
        // lowers the key to "upper".
        Assert.Contains(result.Issues, i => i.Code == "stance_bone_canonicalized" && i.Message.Contains("'wave{up}'"));
        Assert.True(result.NormalizedProject.Stances["wave{up}"].D3.ContainsKey("upper"));
    }

    [Fact]
    public void RigContractAcceptsItsProjectAndRejectsADriftedRig()
    {
        var project = Arm();
        // The contract records the rig as it stands now. Moving lower's offset from (0, 1, 0) to
        // (0, 2, 0) is enough to make validation fail.
        var contract = AnimationRigContract.FromProject("arm", "arm-rig", 1, project);
        Assert.True(AnimationRigContractValidator.Validate(project, contract).IsValid);

        project.Bones[2].Offset = [0, 2, 0];
        var drifted = AnimationRigContractValidator.Validate(project, contract);
        Assert.False(drifted.IsValid);
    }

    [Fact]
    public void NormalisersMigrateTheLegacyTopDownRigAndFlagOriginTeleports()
    {
        // This is the legacy layout: a shoulders bone with the arms set ±0.09 along Y.
        var legacy = new ElvoLinProject
        {
            Bones =
            [
                new BoneDefinition { Name = "origin" }, new BoneDefinition { Name = "body", Parent = "origin" },
                new BoneDefinition { Name = "shoulders", Parent = "body" },
                new BoneDefinition { Name = "l_arm", Parent = "shoulders", Offset = [0, 0.09f, 0] },
                new BoneDefinition { Name = "r_arm", Parent = "shoulders", Offset = [0, -0.09f, 0] },
            ],
        };
        // MigrateInPlace returns true when it changed the rig. It removes shoulders and reparents
        // l_arm onto an l_shoulder bone.
        Assert.True(TopDownRigMigrator.MigrateInPlace(legacy));
        Assert.DoesNotContain(legacy.Bones, b => b.Name == "shoulders");
        Assert.Equal("l_shoulder", legacy.Bones.Single(b => b.Name == "l_arm").Parent);

        var jumpy = Arm();
        // Origin jumps 3 units in X between the two wave stances. The smoother flags this as a
        // teleport but does not apply a correction.
        jumpy.Stances["raised"].D3["origin"] = new BoneRotation3D { Px = 3 };
        jumpy.Stances["idle"].D3["origin"] = new BoneRotation3D { Px = 0 };
        var smoothed = MotionSmoother.Smooth(jumpy);
        Assert.Contains(smoothed.Corrections, c => c.Code == "origin_teleport_flag" && !c.Applied);
    }

    [Fact]
    public void LegacyEulerAnglesConvertWithoutChangingTheRotation()
    {
        var (rx, ry, rz) = LegacyEulerCompat.ConvertDegreesLegacyToCurrent(30, 20, 10);
        var legacy = LegacyEulerCompat.LegacyFromEulerDegrees(30, 20, 10);
        var current = Quaternion.FromEulerDegrees(rx, ry, rz);
        // The absolute dot product is compared because q and −q are the same rotation.
        Assert.True(MathF.Abs(Quaternion.Dot(legacy, current)) > 0.9999f);
        // At least one of the converted angles must differ from its input, so the conversion is
        // not the identity on these numbers.
        Assert.False(MathF.Abs(rx - 30) < 0.01f && MathF.Abs(rz - 10) < 0.01f);
    }

    [Fact]
    public void PromptBundleCoversTheSelectedClip()
    {
        // The bundle is scoped to the wave clip. Its included JSON must carry the "raised" stance
        // that the clip uses.
        var bundle = PromptStudioBuilder.Build(new AgentPromptRequest { Project = Arm(), Scope = "clip", SelectionName = "wave", TargetEngine = "godot" });
        Assert.Equal("clip", bundle.Scope);
        Assert.Contains("wave", bundle.Title + bundle.Body);
        Assert.Contains("raised", bundle.IncludedJson);
        Assert.NotEmpty(bundle.DynamicRules);
    }

    [Fact]
    public void CodeGeneratorsEmitTheClipsStancesAndRecipe()
    {
        var project = Arm();
        // The generated clip code lands in the ElvoLin.Generated namespace and names the stances
        // it plays.
        var clipCode = CodeGenerator.Generate("wave", project.Clips["wave"], project.Stances, project.BoneMasks);
        Assert.Contains("namespace ElvoLin.Generated", clipCode);
        Assert.Contains("raised", clipCode);
        Assert.Contains("wave", ProjectCodeBundleGenerator.Generate(project), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("wave", RuntimeRecipeBuilder.Generate(project, "wave"));
    }
}
