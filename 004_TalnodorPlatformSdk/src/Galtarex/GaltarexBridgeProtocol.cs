/*
 * Turns a match-bridge payload into binary fragments, after checking the binding's scope and
 * whether its role may send the opcode in that direction. Encode splits the body into chunks of up
 * to FragmentBytes. Every chunk repeats one fixed header carrying the ids, sequence, total length,
 * offset, chunk length, environment flag and a SHA-256 release hash. ValidBinding adds an
 * expiry-window check on top of the same scope rules.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Talnodor.Platform.Sdk.Galtarex;

public static class GaltarexBridgeProtocol
{
    public const string Capability = "galtarex.match.v1";
    public const byte TunnelOpcode = 255;
    public const int MaximumBodyBytes = 64 * 1024;
    public const int FragmentBytes = 16 * 1024;
    public const int HeaderBytes = 103;
    /// <summary>
    /// Expiry must lie in the future but at most 60 seconds ahead, so now+90s is rejected.
    /// </summary>
    public static bool ValidBinding(GaltarexBridgeBinding binding, DateTimeOffset now) => ValidScope(binding) && binding!.ExpiresUtc > now && binding.ExpiresUtc <= now.AddSeconds(60);
    /// <summary>
    /// UserId must have 1 to 450 characters and must not start with "guest:" in any letter case.
    /// </summary>
    private static bool ValidScope(GaltarexBridgeBinding binding) => binding is not null && GaltarexEnvironment.IsValid(binding.Environment) && binding.RoomId != Guid.Empty && binding.SeatId != Guid.Empty && binding.AdmissionId != Guid.Empty && binding.UserId?.Length is > 0 and <= 450 && !binding.UserId.StartsWith("guest:", StringComparison.OrdinalIgnoreCase) && GaltarexRole.IsValid(binding.Role) && GaltarexContractRules.SameRelease(binding.Release, binding.Release);
    /// <summary>
    /// Match-originated opcodes come from one fixed set for every valid role, while client-sent
    /// opcodes add extra ones that only challenger or master may use.
    /// </summary>
    public static bool Permitted(byte opcode, bool fromMatch, string role) => GaltarexRole.IsValid(role) && (fromMatch
        ? opcode is 225 or 226 or 227 or 228 or 229 or 236 or 237 or 238 or 240
        : opcode is 224 or 239 or 245 || (role == "challenger" && opcode is 235 or 241) || (role == "master" && opcode is >= 230 and <= 234 or 246 or 247));

    public static IReadOnlyList<byte[]> Encode(GaltarexBridgeBinding binding, long sequence, byte opcode, ReadOnlyMemory<byte> body, bool fromMatch)
    {
        ArgumentNullException.ThrowIfNull(binding);
        if (!ValidScope(binding) || sequence < 1 || body.Length > MaximumBodyBytes || !Permitted(opcode, fromMatch, binding.Role))
            throw new ArgumentException("The bridge message is outside its negotiated contract.");
        // The capacity is the ceiling of length over fragment size. For example, 40,000 bytes
        // gives 3 fragments of 16384, 16384 and 7232.
        var messages = new List<byte[]>(Math.Max(1, (body.Length + FragmentBytes - 1) / FragmentBytes));
        var offset = 0;
        // A do-while loop makes an empty body still produce one header-only fragment.
        do
        {
            var count = Math.Min(FragmentBytes, body.Length - offset);
            var data = new byte[HeaderBytes + count];
            // The layout is version 1, then opcode, three GUIDs at 2/18/34, sequence at 50, total
            // at 58, offset at 62, count at 66, environment at 70, hash at 71–102, and body from
            // 103.
            data[0] = 1;
            data[1] = opcode;
            binding.RoomId.TryWriteBytes(data.AsSpan(2, 16));
            binding.SeatId.TryWriteBytes(data.AsSpan(18, 16));
            binding.AdmissionId.TryWriteBytes(data.AsSpan(34, 16));
            BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(50), sequence);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(58), body.Length);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(62), offset);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(66), count);
            data[70] = binding.Environment == "prod" ? (byte)1 : (byte)2;
            ReleaseHash(binding.Release).CopyTo(data.AsSpan(71, 32));
            body.Slice(offset, count).CopyTo(data.AsMemory(HeaderBytes));
            messages.Add(data);
            offset += count;
        } while (offset < body.Length);
        return messages;
    }
    /// <summary>
    /// Fields are joined by newlines, and the token and content hash are lowercased so that
    /// differently cased inputs hash the same.
    /// </summary>
    internal static byte[] ReleaseHash(GaltarexReleaseIdentity release) => SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{release.ReleaseId}\n{release.SdkVersion}\n{release.SimulationToken.ToLowerInvariant()}\n{release.ContentHash.ToLowerInvariant()}\n{release.ContentProtocolVersion}\n{release.ContentSchemaVersion}"));
}
