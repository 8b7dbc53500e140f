/*
 * Enumerations and constants used by glTF import. BoneMapOrigin lists the ways a bone mapping can
 * originate. GltfComponentType and GltfBufferTarget hold the accessor component type codes and
 * buffer view target codes that the glTF 2.0 specification defines.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;
using ElvoLin.Core.AnimationContracts;
using ElvoLin.Core.Animation;
using ElvoLin.Core.Models;
using ElvoLin.Core.Motion;

namespace ElvoLin.Core.Interop
{
    public enum BoneMapOrigin
    {
        ByName,
        Classifier,
        LegMap,
        Synthesized
    }
}

namespace ElvoLin.Core.Interop.Gltf
{
    public static class GltfComponentType
    {
        public const int Byte = 5120;
        public const int UnsignedByte = 5121;
        public const int Short = 5122;
        public const int UnsignedShort = 5123;
        public const int UnsignedInt = 5125;
        public const int Float = 5126;
    }

    public static class GltfBufferTarget
    {
        public const int ArrayBuffer = 34962;
        public const int ElementArrayBuffer = 34963;
    }
}
