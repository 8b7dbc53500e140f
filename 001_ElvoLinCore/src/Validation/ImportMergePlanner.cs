/*
 * Plans and applies the import of one ElvoLin project into another. Review runs both projects
 * through ProjectImportAnalyzer, compares their bones and their four keyed collections (stances,
 * clips, bone assets, bone masks), and builds one preview per import mode. Each preview holds the
 * added, overwritten and removed names and counts, plus the incoming issues sorted by severity.
 * Apply takes that review and a mode. It refuses a preview that has error issues, then either
 * clones the incoming project whole or merges it into a clone of the current project.
 * NormalizeDecisionMode maps mode aliases to the five canonical names that all other methods
 * switch on.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

using Math = System.Math;

public static class ImportMergePlanner
{
    /// <summary>
    /// A null current project is treated as an empty one. With an empty current project and
    /// incoming bones, the counts differ (0 vs n), so the rig status comes out "different" and rig
    /// confirmation is required.
    /// </summary>
    public static ImportReviewResult Review(ElvoLinProject incomingProject, ElvoLinProject? currentProject = null)
    {
        ArgumentNullException.ThrowIfNull(incomingProject);

        var normalizedCurrentProject = NormalizeCurrentProject(currentProject ?? new ElvoLinProject());
        var incomingAnalysis = ProjectImportAnalyzer.Analyze(incomingProject);
        return BuildReview(normalizedCurrentProject, incomingAnalysis);
    }

    /// <summary>
    /// The caller passes the current project again here, and the merge is built from this instance.
    /// The previews in review describe the project that was passed to Review.
    /// </summary>
    public static ImportApplyResult Apply(ImportReviewResult review, ImportMergeDecision decision, ElvoLinProject? currentProject = null)
    {
        ArgumentNullException.ThrowIfNull(review);
        ArgumentNullException.ThrowIfNull(decision);

        var normalizedCurrentProject = NormalizeCurrentProject(currentProject ?? new ElvoLinProject());
        // Blank or unrecognised modes throw here. SelectPreview, by contrast, quietly falls back
        // to the keep-current-rig preview.
        var normalizedMode = NormalizeDecisionMode(decision.Mode)
            ?? throw new ArgumentException("Import decision mode is required.", nameof(decision));
        var selectedPreview = SelectPreview(review, normalizedMode);
        // Every preview is built from the same issue list, so CanApply has the same value for all
        // modes. One error-severity issue blocks every mode.
        if (!selectedPreview.CanApply)
        {
            throw new InvalidOperationException("The selected import preview cannot be applied because it has blocking issues.");
        }

        ElvoLinProject resultProject;
        if (normalizedMode == "replace")
        {
            // Replace ignores the current project entirely, including its rig.
            resultProject = ImportModelCloner.CloneProject(review.NormalizedProject);
        }
        else
        {
            var mergedProject = MergeProjects(
                normalizedCurrentProject,
                review.NormalizedProject,
                normalizedMode == "merge_use_imported_rig",
                MergeFilterForMode(normalizedMode));
            // The merged project is analyzed again so the combined data is normalized. Only the
            // normalized project from that analysis is kept; its issues and repairs are dropped.
            resultProject = ProjectImportAnalyzer.Analyze(mergedProject).NormalizedProject;
        }

        return new ImportApplyResult
        {
            AppliedMode = normalizedMode,
            AppliedPreview = ImportModelCloner.ClonePreview(selectedPreview),
            Project = resultProject
        };
    }

    /// <summary>
    /// Matching trims the input and ignores case, so "  Update " gives "update_existing". Bare
    /// "merge" means keeping the current rig.
    /// </summary>
    public static string? NormalizeDecisionMode(string? mode)
    {
        if (string.IsNullOrWhiteSpace(mode))
        {
            return null;
        }

        return mode.Trim().ToLowerInvariant() switch
        {
            "replace" => "replace",
            "merge" => "merge_keep_current_rig",
            "merge_keep_current_rig" => "merge_keep_current_rig",
            "merge_use_imported_rig" => "merge_use_imported_rig",
            "insert_non_existing" => "insert_non_existing",
            "insert" => "insert_non_existing",
            "insert_only" => "insert_non_existing",
            "update_existing" => "update_existing",
            "update" => "update_existing",
            "update_only" => "update_existing",
            _ => null
        };
    }

    /// <summary>
    /// Only used for non-replace modes. Both merge modes map to All, which inserts new keys and
    /// overwrites matched ones.
    /// </summary>
    private static MergeFilter MergeFilterForMode(string normalizedMode)
    {
        return normalizedMode switch
        {
            "insert_non_existing" => MergeFilter.InsertOnly,
            "update_existing" => MergeFilter.UpdateOnly,
            _ => MergeFilter.All
        };
    }

    /// <summary>
    /// A null, blank or unknown mode returns MergeKeepCurrentRigPreview instead of failing.
    /// </summary>
    public static ImportMergePreviewResult SelectPreview(ImportReviewResult review, string? mode)
    {
        ArgumentNullException.ThrowIfNull(review);

        return NormalizeDecisionMode(mode) switch
        {
            "replace" => review.ReplacePreview,
            "merge_use_imported_rig" => review.MergeUseImportedRigPreview,
            "insert_non_existing" => review.InsertNonExistingPreview,
            "update_existing" => review.UpdateExistingPreview,
            _ => review.MergeKeepCurrentRigPreview
        };
    }

    /// <summary>
    /// All five previews share the same rig status, flags and issues. They differ only in mode, rig
    /// usage and the merge filter.
    /// </summary>
    private static ImportReviewResult BuildReview(ElvoLinProject normalizedCurrentProject, ImportAnalysisResult incomingAnalysis)
    {
        var rigStatus = DetermineRigStatus(normalizedCurrentProject.Bones, incomingAnalysis.NormalizedProject.Bones);
        // The two flags are exact opposites. "missing" and "same" allow ignoring the imported rig;
        // only "different" requires confirmation.
        var canIgnoreImportedRig = !rigStatus.Equals("different", StringComparison.Ordinal);
        var requiresRigConfirmation = rigStatus.Equals("different", StringComparison.Ordinal);

        return new ImportReviewResult
        {
            NormalizedProject = ImportModelCloner.CloneProject(incomingAnalysis.NormalizedProject),
            TemplateId = incomingAnalysis.TemplateId,
            Issues = ImportModelCloner.CloneIssues(incomingAnalysis.Issues),
            AutoRepairs = incomingAnalysis.AutoRepairs.ToList(),
            RigStatus = rigStatus,
            CanIgnoreImportedRig = canIgnoreImportedRig,
            RequiresRigConfirmation = requiresRigConfirmation,
            ReplacePreview = BuildPreview(
                "replace",
                normalizedCurrentProject,
                incomingAnalysis.NormalizedProject,
                incomingAnalysis.Issues,
                rigStatus,
                usesImportedRig: true,
                canIgnoreImportedRig: canIgnoreImportedRig,
                requiresRigConfirmation: requiresRigConfirmation),
            MergeKeepCurrentRigPreview = BuildPreview(
                "merge_keep_current_rig",
                normalizedCurrentProject,
                incomingAnalysis.NormalizedProject,
                incomingAnalysis.Issues,
                rigStatus,
                usesImportedRig: false,
                canIgnoreImportedRig: canIgnoreImportedRig,
                requiresRigConfirmation: requiresRigConfirmation),
            MergeUseImportedRigPreview = BuildPreview(
                "merge_use_imported_rig",
                normalizedCurrentProject,
                incomingAnalysis.NormalizedProject,
                incomingAnalysis.Issues,
                rigStatus,
                usesImportedRig: true,
                canIgnoreImportedRig: canIgnoreImportedRig,
                requiresRigConfirmation: requiresRigConfirmation),
            InsertNonExistingPreview = BuildPreview(
                "insert_non_existing",
                normalizedCurrentProject,
                incomingAnalysis.NormalizedProject,
                incomingAnalysis.Issues,
                rigStatus,
                usesImportedRig: false,
                canIgnoreImportedRig: canIgnoreImportedRig,
                requiresRigConfirmation: requiresRigConfirmation,
                filter: MergeFilter.InsertOnly),
            UpdateExistingPreview = BuildPreview(
                "update_existing",
                normalizedCurrentProject,
                incomingAnalysis.NormalizedProject,
                incomingAnalysis.Issues,
                rigStatus,
                usesImportedRig: false,
                canIgnoreImportedRig: canIgnoreImportedRig,
                requiresRigConfirmation: requiresRigConfirmation,
                filter: MergeFilter.UpdateOnly),
        };
    }

    /// <summary>
    /// Counts and names are filtered by mode. UpdateOnly empties the Added lists, InsertOnly
    /// empties the Overwritten lists, and Removed is filled only for replace, because merges never
    /// delete keys. For example, with current stances {Idle, Run} and incoming {Idle, Jump}, where
    /// the resolver matches Idle: replace reports 1 added, 1 overwritten and 1 removed, while
    /// insert_non_existing reports 1 added and 0 of each other.
    /// </summary>
    private static ImportMergePreviewResult BuildPreview(
        string mode,
        ElvoLinProject currentProject,
        ElvoLinProject incomingProject,
        IReadOnlyList<ProjectValidationIssue> issues,
        string rigStatus,
        bool usesImportedRig,
        bool canIgnoreImportedRig,
        bool requiresRigConfirmation,
        MergeFilter filter = MergeFilter.All)
    {
        var stanceComparison = CompareKeys(currentProject.Stances, incomingProject.Stances);
        var clipComparison = CompareKeys(currentProject.Clips, incomingProject.Clips);
        var boneAssetComparison = CompareKeys(currentProject.BoneAssets, incomingProject.BoneAssets);
        var boneMaskComparison = CompareKeys(currentProject.BoneMasks, incomingProject.BoneMasks);
        var isReplace = mode.Equals("replace", StringComparison.Ordinal);
        // UsesImportedRig is true only when the mode takes the imported rig and the incoming
        // project has at least one bone. This matches the condition MergeProjects uses before
        // swapping bones.
        var hasIncomingBones = incomingProject.Bones is { Count: > 0 };

        // Returns the comparison list itself or a fresh empty list. The lists are not copied.
        List<string> Kept(bool include, List<string> names) => include ? names : [];

        return new ImportMergePreviewResult
        {
            Mode = mode,
            BlockingIssues = ImportModelCloner.CloneIssues(issues.Where(issue => issue.Severity.Equals("error", StringComparison.OrdinalIgnoreCase))),
            Warnings = ImportModelCloner.CloneIssues(issues.Where(issue => issue.Severity.Equals("warning", StringComparison.OrdinalIgnoreCase))),
            Suggestions = ImportModelCloner.CloneIssues(issues.Where(issue => issue.Severity.Equals("suggestion", StringComparison.OrdinalIgnoreCase))),
            AddedStanceCount = filter != MergeFilter.UpdateOnly ? stanceComparison.Added.Count : 0,
            OverwrittenStanceCount = filter != MergeFilter.InsertOnly ? stanceComparison.Overwritten.Count : 0,
            RemovedStanceCount = isReplace ? stanceComparison.Removed.Count : 0,
            AddedClipCount = filter != MergeFilter.UpdateOnly ? clipComparison.Added.Count : 0,
            OverwrittenClipCount = filter != MergeFilter.InsertOnly ? clipComparison.Overwritten.Count : 0,
            RemovedClipCount = isReplace ? clipComparison.Removed.Count : 0,
            AddedBoneAssetCount = filter != MergeFilter.UpdateOnly ? boneAssetComparison.Added.Count : 0,
            OverwrittenBoneAssetCount = filter != MergeFilter.InsertOnly ? boneAssetComparison.Overwritten.Count : 0,
            RemovedBoneAssetCount = isReplace ? boneAssetComparison.Removed.Count : 0,
            AddedBoneMaskCount = filter != MergeFilter.UpdateOnly ? boneMaskComparison.Added.Count : 0,
            OverwrittenBoneMaskCount = filter != MergeFilter.InsertOnly ? boneMaskComparison.Overwritten.Count : 0,
            RemovedBoneMaskCount = isReplace ? boneMaskComparison.Removed.Count : 0,
            AddedStanceNames = Kept(filter != MergeFilter.UpdateOnly, stanceComparison.Added),
            OverwrittenStanceNames = Kept(filter != MergeFilter.InsertOnly, stanceComparison.Overwritten),
            RemovedStanceNames = isReplace ? stanceComparison.Removed : [],
            AddedClipNames = Kept(filter != MergeFilter.UpdateOnly, clipComparison.Added),
            OverwrittenClipNames = Kept(filter != MergeFilter.InsertOnly, clipComparison.Overwritten),
            RemovedClipNames = isReplace ? clipComparison.Removed : [],
            AddedBoneAssetNames = Kept(filter != MergeFilter.UpdateOnly, boneAssetComparison.Added),
            OverwrittenBoneAssetNames = Kept(filter != MergeFilter.InsertOnly, boneAssetComparison.Overwritten),
            RemovedBoneAssetNames = isReplace ? boneAssetComparison.Removed : [],
            AddedBoneMaskNames = Kept(filter != MergeFilter.UpdateOnly, boneMaskComparison.Added),
            OverwrittenBoneMaskNames = Kept(filter != MergeFilter.InsertOnly, boneMaskComparison.Overwritten),
            RemovedBoneMaskNames = isReplace ? boneMaskComparison.Removed : [],
            RigStatus = rigStatus,
            UsesImportedRig = usesImportedRig && hasIncomingBones,
            CanIgnoreImportedRig = canIgnoreImportedRig,
            RequiresRigConfirmation = requiresRigConfirmation,
            CanApply = !issues.Any(issue => issue.Severity.Equals("error", StringComparison.OrdinalIgnoreCase)),
        };
    }

    /// <summary>
    /// Starts from a clone of the current project, so neither input is modified. Keys in the
    /// current project that the incoming project lacks always survive.
    /// </summary>
    private static ElvoLinProject MergeProjects(ElvoLinProject currentProject, ElvoLinProject incomingProject, bool useImportedRig, MergeFilter filter = MergeFilter.All)
    {
        var merged = ImportModelCloner.CloneProject(currentProject);

        MergeDictionary(merged.Stances, incomingProject.Stances, ImportModelCloner.CloneStance, filter);
        MergeDictionary(merged.Clips, incomingProject.Clips, ImportModelCloner.CloneClip, filter);
        MergeDictionary(merged.BoneAssets, incomingProject.BoneAssets, ImportModelCloner.CloneBinding, filter);
        MergeDictionary(merged.BoneMasks, incomingProject.BoneMasks, ImportModelCloner.CloneBoneMask, filter);

        // With useImportedRig false, or no incoming bones, the current rig is kept even when the
        // incoming rig differs.
        if (useImportedRig && incomingProject.Bones is { Count: > 0 })
        {
            merged.Bones = ImportModelCloner.CloneBones(incomingProject.Bones);
        }

        return merged;
    }

    /// <summary>
    /// Walks incoming entries in case-insensitive key order. When the resolver finds a matching
    /// key, the value is written under that existing key, so the target does not gain a second
    /// entry with different spelling. Values pass through clone so the target does not share
    /// objects with the incoming project.
    /// </summary>
    private static void MergeDictionary<TValue>(
        Dictionary<string, TValue> target,
        IReadOnlyDictionary<string, TValue> incoming,
        Func<TValue, TValue> clone,
        MergeFilter filter = MergeFilter.All)
    {
        foreach (var pair in incoming.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            var hasExisting = ProjectNameResolver.TryResolveDictionaryKey(target, pair.Key, out var resolvedKey);
            // InsertOnly leaves matched entries untouched, and UpdateOnly skips keys the target
            // lacks. With All, both paths write.
            if (filter == MergeFilter.InsertOnly && hasExisting)
            {
                continue;
            }
            if (filter == MergeFilter.UpdateOnly && !hasExisting)
            {
                continue;
            }
            target[hasExisting ? resolvedKey : pair.Key] = clone(pair.Value);
        }
    }

    /// <summary>
    /// Added lists hold incoming spellings. Overwritten and Removed hold current spellings.
    /// </summary>
    private sealed record KeyComparison(
        List<string> Added,
        List<string> Overwritten,
        List<string> Removed);

    /// <summary>
    /// Selects which incoming keys MergeDictionary writes and which lists BuildPreview reports.
    /// </summary>
    private enum MergeFilter
    {
        All,
        InsertOnly,
        UpdateOnly
    }

    /// <summary>
    /// Each incoming key is either matched to a current key (overwritten) or not (added). Removed
    /// lists the current keys that no incoming key matched.
    /// </summary>
    private static KeyComparison CompareKeys<TValue>(
        IReadOnlyDictionary<string, TValue> currentValues,
        IReadOnlyDictionary<string, TValue> incomingValues)
    {
        var added = new List<string>();
        var overwritten = new List<string>();
        // Case-insensitive, so the Removed check treats a current key as matched whatever casing
        // the resolver returned.
        var matchedCurrent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var key in incomingValues.Keys.OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
        {
            if (ProjectNameResolver.TryResolveDictionaryKey(currentValues, key, out var resolvedCurrentKey))
            {
                overwritten.Add(resolvedCurrentKey);
                matchedCurrent.Add(resolvedCurrentKey);
            }
            else
            {
                added.Add(key);
            }
        }

        var removed = currentValues.Keys
            .Where(name => !matchedCurrent.Contains(name))
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Overwritten is sorted again because resolved current keys can sort differently from the
        // incoming keys that produced them.
        return new KeyComparison(added, overwritten.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList(), removed);
    }

    /// <summary>
    /// "missing" depends only on the incoming bones being null or empty, whatever the current rig
    /// holds.
    /// </summary>
    private static string DetermineRigStatus(IReadOnlyList<BoneDefinition>? currentBones, IReadOnlyList<BoneDefinition>? incomingBones)
    {
        if (incomingBones is not { Count: > 0 })
        {
            return "missing";
        }

        return SameBones(currentBones, incomingBones) ? "same" : "different";
    }

    /// <summary>
    /// Compares rigs without regard to order. Bones match by name ignoring case, parents match
    /// ignoring case with null counted as empty, and offsets match element by element within a
    /// tolerance. Null bone lists and null offsets count as empty.
    /// </summary>
    private static bool SameBones(IReadOnlyList<BoneDefinition>? currentBones, IReadOnlyList<BoneDefinition>? incomingBones)
    {
        var currentList = currentBones ?? Array.Empty<BoneDefinition>();
        var incomingList = incomingBones ?? Array.Empty<BoneDefinition>();
        if (currentList.Count != incomingList.Count)
        {
            return false;
        }

        // ToDictionary throws ArgumentException if two incoming bones have names that are equal
        // ignoring case.
        var incomingByName = incomingList.ToDictionary(bone => bone.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var currentBone in currentList)
        {
            if (!incomingByName.TryGetValue(currentBone.Name, out var incomingBone)
                || !string.Equals(currentBone.Parent ?? string.Empty, incomingBone.Parent ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var currentOffset = currentBone.Offset ?? Array.Empty<float>();
            var incomingOffset = incomingBone.Offset ?? Array.Empty<float>();
            // Offsets of different lengths are never equal, even when the shared elements match.
            if (currentOffset.Length != incomingOffset.Length)
            {
                return false;
            }

            for (var i = 0; i < currentOffset.Length; i++)
            {
                // Offsets within 0.0001 count as equal. [0, 1, 0] and [0, 1.00005, 0] match, but
                // [0, 1, 0] and [0, 1.001, 0] do not.
                if (Math.Abs(currentOffset[i] - incomingOffset[i]) > 0.0001f)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Analyzes the current project for its normalized form only; its issues are ignored. This lets
    /// comparisons and merges use the same normalization as the incoming project.
    /// </summary>
    private static ElvoLinProject NormalizeCurrentProject(ElvoLinProject project)
    {
        return ProjectImportAnalyzer.Analyze(project).NormalizedProject;
    }
}
