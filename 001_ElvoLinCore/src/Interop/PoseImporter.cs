namespace ElvoLin.Core.Interop;

using ElvoLin.Core.Interop.Gltf;
using ElvoLin.Core.Math;
using ElvoLin.Core.Models;
using ElvoLin.Core.Validation;

/// <summary>
/// One explicit reference pose readback: a frozen glTF animation time in, a
/// named stance out. Nothing is blended or averaged. A run or gallop frame
/// imports as the stance it actually depicts, and the game's existing
/// stance-chain transitions take it from there.
/// </summary>
public sealed class PoseImportOptions
{
    /// <summary>Source .gltf. Never rendered into, written as, or renamed.</summary>
    public required string GltfPath { get; init; }

    /// <summary>Stance to write (new or existing).</summary>
    public required string StanceName { get; init; }

    /// <summary>Animation by name, or null for the first animation.</summary>
    public string? AnimationName { get; init; }

    /// <summary>Seconds into the animation. Wins over Frame when both given.</summary>
    public float? TimeSeconds { get; init; }

    /// <summary>Frame number; converted to seconds at Fps.</summary>
    public int? Frame { get; init; }

    /// <summary>Override the bone map; an empty map is used otherwise.</summary>
    public BoneMapConfig? Map { get; init; }

    /// <summary>
    /// Project to retarget onto. Its bones[] table is the target skeleton.
    /// </summary>
    public required ElvoLinProject Current { get; init; }

    /// <summary>Already-loaded source, for callers sampling one animation repeatedly.</summary>
    public GltfReader? Reader { get; init; }

    /// <summary>Skeleton graph for an already-loaded source.</summary>
    public SkeletonGraph? Graph { get; init; }

    /// <summary>Fps assumed when converting a Frame to seconds.</summary>
    public int Fps { get; init; } = 30;

    /// <summary>
    /// Per-axis noise floor in degrees. Bones whose rotation stays below it on
    /// every axis are left out of the stance.
    /// </summary>
    public float MinRotationDeg { get; init; } = 0.5f;
}

/// <summary>Intermediate sample before it reaches a project, for preview panes.</summary>
public sealed class PoseSampleResult
{
    public required StanceData Stance { get; init; }
    public required List<string> MappedBones { get; init; }
    public required List<string> UnmappedTargetBones { get; init; }
    public required List<string> UnmatchedSourceJoints { get; init; }
}

public sealed class PoseImportResult
{
    public required ElvoLinProject Project { get; init; }
    public required StanceData Stance { get; init; }
    /// <summary>insert_non_existing or update_existing, as ImportMergePlanner resolved it.</summary>
    public required string AppliedMode { get; init; }
    public required List<string> MappedBones { get; init; }
    public required List<string> UnmappedTargetBones { get; init; }
    public required List<string> UnmatchedSourceJoints { get; init; }
}

public static class PoseImporter
{
    /// <summary>
    /// Sample one frozen glTF pose into a new or updated project. The returned
    /// project is a new object; the current one is never mutated.
    /// </summary>
    public static PoseImportResult Import(PoseImportOptions options)
    {
        // Sampling comes first so a missing bones table or an unknown animation throws before any
        // merge work.
        var sample = SamplePose(options);
        // The sampled stance goes into a scratch project holding the current bones, so the merge
        // planner sees an ordinary import.
        var imported = new ElvoLinProject
        {
            FormatVersion = 2,
            Bones = options.Current.Bones,
        };
        string name = options.StanceName;
        imported.Stances[name] = sample.Stance;
        // The mode is chosen from whether the stance name already exists; the planner may still
        // report another mode, so AppliedMode is taken from its result.
        string mode = options.Current.Stances.ContainsKey(options.StanceName)
            ? "update_existing"
            : "insert_non_existing";
        var result = ImportMergePlanner.Apply(
            ImportMergePlanner.Review(imported, options.Current),
            new ImportMergeDecision { Mode = mode },
            options.Current);

        return new PoseImportResult
        {
            Project = result.Project,
            Stance = sample.Stance,
            AppliedMode = result.AppliedMode,
            MappedBones = sample.MappedBones,
            UnmappedTargetBones = sample.UnmappedTargetBones,
            UnmatchedSourceJoints = sample.UnmatchedSourceJoints,
        };
    }

    /// <summary>
    /// Sample one frozen glTF pose into a stance without touching any project.
    /// </summary>
    public static PoseSampleResult SamplePose(PoseImportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.Current.Bones is null || options.Current.Bones.Count == 0)
            throw new InvalidOperationException("The current project has no bones[] table to retarget onto.");

        var reader = options.Reader ?? GltfReader.Load(options.GltfPath);
        var graph = options.Graph ?? SkeletonGraph.Build(reader);
        int? animationIndex = ResolveAnimation(reader, options);
        // TimeSeconds wins over Frame; with neither, time is 0. Example: Frame 45 at the default
        // 30 Fps gives 1.5 seconds.
        float time = options.TimeSeconds ?? (options.Frame is int frame
            ? frame / (float)options.Fps
            : 0f);

