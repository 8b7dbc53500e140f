/*
 * Samples one pose from a glTF motion source, turns it into a stance of per-bone local Euler
 * rotations on the current project's skeleton, and merges that stance into the project. SamplePose
 * picks the clip and time and reads source joint world rotations. It converts each mapped bone's
 * change from rest into the target frame, then rebuilds local rotations by walking the target
 * parent chain. Import wraps the sampled stance in a one-stance project and runs
 * ImportMergePlanner's Review and Apply. It picks update or insert by whether the stance name
 * already exists.
 */
using ElvoLin.Core.Interop.Gltf;
using ElvoLin.Core.Math;
using ElvoLin.Core.Models;
using ElvoLin.Core.Validation;

namespace ElvoLin.Core.Interop;

public sealed class PoseImportOptions
{
    public required string GltfPath { get; init; }

    public required string StanceName { get; init; }

    public string? AnimationName { get; init; }

    public float? TimeSeconds { get; init; }

    public int? Frame { get; init; }

    /// <summary>
    /// Used only to turn Frame into seconds when TimeSeconds is absent.
    /// </summary>
    public int Fps { get; init; } = 30;

    /// <summary>
    /// A bone whose three local angles all fall below this many degrees is left out of the stance.
    /// </summary>
    public float MinRotationDeg { get; init; } = 0.5f;

    public BoneMapConfig? Map { get; init; }

    public required ElvoLinProject Current { get; init; }

    public GltfReader? Reader { get; init; }

    public SkeletonGraph? Graph { get; init; }
}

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

    public required string AppliedMode { get; init; }

    public required List<string> MappedBones { get; init; }

    public required List<string> UnmappedTargetBones { get; init; }

    public required List<string> UnmatchedSourceJoints { get; init; }
}

public static class PoseImporter
{
    public static PoseImportResult Import(PoseImportOptions options)
    {
        var sample = SamplePose(options);
        // The wrapper shares the current bone table and holds only the new stance, so the planner
        // sees exactly one incoming stance.
        var imported = new ElvoLinProject
        {
            FormatVersion = 2,
            Bones = options.Current.Bones,
        };
        imported.Stances[options.StanceName] = sample.Stance;

        // The mode depends only on whether the stance name exists. AppliedMode in the result is
        // the value Apply reports back.
        string mode = options.Current.Stances.ContainsKey(options.StanceName)
            ? "update_existing"
            : "insert_non_existing";
        var review = ImportMergePlanner.Review(imported, options.Current);
        var applied = ImportMergePlanner.Apply(
            review,
            new ImportMergeDecision
            {
                Mode = mode,
            },
            options.Current);

        return new PoseImportResult
        {
            Project = applied.Project,
            Stance = sample.Stance,
            AppliedMode = applied.AppliedMode,
            MappedBones = sample.MappedBones,
            UnmappedTargetBones = sample.UnmappedTargetBones,
            UnmatchedSourceJoints = sample.UnmatchedSourceJoints,
        };
    }

