/*
 * Builds the binary chunk and accessor tables of a glTF 2.0 asset, then packs them with the JSON
 * document into either a single GLB byte array or a JSON string plus separate binary bytes. Each
 * Add method turns its values into bytes, appends them through AddView as a new buffer view in the
 * shared memory stream, records an accessor pointing at that view, and returns the accessor's
 * index. Every view refers to buffer 0, the single buffer that Commit declares with the stream's
 * length. All Add calls must come before Commit, ToGlb or ToGltfWithBin, since those copy the
 * lists and the length at the moment they run.
 */
using System.Text;
using System.Text.Json;

namespace ElvoLin.Core.Interop.Gltf;

/// <summary>
/// Little-endian writer for building GLTF 2.0 binary payloads. Buffer views are
/// appended in order to an in-memory chunk, each aligned on a 4-byte boundary.
/// </summary>
public sealed class GltfBinaryWriter
{
    /// <summary>
    /// Growing binary payload that becomes buffer 0; its current length is always the next free
    /// offset.
    /// </summary>
    private readonly MemoryStream _bin = new();
    /// <summary>
    /// A view's position in this list is the index that accessors store, so entries are only ever
    /// appended.
    /// </summary>
    private readonly List<GltfBufferView> _views = [];
    private readonly List<GltfAccessor> _accessors = [];

    public IReadOnlyList<GltfBufferView> Views => _views;
    public IReadOnlyList<GltfAccessor> Accessors => _accessors;

    /// <summary>Append a float accessor (e.g. positions, normals, MAT4) to the binary chunk.</summary>
    public int AddFloatAccessor(ReadOnlySpan<float> values, string type, int? target = null, bool withMinMax = true)
    {
        var components = ComponentsOf(type);
        // The flat span must hold whole elements: 9 floats as VEC3 give 3 elements, while 10
        // floats throw.
        if (values.Length % components != 0)
            throw new ArgumentException($"Value count {values.Length} is not a multiple of {type}'s {components} components.");
        int count = values.Length / components;

        float[]? min = null, max = null;
        // Per-component bounds are gathered only when requested and there is at least one element;
        // otherwise Min and Max stay null.
        if (withMinMax && count > 0)
        {
            min = new float[components];
            max = new float[components];
            Array.Fill(min, float.PositiveInfinity);
            Array.Fill(max, float.NegativeInfinity);
            for (int i = 0; i < values.Length; i++)
            {
                // Values are interleaved, so the component is the index modulo the width: for
                // VEC3, index 4 is the y of the second element.
                int comp = i % components;
                if (values[i] < min[comp]) min[comp] = values[i];
                if (values[i] > max[comp]) max[comp] = values[i];
            }
        }

        int view = AddView(MemoryMarshalBytes(values), target);
        _accessors.Add(new GltfAccessor
        {
            BufferView = view,
            ComponentType = GltfComponentType.Float,
            Count = count,
            Type = type,
            Min = min,
            Max = max
        });
        // The returned index is this accessor's position in the list, which Commit carries over
        // unchanged into the document.
        return _accessors.Count - 1;
    }

    /// <summary>Append a UInt16 SCALAR/VEC accessor.</summary>
    public int AddUShortAccessor(ReadOnlySpan<ushort> values, string type, int? target = null)
    {
        int components = ComponentsOf(type);
        // Two bytes per value; Count below divides the value count by the component count.
        var bytes = new byte[values.Length * 2];
        for (int i = 0; i < values.Length; i++)
            BitConverter.TryWriteBytes(bytes.AsSpan(i * 2, 2), values[i]);
        int view = AddView(bytes, target);
        _accessors.Add(new GltfAccessor
        {
            BufferView = view,
            ComponentType = GltfComponentType.UnsignedShort,
            Count = values.Length / components,
            Type = type
        });
        return _accessors.Count - 1;
    }

    /// <summary>Append a UInt32 SCALAR index accessor.</summary>
    public int AddUIntAccessor(ReadOnlySpan<uint> values, int? target = null)
    {
        var bytes = new byte[values.Length * 4];
        for (int i = 0; i < values.Length; i++)
            BitConverter.TryWriteBytes(bytes.AsSpan(i * 4, 4), values[i]);
        int view = AddView(bytes, target);
        _accessors.Add(new GltfAccessor
        {
            BufferView = view,
            ComponentType = GltfComponentType.UnsignedInt,
            Count = values.Length,
            Type = "SCALAR"
        });
        return _accessors.Count - 1;
    }

