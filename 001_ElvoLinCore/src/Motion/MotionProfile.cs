using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ElvoLin.Core.Math;

namespace ElvoLin.Core.Motion;

/// <summary>One solved limb chain and its gait settings.</summary>
public sealed class LimbChainDefinition
{
    /// <summary>Resolves one serialized vector, supporting absent entries from old profiles.</summary>
    internal static Vec3 ToVec3(float[] values, Vec3 fallback) =>
        values is null || values.Length < 3 ? fallback : new Vec3(values[0], values[1], values[2]);
    /// <summary>Unique key inside <see cref="MotionProfile.Chains"/>.</summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>Articulated chain or endpoint-only reach.</summary>
    public LimbChainKind Kind { get; set; } = LimbChainKind.Articulated;
    /// <summary>Ordered root-to-middle bone names for articulated chains.</summary>
    public List<string> Bones { get; set; } = new();
    /// <summary>Endpoint bone name, or external endpoint key for endpoint-only chains.</summary>
    public string Endpoint { get; set; } = string.Empty;
    /// <summary>Optional tip bone name for articulated chains.</summary>
    public string? Tip { get; set; }
    /// <summary>Endpoint-local contact offset.</summary>
    public float[] ContactOffset { get; set; } = new float[3];
    /// <summary>Bone-space bend direction.</summary>
    public float[] BendDirection { get; set; } = new[] { 0f, 0f, 1f };
    /// <summary>Base reach of the chain.</summary>
    public float ReachLimit { get; set; }
    /// <summary>Chains in one group share a cycle.</summary>
    public string GaitGroup { get; set; } = "a";
    /// <summary>Normalised explicit phase in [0,1); negative derives the phase from the gait groups.</summary>
    public float PhaseOffset { get; set; } = -1f;
    /// <summary>Grounded chains take part in contact phases.</summary>
    public bool Grounded { get; set; } = true;

    /// <summary>Endpoint contact offset; zero places the computed contact at the endpoint origin.</summary>
    [JsonIgnore]
    public Vec3 ContactOffsetVector => ToVec3(ContactOffset, Vec3.Zero);

    /// <summary>Bend direction as a vector, defaulting to +Z.</summary>
    [JsonIgnore]
    public Vec3 BendDirectionVector => ToVec3(BendDirection, new Vec3(0, 0, 1));

    /// <summary>Deep copy of the chain definition.</summary>
    public LimbChainDefinition Clone() => new()
    {
        Name = Name,
        Kind = Kind,
        Bones = new List<string>(Bones),
        Endpoint = Endpoint,
        Tip = Tip,
        ContactOffset = (float[])ContactOffset.Clone(),
        BendDirection = (float[])BendDirection.Clone(),
        ReachLimit = ReachLimit,
        GaitGroup = GaitGroup,
        PhaseOffset = PhaseOffset,
        Grounded = Grounded
    };
}

/// <summary>Modelling-axis contract that lets non-humanoid rigs use the same operator language.</summary>
public sealed class MotionAxes
{
    /// <summary>Model-space vertical direction. Travel in this direction raises the pelvis.</summary>
    [JsonIgnore]
    public Vec3 UpVector => LimbChainDefinition.ToVec3(Up, new Vec3(0, 1, 0));

    /// <summary>Model-space direction that tangential slip opposes during support.</summary>
    [JsonIgnore]
    public Vec3 ForwardVector => LimbChainDefinition.ToVec3(Forward, new Vec3(0, 0, 1));

    /// <summary>Deep-copies axes for any consumer sharing lifecycle with an exported profile.</summary>
    public MotionAxes Clone() => new()
    {
        Up = (float[])Up.Clone(),
        Forward = (float[])Forward.Clone(),
        UnitsPerMetre = UnitsPerMetre
    };

    /// <summary>Model-space vertical direction.</summary>
    public float[] Up { get; set; } = { 0, 1, 0 };
    /// <summary>Model-space forward direction used to localise tangential slip.</summary>
    public float[] Forward { get; set; } = { 0, 0, 1 };
    /// <summary>Unit conversion metadata; gait constants use engine units.</summary>
    public float UnitsPerMetre { get; set; } = 1;
}

/// <summary>Complete portable gait and endpoint skeleton contract.</summary>
public sealed class MotionProfile
{
    /// <summary>Current serialised schema version supported by built-in readers and writers.</summary>
    public const int CurrentVersion = 1;