    public static PoseSampleResult SamplePose(PoseImportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Retargeting walks this table to pick bones and parents, so an empty or missing table is
        // rejected before any file is read.
        if (options.Current.Bones is null || options.Current.Bones.Count == 0)
            throw new InvalidOperationException("The current project has no bones[] table to retarget onto.");

        // A preloaded reader and graph are used when given, so a caller that has already inspected
        // the file avoids a second load.
        var reader = options.Reader ?? GltfReader.Load(options.GltfPath);
        var graph = options.Graph ?? SkeletonGraph.Build(reader);

        int? animationIndex = ResolveAnimation(reader, options);
        // TimeSeconds wins over Frame. A frame is divided by Fps, so frame 45 at 30 fps samples
        // 1.5 s, and with neither set time 0 is used.
        float t = options.TimeSeconds ?? (options.Frame is int f ? f / (float)options.Fps : 0f);
        var pose = graph.SampleWorldPose(animationIndex, t);

        var map = options.Map ?? new BoneMapConfig();
        // The conjugate undoes the map's forward fix. Wrapping a rotation as fix·r·fixInv
        // re-expresses it in the target frame without changing how far it turns.
        Quaternion fix = map.ForwardFix();
        Quaternion fixInv = fix.Conjugated();

        // World-space deltas from rest for every mapped target bone, expressed in the target frame.
        var deltas = new Dictionary<string, Quaternion>(StringComparer.Ordinal);
        var mapped = new List<string>();
        var unmappedTarget = new List<string>();
        string Source(string name) => map.ByName.TryGetValue(name, out string? m) ? m : name;
        foreach (var bone in options.Current.Bones!)
        {
            string src = Source(bone.Name);
            int? jointIndex = graph.FindJoint(src);
            if (jointIndex is null)
            {
                unmappedTarget.Add(bone.Name);
                continue;
            }
            Quaternion rest = graph.Joints[jointIndex.Value].RestWorldRotation;
            Quaternion animated = pose[jointIndex.Value].Item1;
            // animated·rest⁻¹ is the joint's world change from its rest pose, and the fix wrapping
            // only changes the axes it is written in.
            Quaternion deltaWorldInTargetFrame = fix * animated * rest.Conjugated() * fixInv;
            deltas[bone.Name] = deltaWorldInTargetFrame.Normalized();
            mapped.Add(bone.Name);
        }

        // Matching ignores case here, so a joint still counts as matched when the map spells it in
        // another case.
        var matchedSources = mapped.Select(Source).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unmappedSource = graph.Joints
            .Select(j => j.Name)
            .Where(name => !matchedSources.Contains(name))
            .ToList();

        // ToDictionary throws on duplicate bone names, so each bone name in the table must be
        // unique.
        var boneByName = options.Current.Bones!.ToDictionary(b => b.Name, StringComparer.Ordinal);

        // Stances store local Rx/Ry/Rz per bone. We derive those from the world deltas above
        // by walking the target parent chain.
        var worldByName = new Dictionary<string, Quaternion>(StringComparer.Ordinal);
        // Memoizes each target bone's world rotation. A bone with no delta takes its parent's
        // world rotation, so an unmapped bone passes rotation through and a mapped child still
        // gets the right local value. A parent name missing from the table counts as a root with
        // identity.
        Quaternion Solve(string name)
        {
            if (worldByName.TryGetValue(name, out Quaternion cached))
                return cached;

            var bone = boneByName[name];
            Quaternion parentWorld = bone.Parent is not null && boneByName.ContainsKey(bone.Parent)
                ? Solve(bone.Parent)
                : Quaternion.Identity;
            Quaternion world = deltas.TryGetValue(name, out Quaternion d) ? d : parentWorld;
            worldByName[name] = world;
            return world;
        }

        var stance = new StanceData();
        foreach (var bone in options.Current.Bones!)
        {
            if (!deltas.ContainsKey(bone.Name))
                continue;

            Quaternion parentWorld = bone.Parent is not null && boneByName.ContainsKey(bone.Parent)
                ? Solve(bone.Parent)
                : Quaternion.Identity;
            // Local is the parent world's inverse times the bone's own world. When the parent is
            // unmapped, parentWorld is the nearest mapped ancestor's world, inherited through
            // Solve.
            Quaternion local = (parentWorld.Conjugated() * Solve(bone.Name)).Normalized();
            var (rx, ry, rz) = LegacyEulerCompat.ExtractXyzDegrees(local);
            // With the default 0.5°, (0.3, -0.4, 0.2) is dropped while (0.3, 0.6, 0) is kept, so
            // bones near rest leave no D3 entry.
            if (MathF.Abs(rx) < options.MinRotationDeg
                && MathF.Abs(ry) < options.MinRotationDeg
                && MathF.Abs(rz) < options.MinRotationDeg)
            {
                continue;
            }

            // Angles are rounded to two decimals before storing.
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
            UnmatchedSourceJoints = unmappedSource,
        };
    }

    /// <summary>
    /// Returns null when no clip name, time or frame was requested. With no clips it throws only if
    /// a name was asked for, and otherwise returns null. Without a name it picks clip 0. A name
    /// returns the first clip equal to it ignoring case, and an unknown name throws
    /// KeyNotFoundException.
    /// </summary>
    private static int? ResolveAnimation(GltfReader reader, PoseImportOptions options)
    {
        var animations = reader.Document.Animations;
        if (options.AnimationName is null && options.TimeSeconds is null && options.Frame is null)
            return null;

        if (animations is null || animations.Count == 0)
        {
            if (options.AnimationName is not null)
                throw new InvalidOperationException("The glTF has no animations.");

            return null;
        }

        if (options.AnimationName is null)
            return 0;

        for (int i = 0; i < animations.Count; i++)
        {
            if (string.Equals(animations[i].Name, options.AnimationName, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        throw new KeyNotFoundException($"Animation '{options.AnimationName}' was not found in the glTF.");
    }
}
