namespace ElvoLin.Core.Quality;

/// <summary>
/// A rig's motion requirements with the frame they are measured in: bindings from requirement
/// joint names to rig bones, the rig's parents and bind rotations, and the widest sample gap
/// that still counts as continuous.
/// </summary>
public sealed class MotionRequirementSet
{
    public int SchemaVersion { get; set; } = 1;
    public string Id { get; set; } = "";
    public string Revision { get; set; } = "";
    public MotionRigFrame Frame { get; set; } = new();
    public Dictionary<string, string> Bindings { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string?> Parents { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Bind local rotation quaternion (x, y, z, w) per joint.</summary>
    public Dictionary<string, float[]> BindLocalRotations { get; set; } = new(StringComparer.Ordinal);
    public double MaxSampleGapSeconds { get; set; } = 0.25;
    public List<MotionRequirement> Requirements { get; set; } = [];
}

/// <summary>The rig's measuring frame: origin (fixed or following a joint), up, forward and mirror plane, and its length units.</summary>
public sealed class MotionRigFrame
{
    public float[] Origin { get; set; } = [0f, 0f, 0f];
    public string? OriginJoint { get; set; }
    public float[] Up { get; set; } = [0f, 1f, 0f];
    public float[] Forward { get; set; } = [0f, 0f, 1f];
    public float[] MirrorNormal { get; set; } = [1f, 0f, 0f];
    /// <summary>The length "reference" units are measured in.</summary>
    public float ReferenceLength { get; set; } = 1f;
    /// <summary>Rig units per metre, for "metres" units.</summary>
    public float UnitsPerMetre { get; set; } = 1f;
}

/// <summary>
/// One motion requirement: what it checks, where it applies, whether it gates, how much it matters
/// (major/minor), how firmly it is known (established/provisional) and the units of its bounds
/// ("rig", "metres" or "reference").
/// </summary>
public sealed class MotionRequirement
{
    public string Id { get; set; } = "";
    public string Bundle { get; set; } = "";
    public string Explanation { get; set; } = "";
    public bool Gate { get; set; }
    public string Importance { get; set; } = "major";
    public string Strength { get; set; } = "established";
    public string Units { get; set; } = "rig";
    public MotionApplicability AppliesTo { get; set; } = new();
    public MotionRequirementCheck Check { get; set; } = new();
}
