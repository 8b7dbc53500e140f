/*
 * Produces Skeleton instances from two hard-coded humanoid rigs or from a project's bone
 * definitions, adding each bone as a name, an offset and an optional parent name. BuildFromProject
 * first runs the project's rig migration and side canonicalization. Then, when bones exist, it
 * rejects missing parents and parent cycles before BuildFromDefinitions converts each definition,
 * and a null or empty list yields the platform rig.
 */
using System.IO;
using ElvoLin.Core.Math;
using ElvoLin.Core.Models;
using ElvoLin.Core.Validation;

namespace ElvoLin.Core.Animation;

public static class SkeletonBuilder
{

    /// <summary>
    /// Upright rig with the left side along +X and the right along -X, and legs hanging by negative
    /// Y offsets from hips set 0.95 above the root; parents are always added before their children.
    /// </summary>
    public static Skeleton BuildPlatformHumanoid()
    {
        var skeleton = new Skeleton();
        skeleton.Add("origin", new Vec3(0, 0.0f, 0));
        skeleton.Add("hips", new Vec3(0, 0.95f, 0), "origin");
        skeleton.Add("spine", new Vec3(0, 0.12f, 0), "hips");
        skeleton.Add("chest", new Vec3(0, 0.16f, 0), "spine");
        skeleton.Add("neck", new Vec3(0, 0.10f, 0), "chest");
        skeleton.Add("head", new Vec3(0, 0.10f, 0), "neck");
        skeleton.Add("l_shoulder", new Vec3(0.18f, 0.08f, 0), "chest");
        skeleton.Add("l_upperarm", new Vec3(0.12f, 0, 0), "l_shoulder");
        skeleton.Add("l_forearm", new Vec3(0.28f, 0, 0), "l_upperarm");
        skeleton.Add("l_hand", new Vec3(0.10f, 0, 0), "l_forearm");
        skeleton.Add("r_shoulder", new Vec3(-0.18f, 0.08f, 0), "chest");
        skeleton.Add("r_upperarm", new Vec3(-0.12f, 0, 0), "r_shoulder");
        skeleton.Add("r_forearm", new Vec3(-0.28f, 0, 0), "r_upperarm");
        skeleton.Add("r_hand", new Vec3(-0.10f, 0, 0), "r_forearm");
        skeleton.Add("l_thigh", new Vec3(0.09f, -0.04f, 0), "hips");
        skeleton.Add("l_shin", new Vec3(0, -0.42f, 0), "l_thigh");
        skeleton.Add("l_foot", new Vec3(0, -0.40f, 0), "l_shin");
        skeleton.Add("r_thigh", new Vec3(-0.09f, -0.04f, 0), "hips");
        skeleton.Add("r_shin", new Vec3(0, -0.42f, 0), "r_thigh");
        skeleton.Add("r_foot", new Vec3(0, -0.40f, 0), "r_shin");
        return skeleton;
    }

    /// <summary>
    /// Flat rig with every Z at 0, where left limbs extend along +Y and right limbs along -Y with
    /// mirrored signs, and each arm ends in a grip bone past the hand.
    /// </summary>
    public static Skeleton BuildTopDownHumanoid()
    {
        var skeleton = new Skeleton();
        skeleton.Add("origin", new Vec3(0, 0, 0));
        skeleton.Add("body", new Vec3(0.03f, 0, 0), "origin");
        skeleton.Add("l_shoulder", new Vec3(0.03f, 0.05f, 0), "body");
        skeleton.Add("r_shoulder", new Vec3(0.03f, -0.05f, 0), "body");
        skeleton.Add("l_arm", new Vec3(0, 0.09f, 0), "l_shoulder");
        skeleton.Add("l_frontarm", new Vec3(0, 0.10f, 0), "l_arm");
        skeleton.Add("l_hand", new Vec3(0, 0.08f, 0), "l_frontarm");
        skeleton.Add("l_grip", new Vec3(0, 0.04f, 0), "l_hand");
        skeleton.Add("r_arm", new Vec3(0, -0.09f, 0), "r_shoulder");
        skeleton.Add("r_frontarm", new Vec3(0, -0.10f, 0), "r_arm");
        skeleton.Add("r_hand", new Vec3(0, -0.08f, 0), "r_frontarm");
        skeleton.Add("r_grip", new Vec3(0, -0.04f, 0), "r_hand");
        return skeleton;
    }

    /// <summary>Legacy compatibility for callers that predate distinct platform rigs.</summary>
    public static Skeleton BuildHumanoid() => BuildPlatformHumanoid();

