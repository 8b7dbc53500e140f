/*
 * Produces the project copy that a prompt is built from, trimmed to what the scope needs. Rig gets
 * a full clone. Stance keeps bones, assets and masks plus one stance and no clips. Runtime and
 * clip keep the same rig data, one clip, and the stances its phases name. Every path copies
 * through ImportModelCloner, and when the selection cannot be found the result falls back to a
 * wider copy rather than an empty project.
 */
using ElvoLin.Core.Models;
using ElvoLin.Core.Validation;

namespace ElvoLin.Core.Prompts;

internal static class PromptSubsetBuilder
{
    public static ElvoLinProject Build(string scope, string? selectionName, ElvoLinProject project)
    {
        if (scope == PromptScopes.Rig)
            return CloneProject(project);

        if (scope == PromptScopes.Stance)
        {
            // The selection is looked up directly in project.Stances, without the name resolver
            // that clips use, so it must match a key under that dictionary's own comparer;
            // otherwise the whole project is cloned.
            if (!string.IsNullOrWhiteSpace(selectionName) && project.Stances.TryGetValue(selectionName!, out var stance))
            {
                return new ElvoLinProject
                {
                    Bones = CloneBones(project.Bones),
                    BoneAssets = CloneAssets(project.BoneAssets),
                    BoneMasks = CloneBoneMasks(project.BoneMasks),
                    Stances = new Dictionary<string, StanceData>(StringComparer.Ordinal)
                    {
                        [selectionName!] = CloneStance(stance)
                    },
                    Clips = new Dictionary<string, ClipData>(StringComparer.Ordinal)
                };
            }

            return CloneProject(project);
        }

        if (scope == PromptScopes.Runtime)
        {
            var runtimeProject = CloneProject(project);
            // Unlike the clip branch, runtime clones the whole project first and subsets that
            // clone. It never falls back to the first clip when nothing is selected.
            if (!string.IsNullOrWhiteSpace(selectionName) && runtimeProject.Clips.TryGetValue(selectionName!, out _))
            {
                return ClipSubset(selectionName!, runtimeProject);
            }

            return runtimeProject;
        }

        if (!string.IsNullOrWhiteSpace(selectionName) && project.Clips.TryGetValue(selectionName!, out _))
        {
            return ClipSubset(selectionName!, project);
        }

        // With no usable selection, the clip scope picks the first key in the dictionary's
        // enumeration order, so which clip appears depends on that order.
        if (project.Clips.Count > 0)
        {
            return ClipSubset(project.Clips.Keys.First(), project);
        }

        return CloneProject(project);
    }

    private static ElvoLinProject ClipSubset(string clipName, ElvoLinProject project)
    {
        // When resolution fails, the given name is used as is; both callers above have already
        // found that name in project.Clips.
        var resolvedClipName = ProjectNameResolver.TryResolveClipName(project, clipName, out var resolved) ? resolved! : clipName;
        var clip = CloneClip(project.Clips[resolvedClipName]);
        // Stance names are taken from the phases as authored. Names differing only in case are
        // collapsed here, before each one is resolved.
        var referencedStances = clip.Phases
            .Select(phase => phase.Stance)
            .Where(stanceName => !string.IsNullOrWhiteSpace(stanceName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var subsetStances = new Dictionary<string, StanceData>(StringComparer.Ordinal);
        foreach (var stanceName in referencedStances)
        {
            // A phase stance that cannot be resolved or is absent from project.Stances is skipped
            // silently, so the subset may hold fewer stances than the clip references.
            if (ProjectNameResolver.TryResolveStanceName(project, stanceName, out var resolvedStanceName) &&
                project.Stances.TryGetValue(resolvedStanceName!, out var stance))
            {
                subsetStances[resolvedStanceName!] = CloneStance(stance);
            }
        }

        return new ElvoLinProject
        {
            Bones = CloneBones(project.Bones),
            BoneAssets = CloneAssets(project.BoneAssets),
            BoneMasks = CloneBoneMasks(project.BoneMasks),
            Stances = subsetStances,
            Clips = new Dictionary<string, ClipData>(StringComparer.Ordinal)
            {
                [resolvedClipName] = clip
            }
        };
    }

    private static ElvoLinProject CloneProject(ElvoLinProject project) => ImportModelCloner.CloneProject(project);
    private static List<BoneDefinition> CloneBones(List<BoneDefinition> bones) => ImportModelCloner.CloneBones(bones);
    private static StanceData CloneStance(StanceData stance) => ImportModelCloner.CloneStance(stance);
    private static ClipData CloneClip(ClipData clip) => ImportModelCloner.CloneClip(clip);
    /// <summary>
    /// Both dictionary helpers rebuild with an ordinal comparer, whatever comparer the source
    /// dictionary uses.
    /// </summary>
    private static Dictionary<string, BoneAssetBinding> CloneAssets(Dictionary<string, BoneAssetBinding> assets) =>
        assets.ToDictionary(static pair => pair.Key, static pair => ImportModelCloner.CloneBinding(pair.Value), StringComparer.Ordinal);
    private static Dictionary<string, BoneMaskData> CloneBoneMasks(Dictionary<string, BoneMaskData> masks) =>
        masks.ToDictionary(static pair => pair.Key, static pair => ImportModelCloner.CloneBoneMask(pair.Value), StringComparer.Ordinal);
}
