/*
 * Reads a glTF file into a parsed document plus its raw buffers and turns accessor data into
 * floats. Load either walks the GLB chunk list to find the JSON and BIN payloads or takes the
 * whole file as JSON. It then deserializes the document and fills one byte array per declared
 * buffer from the BIN chunk, a base64 data URI or a file beside the source. ReadFloats later
 * indexes those arrays through the document's buffer views, so a reader exists only as Load
 * returns it.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace ElvoLin.Core.Interop.Gltf;

/// <summary>
/// Loads a .gltf (JSON with external or data: URI buffers) or .glb (JSON chunk plus BIN chunk)
/// file and decodes its accessors.
/// </summary>
public sealed class GltfReader
{
    private const uint GlbMagic = 0x46546C67; // "glTF"
    private const uint JsonChunk = 0x4E4F534A; // "JSON"
    private const uint BinChunk = 0x004E4942; // "BIN\0"

    /// <summary>
    /// Index-aligned with Document.Buffers and filled once by Load.
    /// </summary>
    private readonly byte[][] _buffers;

    private GltfReader(GltfDocument document, byte[][] buffers)
    {
        Document = document;
        _buffers = buffers;
    }

    public GltfDocument Document { get; }

    public static GltfReader Load(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var bytes = File.ReadAllBytes(path);
        var directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        byte[]? bin = null;
        ReadOnlySpan<byte> json;
        if (bytes.Length >= 12 && BinaryPrimitives.ReadUInt32LittleEndian(bytes) == GlbMagic)
        {
            // The declared total is capped at the file size, so a header that claims more stops
            // the chunk loop at the real end of the bytes.
            var total = (int)System.Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(8)), (uint)bytes.Length);
            json = default;
            var foundJson = false;
            // Chunks follow the 12-byte header: length, type, then the padded payload.
            for (var offset = 12; offset + 8 <= total;)
            {
                // A length above int.MaxValue becomes negative in the cast, and the check below
                // rejects it.
                var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset));
                var type = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 4));
                if (length < 0 || offset + 8 + length > total) throw new InvalidDataException($"GLB chunk at byte {offset} runs past the end of '{path}'.");
                var payload = bytes.AsSpan(offset + 8, length);
                // Only the first JSON chunk and the first BIN chunk are kept, and later ones are
                // skipped. The BIN payload is copied, while the JSON span still points into the
                // file bytes.
                if (type == JsonChunk && !foundJson) { json = payload; foundJson = true; }
                else if (type == BinChunk && bin is null) bin = payload.ToArray();
                // For example, a 100-byte chunk at offset 12 moves the next read to offset 120.
                offset += 8 + length;
            }
            if (!foundJson) throw new InvalidDataException($"'{path}' is a GLB without a JSON chunk.");
        }
        else
        {
            json = bytes;
        }

        var document = JsonSerializer.Deserialize<GltfDocument>(json, GltfDocument.SerializerOptions)
            ?? throw new InvalidDataException($"'{path}' holds no glTF document.");
        var buffers = new byte[document.Buffers.Count][];
        for (var i = 0; i < buffers.Length; i++)
        {
            var uri = document.Buffers[i].Uri;
            if (uri is null)
            {
                // Only the first buffer of a GLB may leave out its URI; it is the BIN chunk.
                buffers[i] = i == 0 && bin is not null ? bin : throw new InvalidDataException($"Buffer {i} of '{path}' has no data.");
            }
            else if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                var comma = uri.IndexOf(',');
                // Only base64 data URIs are accepted: the text before the first comma must end in
                // ';base64', and everything after that comma is decoded.
                if (comma < 0 || !uri[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Buffer {i} of '{path}' has an unsupported data URI.");
                buffers[i] = Convert.FromBase64String(uri[(comma + 1)..]);
            }
            else
            {
                // The URI is percent-decoded and resolved against the source file's directory, so
                // 'a%20b.bin' reads 'a b.bin'.
                buffers[i] = File.ReadAllBytes(Path.Combine(directory, Uri.UnescapeDataString(uri)));
            }
        }
        return new GltfReader(document, buffers);
    }

    /// <summary>
    /// All components of an accessor as floats, element after element. Normalized integer
    /// components are mapped to [0, 1] or [-1, 1] as glTF defines.
    /// </summary>
    public float[] ReadFloats(int accessor)
    {
        if (accessor < 0 || accessor >= Document.Accessors.Count) throw new InvalidDataException($"Accessor {accessor} does not exist.");
        var info = Document.Accessors[accessor];
        var components = info.Type switch
        {
            "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, "MAT2" => 4, "MAT3" => 9, "MAT4" => 16,
            _ => throw new InvalidDataException($"Accessor {accessor} has unknown type '{info.Type}'."),
        };
        var size = info.ComponentType switch
        {
            GltfComponentType.Byte or GltfComponentType.UnsignedByte => 1,
            GltfComponentType.Short or GltfComponentType.UnsignedShort => 2,
            GltfComponentType.UnsignedInt or GltfComponentType.Float => 4,
            _ => throw new InvalidDataException($"Accessor {accessor} has unknown component type {info.ComponentType}."),
        };
        var values = new float[info.Count * components];
        // An accessor without a valid buffer view yields its full length of zeros.
        if (info.BufferView < 0 || info.BufferView >= Document.BufferViews.Count) return values;
        var view = Document.BufferViews[info.BufferView];
        var data = _buffers[view.Buffer];
        // Elements are tightly packed unless the view gives a positive stride; a float VEC3 packs
        // at 12 bytes.
        var stride = view.ByteStride is > 0 ? view.ByteStride.Value : components * size;
        var start = view.ByteOffset + info.ByteOffset;
        // The last element must end inside both the buffer and the view. For 10 float VEC3
        // elements, the read ends at start + 9·12 + 12 = start + 120.
        if (info.Count > 0 && start + (info.Count - 1) * stride + components * size > System.Math.Min(data.Length, view.ByteOffset + view.ByteLength))
            throw new InvalidDataException($"Accessor {accessor} reads past its buffer view.");
        for (var e = 0; e < info.Count; e++)
        {
            for (var c = 0; c < components; c++)
            {
                var span = data.AsSpan(start + e * stride + c * size, size);
                // Signed normalized values are divided by the type's maximum and clamped at −1, so
                // a byte of −128 gives −1 rather than about −1.008. Unsigned ones are divided by
                // 255 or 65535, and UnsignedInt is read as a plain number.
                values[e * components + c] = info.ComponentType switch
                {
                    GltfComponentType.Float => BinaryPrimitives.ReadSingleLittleEndian(span),
                    GltfComponentType.Byte => info.Normalized ? MathF.Max((sbyte)span[0] / 127f, -1f) : (sbyte)span[0],
                    GltfComponentType.UnsignedByte => info.Normalized ? span[0] / 255f : span[0],
                    GltfComponentType.Short => info.Normalized ? MathF.Max(BinaryPrimitives.ReadInt16LittleEndian(span) / 32767f, -1f) : BinaryPrimitives.ReadInt16LittleEndian(span),
                    GltfComponentType.UnsignedShort => info.Normalized ? BinaryPrimitives.ReadUInt16LittleEndian(span) / 65535f : BinaryPrimitives.ReadUInt16LittleEndian(span),
                    _ => BinaryPrimitives.ReadUInt32LittleEndian(span),
                };
            }
        }
        return values;
    }
}
