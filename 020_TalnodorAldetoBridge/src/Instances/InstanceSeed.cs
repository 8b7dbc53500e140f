using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Talnodor.Aldeto.Bridge.Instances;

/// <summary>
/// What a hosted instance is generated from. The same type and key always give the same
/// deterministic seed, on every machine and run.
/// </summary>
public readonly record struct InstanceSeed(string InstanceType, string Key)
{
    /// <summary>
    /// The first eight bytes, little-endian, of SHA-256 over "type\nkey" (string hash codes are
    /// randomised per process, so they cannot serve).
    /// </summary>
    public long ToDeterministicSeed() =>
        BinaryPrimitives.ReadInt64LittleEndian(SHA256.HashData(Encoding.UTF8.GetBytes($"{InstanceType}\n{Key}")));
}
