/*
 * Reports what a glTF motion source offers before retargeting onto a target skeleton: its clips,
 * its joint hierarchy, how each target bone resolves to a source joint, and a suggested
 * translation scale. The path overload loads the file and builds the SkeletonGraph, then hands off
 * to the overload that takes them ready-made, so callers already holding both skip a reload. When
 * no map is given, HumanoidBoneMapResolver derives one from joint and bone names. That one
 * resolved map drives the mapped/unmapped split, the unused-joint list and the scale.
 * DefaultTranslationBones works on a project instead, choosing which bones carry position data.
 */
using ElvoLin.Core.Interop.Gltf;
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Interop;

public sealed class MotionSourceAnimation
{
    public required int Index { get; init; }

    public required string Name { get; init; }

    public float DurationSeconds { get; init; }

    public int ChannelCount { get; init; }

    /// <summary>
    /// Distinct joints targeted by any channel of this animation.
    /// </summary>
    public int AnimatedJointCount { get; init; }
}

public sealed class MotionSourceJoint
{
    public required string Name { get; init; }

    public string? Parent { get; init; }
}

public sealed class MotionSourceInspection
{
    public required List<MotionSourceAnimation> Animations { get; init; }

    public required List<MotionSourceJoint> SourceJoints { get; init; }

    public required BoneMapConfig ResolvedMap { get; init; }

    public required List<string> MappedTargetBones { get; init; }

    public required List<string> UnmappedTargetBones { get; init; }

    public required List<string> UnusedSourceJoints { get; init; }

    public float SuggestedTranslationScale { get; init; }

    public List<string> Warnings { get; init; } = new();
}

public static class MotionSourceInspector
{
    public static MotionSourceInspection Inspect(
        string gltfPath,
        IReadOnlyList<BoneDefinition> targetSkeleton,
        BoneMapConfig? map = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gltfPath);
        ArgumentNullException.ThrowIfNull(targetSkeleton);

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
        var warnings = new List<string>();
        // A document without animations gives an empty list. The null-forgiving index below is
        // reached only when Count was above zero.
        for (int i = 0; i < (reader.Document.Animations?.Count ?? 0); i++)
        {
            var clip = reader.Document.Animations![i];
            // Warnings from every clip go into one flat list, with nothing tying a warning to its
            // clip.
            warnings.AddRange(AnimationSampling.UnsupportedScaleWarnings(reader.Document, i));
            var animatedNodes = new HashSet<int>();
            foreach (var ch in clip.Channels)
            {
                // Channels with no target node are ignored. The set collapses several channels
                // (rotation, translation) that hit the same node.
                if (ch.Target.Node is int n)
                    animatedNodes.Add(n);
            }

            // Only nodes that are graph joints are counted, so channels on non-joint nodes raise
            // ChannelCount but not AnimatedJointCount. An unnamed clip is called animation_
            // followed by its index.
            animations.Add(new MotionSourceAnimation
            {
                Index = i,
                Name = string.IsNullOrWhiteSpace(clip.Name) ? $"animation_{i}" : clip.Name!,
                DurationSeconds = FixedTargetRetargeter.DurationOf(reader, i),
                ChannelCount = clip.Channels.Count,
                AnimatedJointCount = graph.Joints.Count(j => animatedNodes.Contains(j.NodeIndex)),
            });
        }

        // Parent names go through ParentIndex into graph.Joints, and a negative index marks a root
        // with a null parent.
        var sourceJoints = graph.Joints
            .Select(joint => new MotionSourceJoint
            {
                Name = joint.Name,
                Parent = joint.ParentIndex >= 0 ? graph.Joints[joint.ParentIndex].Name : null,
            })
            .ToList();

        // A caller-supplied map is used as is and is not merged with the resolver's guesses.
        var resolvedMap = map ?? HumanoidBoneMapResolver.Resolve(
            graph.Joints.Select(joint => joint.Name),
            targetSkeleton.Select(bone => bone.Name));

        var mapped = new List<string>();
        var unmapped = new List<string>();
        // The used set ignores case, so a joint differing only in case from the mapped name is
        // still kept out of UnusedSourceJoints.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var targetBone in targetSkeleton)
        {
            // A target bone absent from the map falls back to a source joint of its own name, so
            // identically named skeletons need no map entries.
            string source = resolvedMap.ByName.TryGetValue(targetBone.Name, out string? configured)
                ? configured
                : targetBone.Name;

            if (graph.FindJoint(source) is null)
            {
                unmapped.Add(targetBone.Name);
            }
            else
            {
                mapped.Add(targetBone.Name);
                used.Add(source);
            }
        }

        return new MotionSourceInspection
        {
            Animations = animations,
            SourceJoints = sourceJoints,
            ResolvedMap = resolvedMap,
            MappedTargetBones = mapped,
            UnmappedTargetBones = unmapped,
            UnusedSourceJoints = sourceJoints
                .Where(joint => !used.Contains(joint.Name))
                .Select(joint => joint.Name)
                .ToList(),
            SuggestedTranslationScale = FixedTargetRetargeter.ResolveTargetScale(targetSkeleton, graph, resolvedMap),
            Warnings = warnings,
        };
    }

    /// <summary>
    /// Collects every bone name that has position data in any stance, sorted ordinally for a stable
    /// order. If no stance has any, the result is only the first of origin, root, hips or hip
    /// present in the bone table, matched case-sensitively. With none present or a null bone table,
    /// the list is empty.
    /// </summary>
    public static List<string> DefaultTranslationBones(ElvoLinProject project)
    {
        ArgumentNullException.ThrowIfNull(project);

        var bones = new HashSet<string>(StringComparer.Ordinal);
        foreach (StanceData stance in project.Stances.Values)
        {
            foreach (var (boneName, rotation) in stance.D3)
            {
                if (rotation.HasPosition)
                    bones.Add(boneName);
            }
        }

        if (bones.Count == 0 && project.Bones is not null)
        {
            var names = project.Bones.Select(bone => bone.Name).ToHashSet(StringComparer.Ordinal);
            foreach (var candidate in new[] { "origin", "root", "hips", "hip" })
            {
                if (names.Contains(candidate))
                {
                    bones.Add(candidate);
                    break;
                }
            }
        }

        return bones.Order(StringComparer.Ordinal).ToList();
    }
}