    /// <summary>Append a column-major MAT4 float buffer (used for inverse bind matrices).</summary>
    public int AddMat4Accessor(ReadOnlySpan<float> values)
    {
        if (values.Length % 16 != 0)
            throw new ArgumentException("MAT4 accessor length must be a multiple of 16 floats.");
        // No target is passed for matrices, so this view's Target stays null.
        int view = AddView(MemoryMarshalBytes(values), null);
        _accessors.Add(new GltfAccessor
        {
            BufferView = view,
            ComponentType = GltfComponentType.Float,
            Count = values.Length / 16,
            Type = "MAT4"
        });
        return _accessors.Count - 1;
    }

    /// <summary>Add the buffer metadata and finalize accessor/view lists on the document.</summary>
    public void Commit(GltfDocument document)
    {
        // Copies are taken, so accessors added later do not appear until Commit runs again.
        document.BufferViews = [.. _views];
        document.Accessors = [.. _accessors];
        // The length includes the zero padding between views, but not the trailing padding that
        // ToGlb adds.
        document.Buffers = [new GltfBuffer { ByteLength = (int)_bin.Length }];
    }

    /// <summary>Serializes the document + chunk to a self-contained GLB byte array.</summary>
    public byte[] ToGlb(GltfDocument document)
    {
        Commit(document);
        var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(document, GltfDocument.SerializerOptions);
        int jsonPad = Pad4(jsonBytes.Length);
        var binBytes = _bin.ToArray();
        int binPad = Pad4(binBytes.Length);
        // A 12-byte file header, then an 8-byte header (length, type) for each chunk; chunk
        // lengths are the padded sizes, so 13 JSON bytes are declared as 16.
        int total = 12 + 8 + jsonPad + 8 + binPad;

        using var output = new MemoryStream(total);
        using var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true);
        writer.Write(0x46546C67); // "glTF"
        writer.Write(2u); // version
        writer.Write((uint)total);
        writer.Write((uint)jsonPad);
        writer.Write(0x4E4F534A); // "JSON"
        writer.Write(jsonBytes);
        // The JSON chunk is padded with spaces so it stays valid JSON text, while the binary chunk
        // below is padded with zero bytes.
        for (int i = jsonBytes.Length; i < jsonPad; i++)
            writer.Write((byte)0x20);
        writer.Write((uint)binPad);
        writer.Write(0x004E4942); // "BIN\0"
        writer.Write(binBytes);
        for (int i = binBytes.Length; i < binPad; i++)
            writer.Write((byte)0);
        writer.Flush();
        return output.ToArray();
    }

    /// <summary>Serializes a GLTF whose binary chunk is written elsewhere by the caller.</summary>
    public (string Json, byte[] Bin) ToGltfWithBin(GltfDocument document, string binUri)
    {
        Commit(document);
        // Commit always creates exactly one buffer, so index 0 exists; the URI tells readers where
        // the caller stores the returned bytes.
        document.Buffers[0].Uri = binUri;
        return (JsonSerializer.Serialize(document, GltfDocument.SerializerOptions), _bin.ToArray());
    }

    /// <summary>
    /// Appends the bytes as a new buffer view and returns that view's index.
    /// </summary>
    private int AddView(ReadOnlySpan<byte> bytes, int? target)
    {
        // Align each view on a 4-byte boundary.
        while (_bin.Length % 4 != 0)
            _bin.WriteByte(0);
        // Padding first keeps every offset a multiple of 4: after a 6-byte view, 2 zero bytes are
        // written and the next view starts at 8. ByteLength excludes that padding.
        int offset = (int)_bin.Length;
        _bin.Write(bytes);
        _views.Add(new GltfBufferView
        {
            Buffer = 0,
            ByteOffset = offset,
            ByteLength = bytes.Length,
            Target = target
        });
        return _views.Count - 1;
    }

    /// <summary>
    /// Converts each float to its four bytes with BitConverter, placing them one after another.
    /// </summary>
    private static byte[] MemoryMarshalBytes(ReadOnlySpan<float> values)
    {
        var bytes = new byte[values.Length * 4];
        for (int i = 0; i < values.Length; i++)
            BitConverter.TryWriteBytes(bytes.AsSpan(i * 4, 4), values[i]);
        return bytes;
    }

    private static int ComponentsOf(string type) => type switch
    {
        "SCALAR" => 1,
        "VEC2" => 2,
        "VEC3" => 3,
        "VEC4" => 4,
        "MAT4" => 16,
        _ => throw new ArgumentException($"Unsupported accessor type '{type}'.")
    };

    /// <summary>
    /// Rounds up to the next multiple of 4 by adding 3 and clearing the low two bits: 13 gives 16,
    /// and 16 stays 16.
    /// </summary>
    private static int Pad4(int length) => (length + 3) & ~3;
}
