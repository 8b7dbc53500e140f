/*
 * Builds a baked-animation JSON document from a project. BuildDocument clamps the frame rate and
 * picks either one resolved clip or every clip in case-insensitive name order. It samples each
 * clip through ClipSampler and has BuildClip flatten each sampled frame into per-bone seven-float
 * local and world arrays. The bone list comes from the first clip that reports bones, and asset
 * bindings and clip events are copied from the project. Generate serializes the result with
 * camelCase names and indentation, and leaves out null fields.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ElvoLin.Core.Animation;
using ElvoLin.Core.Models;
using ElvoLin.Core.Validation;

namespace ElvoLin.Core.Serialization;

/// <summary>
/// Exports ElvoLin runtime animation data as a elvolin.baked document —
/// fixed-step sampled clips with their events.
///
/// Sampling goes through <see cref="ClipSampler"/>.
/// </summary>
public static class BakedClipExporter
{
    /// <summary>
    /// Because of WhenWritingNull, a frame whose Events was left null has no events property in the
    /// output. AllowNamedFloatingPointLiterals writes NaN or infinity as the strings "NaN",
    /// "Infinity" and "-Infinity" instead of making serialization throw.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    public static string Generate(ElvoLinProject project, int fps = 30, string? clipName = null)
    {
        return JsonSerializer.Serialize(BuildDocument(project, fps, clipName), SerializerOptions);
    }

    public static BakedDocument BuildDocument(ElvoLinProject project, int fps = 30, string? clipName = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        // 0 or a negative rate bakes at 1 fps and 500 bakes at 240. The clamped value is the one
        // stored in Fps.
        fps = Math.Clamp(fps, 1, 240);

        // An unresolvable requested name throws KeyNotFoundException here, before any clip is
        // sampled.
        var clipNames = ResolveClipNames(project, clipName);
        var document = new BakedDocument
        {
            Fps = fps,
            Bones = [],
            Assets = ResolveDefaultAssets(project),
            Clips = new List<BakedClip>()
        };

        foreach (var resolvedName in clipNames)
        {
            var sampled = ClipSampler.Sample(project, resolvedName, fps, 1);
            // Bones is filled once, from the first clip that yields a non-empty name list, and
            // later clips leave it alone. A project with no clips leaves it empty.
            if (document.Bones.Count == 0)
            {
                document.Bones = sampled.BoneNames.ToList();
            }

            // resolvedName is passed on, rather than the sampled clip's own name, so events are
            // looked up under the project's key.
            document.Clips.Add(BuildClip(project, resolvedName, sampled));
        }

        return document;
    }

    private static BakedClip BuildClip(ElvoLinProject project, string clipName, SampledClip sampled)
    {
        var clip = new BakedClip
        {
            Name = sampled.ClipName,
            Duration = sampled.Duration,
            Loop = sampled.Loop,
            FrameCount = sampled.FrameCount,
            RecordedCycles = sampled.RecordedCycles,
            Events = ResolveClipEvents(project, clipName),
            Frames = new List<BakedFrame>(sampled.FrameCount)
        };

        foreach (var frame in sampled.Frames)
        {
            var bakedFrame = new BakedFrame
            {
                T = frame.NormalizedTime,
                Seconds = frame.Seconds,
                Events = frame.FiredEvents.Count > 0 ? frame.FiredEvents.ToList() : null,
                Local = new Dictionary<string, float[]>(StringComparer.Ordinal),
                World = new Dictionary<string, float[]>(StringComparer.Ordinal)
            };

            foreach (var bone in frame.Bones)
            {
                // Both arrays follow PoseLayout: position x, y, z, then quaternion x, y, z, w. If
                // a bone name repeats within one frame, the last pose wins.
                bakedFrame.Local[bone.Name] =
                    [bone.LocalPosition.X, bone.LocalPosition.Y, bone.LocalPosition.Z,
                     bone.LocalRotation.X, bone.LocalRotation.Y, bone.LocalRotation.Z, bone.LocalRotation.W];
                bakedFrame.World[bone.Name] =
                    [bone.WorldPosition.X, bone.WorldPosition.Y, bone.WorldPosition.Z,
                     bone.WorldRotation.X, bone.WorldRotation.Y, bone.WorldRotation.Z, bone.WorldRotation.W];
            }

            clip.Frames.Add(bakedFrame);
        }

        return clip;
    }

    /// <summary>
    /// The event map is copied with an ordinal comparer, so edits to the document do not reach the
    /// project. A missing clip or a null event map gives an empty map, which serializes as an empty
    /// object rather than being omitted.
    /// </summary>
    private static Dictionary<string, float> ResolveClipEvents(ElvoLinProject project, string clipName)
    {
        return project.Clips.TryGetValue(clipName, out var clip) && clip?.Events is not null
            ? new Dictionary<string, float>(clip.Events, StringComparer.Ordinal)
            : new Dictionary<string, float>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Default bindings, resolved with no stance, are re-keyed by bone name. ToDictionary throws if
    /// two keys are equal under ordinal comparison.
    /// </summary>
    private static Dictionary<string, BakedAsset> ResolveDefaultAssets(ElvoLinProject project)
    {
        return EnginePoseFrameBuilder.ResolveBoneAssets(project, null)
            .ToDictionary(
                pair => pair.Key,
                pair => new BakedAsset
                {
                    AssetId = pair.Value.AssetId,
                    AssetType = pair.Value.AssetType,
                    AssetPath = pair.Value.AssetPath
                },
                StringComparer.Ordinal);
    }

    /// <summary>
    /// A null, empty or whitespace-only name selects every clip. Any other name must resolve
    /// through ProjectNameResolver and yields a one-element list holding the resolved name.
    /// </summary>
    private static List<string> ResolveClipNames(ElvoLinProject project, string? clipName)
    {
        if (!string.IsNullOrWhiteSpace(clipName))
        {
            if (!ProjectNameResolver.TryResolveClipName(project, clipName, out var resolved))
            {
                throw new KeyNotFoundException($"Clip '{clipName}' was not found in the project.");
            }

            return [resolved];
        }

        // For example, keys Walk, idle and Attack come out as Attack, idle, Walk, whatever order
        // the dictionary holds them in.
        return project.Clips.Keys
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

/// <summary>
/// BuildDocument never overwrites the header values Format, Version, Generator, Space and
/// PoseLayout. Only Fps, Bones, Assets and Clips change per export.
/// </summary>
public sealed class BakedDocument
{
    public string Format { get; set; } = "elvolin.baked";
    public int Version { get; set; } = 1;
    public string Generator { get; set; } = "ElvoLin";
    public BakedSpace Space { get; set; } = new();
    /// <summary>
    /// Names the seven slots of every Local and World array written by BuildClip, in the same
    /// order.
    /// </summary>
    public string[] PoseLayout { get; set; } = ["px", "py", "pz", "qx", "qy", "qz", "qw"];
    public int Fps { get; set; }
    public List<string> Bones { get; set; } = new();
    public Dictionary<string, BakedAsset> Assets { get; set; } = new();
    public List<BakedClip> Clips { get; set; } = new();
}

/// <summary>
/// Coordinate-convention metadata, written with these constant values into every document.
/// </summary>
public sealed class BakedSpace
{
    public string Up { get; set; } = "Y";
    public string Handed { get; set; } = "right";
    public string Units { get; set; } = "m";
    public string EulerOrder { get; set; } = "XYZ";
}
