using System.Collections.Generic;

namespace ElvoLin.Core.Serialization;

public sealed class BakedAsset
{
    public string? AssetId { get; set; }
    public string? AssetType { get; set; }
    public string? AssetPath { get; set; }
}

/// <summary>
/// Baked clip format.
///
/// This is NOT the editable project format. Bakes store exact per-frame bone data.
///
/// Per frame stores the full skeleton: "local" (parent-relative matrix)
/// and "world" (model-space matrix).
/// </summary>
public sealed class BakedClip
{
    public string Name { get; set; } = string.Empty;
    public float Duration { get; set; }
    public bool Loop { get; set; }

    public int RecordedCycles { get; set; }

    public Dictionary<string, float> Events { get; set; } = new();

    public int FrameCount { get; set; }
    /// <summary>
    /// FrameCount is stored separately from Frames, and nothing here keeps the two in step.
    /// </summary>
    public List<BakedFrame> Frames { get; set; } = new();
}

public sealed class BakedFrame
{
    public float T { get; set; }
    public float Seconds { get; set; }

    // Local matrices: bone to parent space.
    public Dictionary<string, float[]> Local { get; set; } = new();

    // World matrices: bone to model space.
    public Dictionary<string, float[]> World { get; set; } = new();

    /// <summary>
    /// Null when no event fires on this frame, so readers must check before iterating.
    /// </summary>
    public List<string>? Events { get; set; }
}
