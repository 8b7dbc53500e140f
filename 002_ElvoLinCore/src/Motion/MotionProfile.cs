using System.Collections.Generic;

namespace ElvoLin.Core.Motion;

/// <summary>
/// The complete motion description of a creature type: axes, limb chains
/// and named gaits. All names are model-local roles.
/// </summary>
public sealed class MotionProfile
{
    public const int CurrentVersion = 1;
    public int Version { get; set; } = CurrentVersion;
    public string Name { get; set; } = string.Empty;
    public MotionAxes Axes { get; set; } = new();
    public List<LimbChainDefinition> Chains { get; set; } = new();
    public Dictionary<string, GaitControls> Gaits { get; set; } = new();
    public string DefaultGait { get; set; } = MotionProfilePresets.Walk;
    public string? BodyBone { get; set; }

    /// <summary>
    /// Case-insensitive scan that takes the first match in enumeration order. It returns the stored
    /// instance, so a caller's edits change the profile. With no match for either name, a fresh
    /// default instance is returned on each call.
    /// </summary>
    public GaitControls ResolveGait(string? gait)
    {
        if (!string.IsNullOrWhiteSpace(gait))
            foreach (var pair in Gaits)
                if (string.Equals(pair.Key, gait, StringComparison.OrdinalIgnoreCase))
                    return pair.Value;
        if (!string.IsNullOrWhiteSpace(DefaultGait))
            foreach (var pair in Gaits)
                if (string.Equals(pair.Key, DefaultGait, StringComparison.OrdinalIgnoreCase))
                    return pair.Value;
        return MotionProfilePresets.DefaultGaitControls();
    }

    public LimbChainDefinition? FindChain(string name)
    {
        foreach (var c in Chains)
            if (string.Equals(c.Name, name, StringComparison.Ordinal)) return c;
        return null;
    }

    /// <summary>
    /// Finds every declared chain's phase offset from the same relative gait
    /// profile used by generated authoring tweens and the live solver. A
    /// single ground chain stays at zero; an explicit value continues to take
    /// precedence over the profile's arity default.
    /// </summary>
    public float ResolvePhaseOffset(LimbChainDefinition chain, GaitControls controls)
    {
        // An explicit offset wins and is wrapped: 1.25 gives 0.25.
        if (chain.PhaseOffset >= 0f) return chain.PhaseOffset - MathF.Floor(chain.PhaseOffset);

        // Groups are numbered by the first grounded chain that names them, in Chains order.
        var groups = new List<string>();
        foreach (var declaredChain in Chains)
            if (declaredChain.Grounded && !groups.Contains(declaredChain.GaitGroup)) groups.Add(declaredChain.GaitGroup);
        int index = groups.IndexOf(chain.GaitGroup);
        // The first group, a group no grounded chain uses (index -1), and a lone group all sit at
        // 0.
        if (index <= 0 || groups.Count <= 1) return 0f;

        // Two groups use PhaseOffset directly. With more groups, index/count is scaled by
        // 2*PhaseOffset: at 0.5, four groups give 0, 0.25, 0.5, 0.75; at 0.25 they give 0, 0.125,
        // 0.25, 0.375.
        float offset = groups.Count == 2 ? controls.PhaseOffset : (float)index / groups.Count;
        if (groups.Count > 2) offset *= controls.PhaseOffset * 2f;
        return offset - MathF.Floor(offset);
    }

    public MotionProfile Clone() => new()
    {
        Version = Version,
        Name = Name,
        Axes = Axes?.Clone()!,
        BodyBone = BodyBone,
        DefaultGait = DefaultGait,
        Chains = Chains == null ? null! : new List<LimbChainDefinition>(CloneChains(Chains)),
        Gaits = Gaits == null ? null! : CloneGaits(Gaits),
    };

    private static List<LimbChainDefinition?> CloneChains(List<LimbChainDefinition> chains)
    {
        var result = new List<LimbChainDefinition?>(chains.Count);
        foreach (var chain in chains) result.Add(chain?.Clone());
        return result;
    }

    private static Dictionary<string, GaitControls?> CloneGaits(Dictionary<string, GaitControls> gaits)
    {
        // The copy compares keys ordinally, whatever comparer the source used.
        var result = new Dictionary<string, GaitControls?>(StringComparer.Ordinal);
        foreach (var pair in gaits) result[pair.Key] = pair.Value?.Clone();
        return result;
    }
}