    /// <summary>Serialisation schema version.</summary>
    public int Version { get; set; } = CurrentVersion;
    /// <summary>Display name and default export key.</summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>Up/forward contract and imported-scale conversion metadata.</summary>
    public MotionAxes Axes { get; set; } = new();
    /// <summary>Body vertical motion bone.</summary>
    public string? BodyBone { get; set; }
    /// <summary>Solved limb/endpoint topology.</summary>
    public List<LimbChainDefinition> Chains { get; set; } = new();
    /// <summary>Built-in and user gait control sets keyed by serialised name.</summary>
    public Dictionary<string, GaitControls> Gaits { get; set; } = new();
    /// <summary>Element selected when the caller passes an unknown or absent gait name.</summary>
    public string DefaultGait { get; set; } = MotionProfilePresets.Walk;
    /// <summary>Finds a control set by case-insensitive name, falling back to <see cref="DefaultGait"/> then default values.</summary>
    public GaitControls ResolveGait(string? gait)
    {
        // Blank or null names skip the direct lookup and go straight to DefaultGait.
        if (!string.IsNullOrWhiteSpace(gait))
        {
            // The search is a linear scan, so case-insensitive matching works whatever comparer
            // the dictionary was built with. If keys differ only by case, the first one enumerated
            // wins.
            foreach (var kv in Gaits)
            {
                if (string.Equals(kv.Key, gait, StringComparison.OrdinalIgnoreCase))
                    return kv.Value;
            }
        }
        if (!string.IsNullOrWhiteSpace(DefaultGait))
        {
            foreach (var kv in Gaits)
            {
                if (string.Equals(kv.Key, DefaultGait, StringComparison.OrdinalIgnoreCase))
                    return kv.Value;
            }
        }
        // The fallback is a fresh default instance each time, so changing it has no effect on the
        // profile.
        return MotionProfilePresets.DefaultGaitControls();
    }
    /// <summary>Looks up a chain by exact unique name.</summary>
    public LimbChainDefinition? FindChain(string name)
    {
        // Names are matched case-sensitively, unlike gait names. Only the first of any duplicate
        // names is ever found.
        foreach (var c in Chains)
            if (string.Equals(c.Name, name, StringComparison.Ordinal)) return c;
        return null;
    }

    /// <summary>
    /// Resolves a per-chain gait phase, deriving it from the grounded gait groups when the
    /// chain stores the negative sentinel.
    /// </summary>
    public float ResolvePhaseOffset(LimbChainDefinition chain, GaitControls controls)
    {
        // Any explicit non-negative phase takes priority over group derivation and is wrapped into
        // [0, 1).
        if (chain.PhaseOffset >= 0f)
            return WrapPhase01(chain.PhaseOffset);

        // Groups are ordered by first appearance among grounded chains. Reordering Chains changes
        // which group gets phase 0.
        var groups = new List<string>();
        foreach (var c in Chains)
            if (c.Grounded && !groups.Contains(c.GaitGroup))
                groups.Add(c.GaitGroup);

        var index = groups.IndexOf(chain.GaitGroup);
        // The first group, a single group, and a chain whose group has no grounded member all get
        // phase 0.
        if (index <= 0 || groups.Count <= 1)
            return 0f;

        // With two groups, the second group takes PhaseOffset directly.
        float phase = groups.Count == 2
            ? controls.PhaseOffset
            : index / (float)groups.Count;
        // With more than two groups, the even split is scaled by PhaseOffset * 2. With three
        // groups and the default 0.5, index 2 gives 2/3 * 1 = 0.667. With PhaseOffset 0.25, the
        // same chain gives 0.333.
        if (groups.Count > 2)
            phase *= controls.PhaseOffset * 2f;
        return WrapPhase01(phase);
    }
    /// <summary>Deep-copies the profile for export to procedural consumers.</summary>
    public MotionProfile Clone()
    {
        // Strings are shared because they are immutable. Axes, chains and gaits are cloned so the
        // copy can be edited on its own.
        var p = new MotionProfile
        {
            Version = Version,
            Name = Name,
            Axes = Axes.Clone(),
            BodyBone = BodyBone,
            DefaultGait = DefaultGait
        };
        foreach (var c in Chains) p.Chains.Add(c.Clone());
        // The copy's gait dictionary uses the default comparer, whatever comparer the source used.
        foreach (var kv in Gaits) p.Gaits[kv.Key] = kv.Value.Clone();
        return p;
    }
    /// <summary>Wraps a normalised phase to [0,1).</summary>
    private static float WrapPhase01(float value) => value - MathF.Floor(value);
}