    /// <summary>
    /// Performs no hierarchy checks of its own and adds bones in list order;
    /// SkeletonHandTargetSolver.Apply calls it without the validation that BuildFromProject does.
    /// </summary>
    public static Skeleton BuildFromDefinitions(IEnumerable<BoneDefinition> boneDefinitions)
    {
        ArgumentNullException.ThrowIfNull(boneDefinitions);

        var skeleton = new Skeleton();
        foreach (BoneDefinition definition in boneDefinitions)
        {
            // Short offsets are zero-padded and extra components ignored, so [0.1, 0.2] becomes
            // (0.1, 0.2, 0) and an empty array becomes the zero vector.
            float x = definition.Offset.Length > 0 ? definition.Offset[0] : 0f;
            float y = definition.Offset.Length > 1 ? definition.Offset[1] : 0f;
            float z = definition.Offset.Length > 2 ? definition.Offset[2] : 0f;

            skeleton.Add(definition.Name, new Vec3(x, y, z), definition.Parent);
        }

        return skeleton;
    }

    /// <summary>
    /// Builds a <see cref="Skeleton"/> from a project's bone list, falling back to the built-in
    /// humanoid skeleton when the project defines no bones, and validates the bone hierarchy.
    /// </summary>
    /// <exception cref="InvalidDataException">The bone hierarchy has missing parents or cycles.</exception>
    public static Skeleton BuildFromProject(ElvoLinProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Both steps run before Bones is read, so validation and construction see their results.
        TopDownRigMigrator.MigrateInPlace(project);

        OrientationCanonicalizer.CanonicalizeModelRelativeSides(project);

        if (project.Bones is not null && project.Bones.Count > 0)
        {
            ValidateBoneHierarchy(project.Bones);
            return BuildFromDefinitions(project.Bones);
        }

        return BuildPlatformHumanoid();
    }

    private static void ValidateBoneHierarchy(
        IReadOnlyList<BoneDefinition> bones)
    {
        // Ordinal comparison makes parent references case-sensitive; blank names are left out, and
        // duplicate names collapse to one entry.
        var boneNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (BoneDefinition bone in bones)
        {
            if (string.IsNullOrWhiteSpace(bone.Name))
                continue;

            boneNames.Add(bone.Name);
        }

        var missingParentNames = new List<string>();
        foreach (BoneDefinition bone in bones)
        {
            // Root bones need no lookup, and every unresolved reference is gathered, e.g. 'l_hand'
            // -> 'l_arm', so one exception lists them all.
            if (string.IsNullOrWhiteSpace(bone.Parent))
                continue;

            if (!boneNames.Contains(bone.Parent))
                missingParentNames.Add($"'{bone.Name}' -> '{bone.Parent}'");
        }

        if (missingParentNames.Count > 0)
            throw new InvalidDataException(
                "Skeleton has bones with missing parents: " +
                string.Join(", ", missingParentNames) +
                ".");

        // Runs only once every parent name resolves, since missing parents throw first.
        List<string> cycleNames = DetectBoneCycles(bones);
        if (cycleNames.Count > 0)
            throw new InvalidDataException(
                "Skeleton has parent cycles involving bones: " +
                string.Join(", ", cycleNames) +
                ".");
    }

    private static List<string> DetectBoneCycles(
        IReadOnlyList<BoneDefinition> bones)
    {
        // With duplicate names, the later definition's parent wins.
        var parents = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (BoneDefinition bone in bones)
        {
            if (!string.IsNullOrWhiteSpace(bone.Name))
                parents[bone.Name] = bone.Parent;
        }

        var cycles = new HashSet<string>(StringComparer.Ordinal);
        foreach (BoneDefinition bone in bones)
        {
            if (string.IsNullOrWhiteSpace(bone.Name))
                continue;

            // Walks up from each bone, and a repeated name flags the starting bone, so bones that
            // only lead into a loop are listed too: with a->b, b->a and c->a, the walk from c
            // visits a, b, then a again and flags c. A bone that is its own parent is flagged on
            // its first step.
            var path = new HashSet<string>(StringComparer.Ordinal) { bone.Name };
            string? parent = bone.Parent;
            while (!string.IsNullOrWhiteSpace(parent))
            {
                if (!path.Add(parent))
                {
                    cycles.Add(bone.Name);
                    break;
                }

                // An unknown parent ends the walk; each step either adds a new name or stops, so
                // every walk terminates.
                if (!parents.TryGetValue(parent, out string? nextParent))
                    break;

                parent = nextParent;
            }
        }

        // Ordinal sorting makes the message independent of definition order.
        return cycles
            .OrderBy(static name => name, StringComparer.Ordinal)
            .ToList();
    }
}
