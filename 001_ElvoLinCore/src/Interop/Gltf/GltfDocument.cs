using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElvoLin.Core.Interop.Gltf;

/// <summary>
/// The parts of a glTF 2.0 JSON document the importers read and the binary writer fills:
/// scene graph, skins, animations, accessors, buffer views and buffers.
/// </summary>
public sealed class GltfDocument
{
    /// <summary>glTF's own camelCase names; absent optional members are left out when writing.</summary>
    public static JsonSerializerOptions SerializerOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public GltfAsset Asset { get; set; } = new();
    public int? Scene { get; set; }
    public List<GltfScene>? Scenes { get; set; }
    public List<GltfNode>? Nodes { get; set; }
    public List<GltfSkin>? Skins { get; set; }
    public List<GltfAnimation>? Animations { get; set; }
    public List<GltfAccessor> Accessors { get; set; } = [];
    public List<GltfBufferView> BufferViews { get; set; } = [];
    public List<GltfBuffer> Buffers { get; set; } = [];
}

public sealed class GltfAsset
{
    public string Version { get; set; } = "2.0";
}

public sealed class GltfScene
{
    public int[]? Nodes { get; set; }
}

/// <summary>A scene node: local transform as translation/rotation (x, y, z, w)/scale, or a column-major matrix.</summary>
public sealed class GltfNode
{
    public string? Name { get; set; }
    public int[]? Children { get; set; }
    public float[]? Translation { get; set; }
    public float[]? Rotation { get; set; }
    public float[]? Scale { get; set; }
    public float[]? Matrix { get; set; }
}

public sealed class GltfSkin
{
    public string? Name { get; set; }
    public int[] Joints { get; set; } = [];
}

public sealed class GltfAnimation
{
    public string? Name { get; set; }
    public List<GltfChannel> Channels { get; set; } = [];
    public List<GltfAnimationSampler> Samplers { get; set; } = [];
}

public sealed class GltfChannel
{
    public int Sampler { get; set; }
    public GltfChannelTarget Target { get; set; } = new();
}

public sealed class GltfChannelTarget
{
    public int? Node { get; set; }
    /// <summary>"translation", "rotation", "scale" or "weights".</summary>
    public string Path { get; set; } = "";
}

public sealed class GltfAnimationSampler
{
    public int Input { get; set; }
    public int Output { get; set; }
    /// <summary>LINEAR (the default), STEP or CUBICSPLINE.</summary>
    public string? Interpolation { get; set; }
}

public sealed class GltfAccessor
{
    public int BufferView { get; set; }
    public int ByteOffset { get; set; }
    public int ComponentType { get; set; }
    public bool Normalized { get; set; }
    public int Count { get; set; }
    public string Type { get; set; } = "SCALAR";
    public float[]? Min { get; set; }
    public float[]? Max { get; set; }
}

public sealed class GltfBufferView
{
    public int Buffer { get; set; }
    public int ByteOffset { get; set; }
    public int ByteLength { get; set; }
    public int? ByteStride { get; set; }
    public int? Target { get; set; }
}

public sealed class GltfBuffer
{
    public int ByteLength { get; set; }
    public string? Uri { get; set; }
}
