/*
 * Produces independent copies of import-related models, so a caller can change a copy without
 * touching the source. The project is copied by a JSON save-and-load round trip. Issues, merge
 * previews, bones, bindings, masks, stances and clips are rebuilt field by field with fresh lists,
 * arrays and dictionaries. CloneStance relies on CloneBinding, and CloneClip relies on
 * CloneAttackPhases. Every rebuilt dictionary uses ordinal, case-sensitive keys, whatever comparer
 * the source used.
 */
using System.Collections.Generic;
using ElvoLin.Core.Models;
using ElvoLin.Core.Serialization;

namespace ElvoLin.Core.Validation;

internal static class ImportModelCloner
{
    /// <summary>
    /// Copies the project by writing it with ElvoLinJson.Save and reading that text back with Load,
    /// so the copy holds what that round trip carries rather than a member-by-member copy.
    /// </summary>
    public static ElvoLinProject CloneProject(ElvoLinProject project)
    {
        return ElvoLinJson.Load(ElvoLinJson.Save(project));
    }

    /// <summary>
    /// Builds a new issue for each input issue and copies its five string fields, which can be
    /// shared because strings are immutable. An empty sequence gives an empty list, and a null
    /// sequence throws from Select.
    /// </summary>
    public static List<ProjectValidationIssue> CloneIssues(IEnumerable<ProjectValidationIssue> issues)
    {
        return new List<ProjectValidationIssue>(System.Linq.Enumerable.Select(
            issues,
            issue => new ProjectValidationIssue
            {
                Severity = issue.Severity,
                Code = issue.Code,
                Message = issue.Message,
                Path = issue.Path,
                SuggestedFix = issue.SuggestedFix
            }));
    }

    /// <summary>
    /// Counts and flags are copied by value, and the three issue lists go through CloneIssues. Each
    /// name list is copied into a new List, so adding or removing names on the clone leaves the
    /// source preview unchanged. Mode and RigStatus are assigned as they stand.
    /// </summary>
    public static ImportMergePreviewResult ClonePreview(ImportMergePreviewResult preview)
    {
        return new ImportMergePreviewResult
        {
            Mode = preview.Mode,
            BlockingIssues = CloneIssues(preview.BlockingIssues),
            Warnings = CloneIssues(preview.Warnings),
            Suggestions = CloneIssues(preview.Suggestions),
            AddedStanceCount = preview.AddedStanceCount,
            OverwrittenStanceCount = preview.OverwrittenStanceCount,
            RemovedStanceCount = preview.RemovedStanceCount,
            AddedClipCount = preview.AddedClipCount,
            OverwrittenClipCount = preview.OverwrittenClipCount,
            RemovedClipCount = preview.RemovedClipCount,
            AddedBoneAssetCount = preview.AddedBoneAssetCount,
            OverwrittenBoneAssetCount = preview.OverwrittenBoneAssetCount,
            RemovedBoneAssetCount = preview.RemovedBoneAssetCount,
            AddedBoneMaskCount = preview.AddedBoneMaskCount,
            OverwrittenBoneMaskCount = preview.OverwrittenBoneMaskCount,
            RemovedBoneMaskCount = preview.RemovedBoneMaskCount,
            AddedStanceNames = new List<string>(preview.AddedStanceNames),
            OverwrittenStanceNames = new List<string>(preview.OverwrittenStanceNames),
            RemovedStanceNames = new List<string>(preview.RemovedStanceNames),
            AddedClipNames = new List<string>(preview.AddedClipNames),
            OverwrittenClipNames = new List<string>(preview.OverwrittenClipNames),
            RemovedClipNames = new List<string>(preview.RemovedClipNames),
            AddedBoneAssetNames = new List<string>(preview.AddedBoneAssetNames),
            OverwrittenBoneAssetNames = new List<string>(preview.OverwrittenBoneAssetNames),
            RemovedBoneAssetNames = new List<string>(preview.RemovedBoneAssetNames),
            AddedBoneMaskNames = new List<string>(preview.AddedBoneMaskNames),
            OverwrittenBoneMaskNames = new List<string>(preview.OverwrittenBoneMaskNames),
            RemovedBoneMaskNames = new List<string>(preview.RemovedBoneMaskNames),
            RigStatus = preview.RigStatus,
            UsesImportedRig = preview.UsesImportedRig,
            CanIgnoreImportedRig = preview.CanIgnoreImportedRig,
            RequiresRigConfirmation = preview.RequiresRigConfirmation,
            CanApply = preview.CanApply
        };
    }

