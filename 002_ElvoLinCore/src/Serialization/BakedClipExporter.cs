/*
 * Turns a project into elvolin.baked JSON text. BuildDocument clamps the frame rate and picks
 * either one named clip or every clip. It samples each clip through ClipSampler and converts every
 * sampled frame into per-bone local and world pose arrays of seven floats. Generate only
 * serializes that document with the shared options. The bone list and default asset bindings are
 * document-wide; bones come from the first sampled clip that reports any.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ElvoLin.Core.Animation;
using ElvoLin.Core.Models;
using ElvoLin.Core.Validation;

namespace ElvoLin.Core.Serialization;

using Math = System.Math;

/// <summary>
/// Generates the engine-neutral elvolin.baked format.
/// </summary>
public static class BakedClipExporter
{
    /// <summary>
    /// Null properties are left out, which keeps frames without events free of an events key. Named
    /// float literals let NaN or Infinity pose values be written as strings instead of making the
    /// serializer throw.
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
        var document = BuildDocument(project, fps, clipName);
        return JsonSerializer.Serialize(document, SerializerOptions);
    }

    public static BakedDocument BuildDocument(ElvoLinProject project, int fps = 30, string? clipName = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        // The rate is clamped to 1..240, so 0 becomes 1 and 500 becomes 240. The clamped value is
        // both stored on the document and given to the sampler.
        var exportFps = Math.Clamp(fps, 1, 240);
        // An unknown clip name throws KeyNotFoundException here, before any sampling starts.
        var clipNames = ResolveClipNames(project, clipName);

        var document = new BakedDocument
        {
            Fps = exportFps,
            Bones = new List<string>(),
            Assets = ResolveDefaultAssets(project),
            Clips = new List<BakedClip>()
        };

        foreach (var name in clipNames)
        {
            // Every clip is sampled at the same export rate, so all clips share one frame step.
            var sampled = ClipSampler.Sample(project, name, exportFps, 1);
            // The bone list comes from the first clip whose sample reports any bones; later clips
            // never replace it.
            if (document.Bones.Count == 0)
            {
                document.Bones = sampled.BoneNames.ToList();
            }

            // Events are looked up by the resolved project key, not by the sampled clip name.
            document.Clips.Add(BuildClip(project, name, sampled));
        }

        return document;
    }

    /// <summary>
    /// Copies clip-level metadata from the sample and converts each frame in order. The frame list
    /// is presized to the sampled frame count.
    /// </summary>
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
            // Frames with no fired events get a null event list, so the serializer omits it.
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
                // The array order matches PoseLayout: position x, y, z, then quaternion x, y, z,
                // w. A bone name repeated within one frame overwrites its earlier entry.
                bakedFrame.Local[bone.Name] = new[]
                {
                    bone.LocalPosition.X,
                    bone.LocalPosition.Y,
                    bone.LocalPosition.Z,
                    bone.LocalRotation.X,
                    bone.LocalRotation.Y,
                    bone.LocalRotation.Z,
                    bone.LocalRotation.W
                };
                bakedFrame.World[bone.Name] = new[]
                {
                    bone.WorldPosition.X,
                    bone.WorldPosition.Y,
                    bone.WorldPosition.Z,
                    bone.WorldRotation.X,
                    bone.WorldRotation.Y,
                    bone.WorldRotation.Z,
                    bone.WorldRotation.W
                };
            }

            clip.Frames.Add(bakedFrame);
        }

        return clip;
    }

    /// <summary>
    /// Returns an ordinal copy of the clip's event map. When the clip or its events are missing it
    /// returns an empty map, so each baked clip carries an events object.
    /// </summary>
    private static Dictionary<string, float> ResolveClipEvents(ElvoLinProject project, string clipName)
    {
        if (project.Clips.TryGetValue(clipName, out var clipData) && clipData?.Events is not null)
        {
            return new Dictionary<string, float>(clipData.Events, StringComparer.Ordinal);
        }

        return new Dictionary<string, float>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Bone assets are resolved with a null string argument, where the cast fixes the overload.
    /// Each binding is then copied field by field into a BakedAsset.
    /// </summary>
    private static Dictionary<string, BakedAsset> ResolveDefaultAssets(ElvoLinProject project)
    {
        var defaults = EnginePoseFrameBuilder.ResolveBoneAssets(project, (string?)null);
        return defaults.ToDictionary(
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
    /// A non-blank name is resolved through ProjectNameResolver and yields exactly one clip. A
    /// null, empty or whitespace name exports every clip, sorted case-insensitively, so Walk, idle,
    /// Run becomes idle, Run, Walk.
    /// </summary>
    private static List<string> ResolveClipNames(ElvoLinProject project, string? clipName)
    {
        if (!string.IsNullOrWhiteSpace(clipName))
        {
            if (!ProjectNameResolver.TryResolveClipName(project, clipName, out var resolved))
            {
                throw new KeyNotFoundException($"Clip '{clipName}' was not found in the project.");
            }

            return new List<string> { resolved };
        }

        return project.Clips.Keys.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}

/// <summary>Root document for elvolin.baked.</summary>
public sealed class BakedDocument
{
    public string Format { get; set; } = "elvolin.baked";
    public int Version { get; set; } = 1;
    public string Generator { get; set; } = "ElvoLin";
    public BakedSpace Space { get; set; } = new();
    /// <summary>Fixed pose-array order: position xyz + quaternion xyzw.</summary>
    public string[] PoseLayout { get; set; } = new[] { "px", "py", "pz", "qx", "qy", "qz", "qw" };
    public int Fps { get; set; }
    public List<string> Bones { get; set; } = new();
    public Dictionary<string, BakedAsset> Assets { get; set; } = new();
    public List<BakedClip> Clips { get; set; } = new();
}

public sealed class BakedSpace
{
    public string Up { get; set; } = "Y";
    public string Handed { get; set; } = "right";
    public string Units { get; set; } = "m";
    public string EulerOrder { get; set; } = "XYZ";
}