        var world = graph.SampleWorldPose(animationIndex, time);
        var map = options.Map ?? new BoneMapConfig();
        Quaternion forwardFix = map.ForwardFix();
        // Conjugate is used as the inverse, which holds for a unit forward fix.
        Quaternion forwardInverse = forwardFix.Conjugated();

        var deltas = new Dictionary<string, Quaternion>(StringComparer.Ordinal);
        var mapped = new List<string>();
        var unmappedTarget = new List<string>();
        foreach (var bone in options.Current.Bones)
        {
            string sourceName = map.ByName.TryGetValue(bone.Name, out var mapped1) ? mapped1 : bone.Name;
            int? index = graph.FindJoint(sourceName);
            if (index is null)
            {
                unmappedTarget.Add(bone.Name);
                continue;
            }

            // Same solve identity importer: R = fix * G * rest^-1 * fix^-1.
            Quaternion restWorld = graph.Joints[index.Value].RestWorldRotation;
            Quaternion g = world[index.Value].Item1;
            // Multiplying by the conjugated rest rotation removes the source's bind pose, so a
            // joint at rest gives identity; the fix on both sides turns the result into the
            // target's forward frame.
            Quaternion relative = forwardFix * g * restWorld.Conjugated() * forwardInverse;
            Quaternion normalized = relative.Normalized();
            deltas[bone.Name] = normalized;
            mapped.Add(bone.Name);
        }

        // Matched source names are rebuilt through the same map, and compared case-insensitively,
        // so a joint is not reported unmatched because of letter case.
        var matchedSources = mapped
            .Select(name => map.ByName.TryGetValue(name, out var mapped1) ? mapped1 : name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unmatchedSource = graph.Joints
            .Select(j => j.Name)
            .Where(name => !matchedSources.Contains(name))
            .ToList();

        var boneByName = options.Current.Bones.ToDictionary(b => b.Name, StringComparer.Ordinal);
        var worldByName = new Dictionary<string, Quaternion>(StringComparer.Ordinal);
        // Memoised world rotation of each target bone. A parent missing from the bones table
        // counts as identity, which also ends the recursion at roots.
        Quaternion Resolve(string name)
        {
            if (worldByName.TryGetValue(name, out var cached))
                return cached;

            var bone = boneByName[name];
            Quaternion parent = bone.Parent is not null && boneByName.ContainsKey(bone.Parent)
                ? Resolve(bone.Parent)
                : Quaternion.Identity;
            // A bone with no sampled joint takes its parent's world rotation, giving it an
            // identity local rotation instead of a rest offset.
            Quaternion value = deltas.TryGetValue(name, out var delta)
                ? delta
                : parent; // missing bone: local inherits, world stays the parent's

            worldByName[name] = value;
            return value;
        }

        var stance = new StanceData();
        foreach (var bone in options.Current.Bones)
        {
            if (!deltas.ContainsKey(bone.Name))
                continue;

            Quaternion parent = bone.Parent is not null && boneByName.ContainsKey(bone.Parent)
                ? Resolve(bone.Parent)
                : Quaternion.Identity;
            // Parent world and bone world are both solved the same way, so removing the parent
            // leaves this bone's own local rotation.
            Quaternion local = parent.Conjugated() * Resolve(bone.Name);
            (float rx, float ry, float rz) = LegacyEulerCompat.ExtractXyzDegrees(local.Normalized());
            // A bone is dropped only when all three axes fall below the floor; one axis at or
            // above it keeps every axis. Example: at 0.5, (0.2, 0.1, 0.6) is kept.
            if (MathF.Abs(rx) < options.MinRotationDeg &&
                MathF.Abs(ry) < options.MinRotationDeg &&
                MathF.Abs(rz) < options.MinRotationDeg)
            {
                continue;
            }

            // Rounded to two decimals so near-identical samples write identical values.
            stance.D3[bone.Name] = new BoneRotation3D
            {
                Rx = MathF.Round(rx, 2),
                Ry = MathF.Round(ry, 2),
                Rz = MathF.Round(rz, 2),
            };
        }

        return new PoseSampleResult
        {
            Stance = stance,
            MappedBones = mapped,
            UnmappedTargetBones = unmappedTarget,
            UnmatchedSourceJoints = unmatchedSource,
        };
    }

    private static int? ResolveAnimation(GltfReader reader, PoseImportOptions options)
    {
        // With no animation, time or frame asked for, null means the rest pose is sampled.
        if (options.AnimationName is null && options.TimeSeconds is null && options.Frame is null)
            return null;

        var animations = reader.Document.Animations;
        if (animations is null || animations.Count == 0)
        {
            // Without animations, a time or frame alone still gives the rest pose; only a named
            // animation throws.
            return options.AnimationName is null
                ? null
                : throw new InvalidOperationException("The glTF has no animations.");
        }

        // A time or frame without a name samples the first animation.
        if (options.AnimationName is null)
            return 0;

        for (int i = 0; i < animations.Count; i++)
        {
            // The first animation matching case-insensitively wins; unnamed animations never
            // match.
            if (string.Equals(animations[i].Name, options.AnimationName, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        throw new KeyNotFoundException($"Animation '{options.AnimationName}' was not found in the glTF.");
    }
}
