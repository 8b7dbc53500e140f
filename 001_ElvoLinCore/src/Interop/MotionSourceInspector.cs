/*
 * Builds an import-preview summary of a glTF motion source against a target skeleton. It lists the
 * animations with their durations and counts, the source joints with their parents, and which
 * target bones find a source joint through the bone map. It also derives the source joints no
 * target bone uses and a suggested translation scale. The path overload loads the reader and graph
 * and then delegates to the overload that takes them. DefaultTranslationBones separately picks the
 * default bones for the per-bone translation toggle list from the project's stances.
 */
namespace ElvoLin.Core.Interop;

using ElvoLin.Core.Interop.Gltf;
using ElvoLin.Core.Models;

public static class MotionSourceInspector
{
    /// <summary>
    /// Reads the active glTF once and returns enough source data for the GUI to
    /// show choices without the MCP or renderer knowing the controls exist.
    /// </summary>
    public static MotionSourceInspection Inspect(
        string gltfPath,
        IReadOnlyList<BoneDefinition> targetSkeleton,
        BoneMapConfig? map = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gltfPath);
        ArgumentNullException.ThrowIfNull(targetSkeleton);

        // Callers that already hold a reader and graph can call the second overload and skip
        // reloading the file.
        var reader = GltfReader.Load(gltfPath);
        var graph = SkeletonGraph.Build(reader);

        return Inspect(reader, graph, targetSkeleton, map);
    }

    public static MotionSourceInspection Inspect(
        GltfReader reader,
        SkeletonGraph graph,
        IReadOnlyList<BoneDefinition> targetSkeleton,
        BoneMapConfig? map = null)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(targetSkeleton);

        var animations = new List<MotionSourceAnimation>();
        if (reader.Document.Animations is { } srcAnimations)
        {
            for (int i = 0; i < srcAnimations.Count; i++)
            {
                var animation = srcAnimations[i];
                // The set counts a node targeted by several channels only once, and nodes that are
                // not graph joints never reach AnimatedJointCount.
                var animatedNodes = new HashSet<int>();
                foreach (var channel in animation.Channels)
                {
                    if (channel.Target.Node is int node)
                        animatedNodes.Add(node);
                }

                animations.Add(new MotionSourceAnimation
                {
                    Index = i,
                    Name = string.IsNullOrWhiteSpace(animation.Name) ? $"animation_{i}" : animation.Name!,
                    DurationSeconds = FixedTargetRetargeter.DurationOf(reader, i),
                    ChannelCount = animation.Channels.Count,
                    AnimatedJointCount = graph.Joints.Count(joint => animatedNodes.Contains(joint.NodeIndex)),
                });
            }
        }

        var sourceJoints = graph.Joints
            .Select(joint => new MotionSourceJoint
            {
                Name = joint.Name,
                Parent = joint.ParentIndex >= 0 ? graph.Joints[joint.ParentIndex].Name : null,
            })
            .ToList();

        // A supplied map is used exactly as given; only when it is null does the resolver build
        // one from both name lists.
        var resolvedMap = map ?? HumanoidBoneMapResolver.Resolve(
            graph.Joints.Select(joint => joint.Name),
            targetSkeleton.Select(bone => bone.Name));

        var mapped = new List<string>();
        var unmappedTarget = new List<string>();
        // The ignore-case comparer makes the later unused-joint filter treat "Hips" and "hips" as
        // the same joint.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var bone in targetSkeleton)
        {
            // A bone without a map entry looks for a source joint of its own name: with map
            // {spine: Spine1}, "spine" looks up "Spine1" and "head" looks up "head".
            string sourceName = resolvedMap.ByName.TryGetValue(bone.Name, out var mapped1) ? mapped1 : bone.Name;
            int? index = graph.FindJoint(sourceName);
            if (index is null)
            {
                unmappedTarget.Add(bone.Name);
                continue;
            }

            mapped.Add(bone.Name);
            used.Add(sourceName);
        }

        return new MotionSourceInspection
        {
            Animations = animations,
            SourceJoints = sourceJoints,
            ResolvedMap = resolvedMap,
            MappedTargetBones = mapped,
            UnmappedTargetBones = unmappedTarget,
            UnusedSourceJoints = sourceJoints
                .Where(joint => !used.Contains(joint.Name))
                .Select(joint => joint.Name)
                .ToList(),
            SuggestedTranslationScale = FixedTargetRetargeter.ResolveTargetScale(targetSkeleton, graph, resolvedMap),
        };
    }

    /// <summary>
    /// Default for the per-bone translation toggle list shown in the import
    /// preview. Prefer the bones the default stance already carries as
    /// position overrides. When the project has none (a fresh build), fall
    /// back to the conventional root anchor if the skeleton has one: current
    /// exports have only a humanoid `root` joint, legacy dogs have `origin`.
    /// The defaults stay an overridable GUI policy, not importer selection.
    /// </summary>
    public static List<string> DefaultTranslationBones(ElvoLinProject project)
    {
        ArgumentNullException.ThrowIfNull(project);

        // Bones with a position override in several stances are added only once.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var stance in project.Stances.Values)
        {
            foreach (var (bone, d3) in stance.D3)
            {
                if (d3.HasPosition)
                    names.Add(bone);
            }
        }

        // The fallback runs only when no stance carries a position. Candidates are tried in order
        // and only the first present one is added, so a skeleton with both "root" and "hips"
        // yields ["root"].
        if (names.Count == 0 && project.Bones is not null)
        {
            var skeleton = project.Bones.Select(b => b.Name).ToHashSet(StringComparer.Ordinal);
            foreach (string candidate in new[] { "origin", "root", "hips", "hip" })
            {
                if (skeleton.Contains(candidate))
                {
                    names.Add(candidate);
                    break;
                }
            }
        }

        // Ordinal sorting gives the GUI a stable order whatever order the stances were enumerated
        // in.
        return names.Order(StringComparer.Ordinal).ToList();
    }
}
