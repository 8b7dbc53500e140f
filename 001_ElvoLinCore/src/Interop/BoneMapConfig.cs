using ElvoLin.Core.Math;

namespace ElvoLin.Core.Interop;

/// <summary>
/// How a source skeleton's joints become the project's bones: explicit target → joint names,
/// position-driven leg bones, synthesized utility bones, dropped joints, the structural classifier
/// and the source's forward axis.
/// </summary>
public sealed class BoneMapConfig
{
    /// <summary>Where the map came from, e.g. the resolver that produced it.</summary>
    public string? Source { get; set; }
    public string? Mode { get; set; }
    /// <summary>The source's forward axis: +Z (the project's own), -Z, +X, -X, +Y or -Y.</summary>
    public string ForwardAxis { get; set; } = "+Z";
    public Dictionary<string, string> ByName { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, LegPositionBone?> LegPositionBones { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, SynthesizedBone> Synthesize { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Source joints left out of the rig (case-insensitive names).</summary>
    public List<string> Drop { get; set; } = [];
    public StructuralSettings Structural { get; set; } = new();

    /// <summary>The rotation that turns the source's forward axis onto +Z, keeping +Y up where it can.</summary>
    public Quaternion ForwardFix()
    {
        const float Half = 0.70710677f;
        return (ForwardAxis ?? "+Z").Trim().ToUpperInvariant() switch
        {
            "+Z" or "Z" or "" => Quaternion.Identity,
            "-Z" => new Quaternion(0f, 1f, 0f, 0f),
            "+X" or "X" => new Quaternion(0f, -Half, 0f, Half),
            "-X" => new Quaternion(0f, Half, 0f, Half),
            "+Y" or "Y" => new Quaternion(Half, 0f, 0f, Half),
            "-Y" => new Quaternion(-Half, 0f, 0f, Half),
            _ => throw new InvalidDataException($"Unknown forwardAxis '{ForwardAxis}'. Expected +Z|-Z|+X|-X|+Y|-Y."),
        };
    }

    public bool IsDropped(string jointName) => Drop.Any(name => string.Equals(name, jointName, StringComparison.OrdinalIgnoreCase));
}

/// <summary>A position-driven leg bone: placed at a source joint, hung under <see cref="Parent"/> (the root bone when null).</summary>
public sealed class LegPositionBone
{
    public string? SourceJoint { get; set; }
    public string? Parent { get; set; }
}

/// <summary>An unanimated utility bone at a fixed offset under <see cref="Parent"/> (the origin when blank).</summary>
public sealed class SynthesizedBone
{
    public string? Parent { get; set; }
    public float[]? Offset { get; set; }

    /// <summary>The offset, with missing components as 0.</summary>
    public (float X, float Y, float Z) Resolve() =>
        (Offset?.ElementAtOrDefault(0) ?? 0f, Offset?.ElementAtOrDefault(1) ?? 0f, Offset?.ElementAtOrDefault(2) ?? 0f);
}

public sealed class StructuralSettings
{
    /// <summary>On by default, so an import without a bone map still finds a humanoid.</summary>
    public bool Enabled { get; set; } = true;
}