    /// <summary>
    /// A null bone list gives back null, not an empty list, so an absent list stays absent in the
    /// copy.
    /// </summary>
    public static List<BoneDefinition> CloneBones(IReadOnlyList<BoneDefinition>? bones)
    {
        if (bones == null)
        {
            return null;
        }

        return new List<BoneDefinition>(System.Linq.Enumerable.Select(
            bones,
            bone => new BoneDefinition
            {
                Name = bone.Name,
                Parent = bone.Parent,
                Offset = bone.Offset != null ? System.Linq.Enumerable.ToArray(bone.Offset) : new float[] { 0f, 0f, 0f },
                RestRotationDegrees = bone.RestRotationDegrees != null ? System.Linq.Enumerable.ToArray(bone.RestRotationDegrees) : null,
                Length = bone.Length,
                RenderOrder = bone.RenderOrder
            }));
    }

    /// <summary>
    /// Field-by-field copy of a binding, used by CloneStance for each bone asset entry.
    /// </summary>
    public static BoneAssetBinding CloneBinding(BoneAssetBinding source)
    {
        return new BoneAssetBinding
        {
            AssetId = source.AssetId,
            AssetPath = source.AssetPath,
            AssetType = source.AssetType
        };
    }

    public static BoneMaskData CloneBoneMask(BoneMaskData source)
    {
        // Weights go into a new ordinal-keyed dictionary, so lookups on the copy are
        // case-sensitive even if the source dictionary was not.
        return new BoneMaskData { Weights = new Dictionary<string, float>(source.Weights, System.StringComparer.Ordinal) };
    }

    public static StanceData CloneStance(StanceData source)
    {
        return new StanceData
        {
            D2 = new Dictionary<string, float>(source.D2, System.StringComparer.Ordinal),
            D3 = new Dictionary<string, BoneRotation3D>(System.Linq.Enumerable.ToDictionary(
                source.D3,
                pair => pair.Key,
                pair => new BoneRotation3D
                {
                    Rx = pair.Value.Rx,
                    Ry = pair.Value.Ry,
                    Rz = pair.Value.Rz,
                    Px = pair.Value.Px,
                    Py = pair.Value.Py,
                    Pz = pair.Value.Pz
                }), System.StringComparer.Ordinal),
            BoneAssets = new Dictionary<string, BoneAssetBinding>(System.Linq.Enumerable.ToDictionary(
                source.BoneAssets,
                pair => pair.Key,
                pair => CloneBinding(pair.Value)), System.StringComparer.Ordinal)
        };
    }

    public static ClipData CloneClip(ClipData source)
    {
        return new ClipData
        {
            Loop = source.Loop,
            TotalDur = source.TotalDur,
            Events = new Dictionary<string, float>(source.Events, System.StringComparer.Ordinal),
            AttackPhases = CloneAttackPhases(source.AttackPhases),
            Phases = new List<PhaseData>(System.Linq.Enumerable.Select(
                source.Phases,
                phase => new PhaseData
                {
                    Stance = phase.Stance,
                    Fraction = phase.Fraction,
                    Ease = phase.Ease
                }))
        };
    }

    /// <summary>
    /// Returns null for null input; otherwise it returns a new object with the four fractions
    /// copied.
    /// </summary>
    private static AttackPhaseMetadata CloneAttackPhases(AttackPhaseMetadata? source)
        => source == null
            ? null
            : new AttackPhaseMetadata
            {
                WindupFraction = source.WindupFraction,
                StrikeFraction = source.StrikeFraction,
                RecoveryFraction = source.RecoveryFraction,
                HitFraction = source.HitFraction
            };
}
