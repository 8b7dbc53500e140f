using System.Text;

namespace ElvoLin.Core.Interop;

/// <summary>
/// Resolves a target rig's bone names against a source skeleton's joint names using an
/// ordered humanoid alias table plus a separator/case loosening pass.
/// <para>
/// Every match is exact on either the literal or the loosened (lower-cased,
/// structural-separator-stripped) form, tried in the alias list's order, so there is no
/// fuzzy or substring scoring. The loosened form only insulates against differing
/// separator and case conventions between rigs.
/// </para>
/// </summary>
public static class HumanoidBoneMapResolver
{
    /// <summary>
    /// Ordered alias candidates for each canonical target bone name, from Mixamo-style
    /// <c>mixamorig:</c> names, general humanoid rig names, and Unreal/game-studio naming.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> Candidates =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["origin"] = ["Root", "root", "Armature"],
            ["hips"] = ["mixamorig:Hips", "Hips", "hips", "Pelvis", "pelvis"],
            ["waist"] = ["mixamorig:Spine", "Spine", "spine"],
            ["spine"] = ["mixamorig:Spine1", "Spine1", "spine_01", "Spine_01"],
            ["chest"] = ["mixamorig:Spine2", "Spine2", "spine_02", "Spine_02", "Chest"],
            ["upper_chest"] = ["mixamorig:Spine2", "Spine2", "spine_03", "Spine_03", "UpperChest"],
            ["neck"] = ["mixamorig:Neck", "Neck", "neck"],
            ["head"] = ["mixamorig:Head", "Head", "head"],
            ["l_clavicle"] = ["mixamorig:LeftShoulder", "LeftShoulder", "shoulder_l", "clavicle_l"],
            ["l_upperarm"] = ["mixamorig:LeftArm", "LeftArm", "upperarm_l", "arm_l"],
            ["l_forearm"] = ["mixamorig:LeftForeArm", "LeftForeArm", "lowerarm_l", "forearm_l"],
            ["l_hand"] = ["mixamorig:LeftHand", "LeftHand", "hand_l"],
            ["r_clavicle"] = ["mixamorig:RightShoulder", "RightShoulder", "shoulder_r", "clavicle_r"],
            ["r_upperarm"] = ["mixamorig:RightArm", "RightArm", "upperarm_r", "arm_r"],
            ["r_forearm"] = ["mixamorig:RightForeArm", "RightForeArm", "lowerarm_r", "forearm_r"],
            ["r_hand"] = ["mixamorig:RightHand", "RightHand", "hand_r"],
            ["l_thigh"] = ["mixamorig:LeftUpLeg", "LeftUpLeg", "thigh_l", "upleg_l"],
            ["l_shin"] = ["mixamorig:LeftLeg", "LeftLeg", "calf_l", "leg_l"],
            ["l_foot"] = ["mixamorig:LeftFoot", "LeftFoot", "foot_l"],
            ["l_toe"] = ["mixamorig:LeftToeBase", "LeftToeBase", "toe_l", "ball_l"],
            ["r_thigh"] = ["mixamorig:RightUpLeg", "RightUpLeg", "thigh_r", "upleg_r"],
            ["r_shin"] = ["mixamorig:RightLeg", "RightLeg", "calf_r", "leg_r"],
            ["r_foot"] = ["mixamorig:RightFoot", "RightFoot", "foot_r"],
            ["r_toe"] = ["mixamorig:RightToeBase", "RightToeBase", "toe_r", "ball_r"]
        };

    /// <summary>
    /// Builds a map from each target bone that resolves to the source joint it takes its motion
    /// from. Targets that match nothing are left out of ByName rather than mapped to null, and a
    /// repeated target simply rewrites the same entry.
    /// </summary>
    public static BoneMapConfig Resolve(
        IEnumerable<string> sourceJointNames,
        IEnumerable<string> targetBoneNames)
    {
        // Materialized once because the source names are walked here and then looked up for every
        // target; an array input is reused without copying.
        var sourceList = sourceJointNames as string[] ?? sourceJointNames.ToArray();
        // Keyed case-insensitively, so an alias such as "hips" also finds "HIPS". On a case-only
        // duplicate, TryAdd keeps the first joint seen.
        var exact = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Two joints that loosen to the same key (for example "mixamorig:Hips" and "Hips") resolve
        // to whichever comes first in the source order.
        var loose = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var joint in sourceList)
        {
            exact.TryAdd(joint, joint);
            loose.TryAdd(Loosen(joint), joint);
        }

        // The version tag travels with every map this resolver produces.
        var config = new BoneMapConfig { Source = "deterministic:humanoid-alias:v2" };
        foreach (var target in targetBoneNames)
        {
            var matched = Match(target, exact, loose);
            if (matched is not null)
            {
                config.ByName[target] = matched;
            }
        }

        return config;
    }

    private static string? Match(
        string target,
        IReadOnlyDictionary<string, string> exact,
        IReadOnlyDictionary<string, string> loose)
    {
        // A target with no alias row still gets both direct passes, on its own name and on its
        // loosened name.
        Candidates.TryGetValue(target, out var candidates);
        candidates ??= [];

        // Pass 1: the spec's own name, then each alias — exact on the literal source name.
        if (exact.TryGetValue(target, out var direct) && string.Equals(direct, target, StringComparison.Ordinal))
        {
            return direct;
        }

        // The first alias present wins, so the order within each candidate row is the priority.
        // Both "chest" and "upper_chest" list Spine2, so one source joint can feed two targets.
        foreach (var alias in candidates)
        {
            if (exact.TryGetValue(alias, out var aliased))
            {
                return aliased;
            }
        }

        // Pass 2: the same ordered preference, but exact on the loosened (separator- and
        // case-stripped) name. Backed by a dictionary, so there is no fuzzy/substring scoring.
        if (loose.TryGetValue(Loosen(target), out var looseDirect))
        {
            return looseDirect;
        }

        // This runs only after every literal alias has failed, so a loosened hit on an early alias
        // never beats a literal hit on a later one.
        foreach (var alias in candidates)
        {
            if (loose.TryGetValue(Loosen(alias), out var looseAliased))
            {
                return looseAliased;
            }
        }

        return null;
    }

    /// <summary>
    /// Lower-cases the trailing component of a (possibly namespaced) joint name and drops the
    /// structural separators rigs use for their naming convention. Only those four
    /// separators are removed, so genuinely distinct bones do not collapse into the same key.
    /// </summary>
    internal static string Loosen(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return string.Empty;
        }

        // Everything up to the last ':' is dropped as a namespace. With no ':' the index is -1, so
        // start becomes 0 and the whole name is kept.
        var start = name.LastIndexOf(':') + 1;
        var builder = new StringBuilder(name.Length - start);
        for (var i = start; i < name.Length; i++)
        {
            var c = name[i];
            if (c is not (' ' or '-' or '.' or '_'))
            {
                builder.Append(char.ToLowerInvariant(c));
            }
        }

        // A name made only of separators would loosen to empty and collide with every other such
        // name, so it falls back to the lower-cased full name.
        return builder.Length == 0 ? name.ToLowerInvariant() : builder.ToString();
    }
}
