/*
 * Splits one seat's messages into fixed-header frames and reassembles them on the receiving side
 * under the same admission scope. Encode checks the binding, sequence, size and opcode, then emits
 * one frame per fragment of up to 16,384 bytes, each repeating the full header. A decoder serves
 * one binding and direction and must receive fragments in order, with message sequence numbers
 * counting up from 1. Both sides use Permitted and ReleaseHash, so the decoder rejects frames
 * whose scope, environment, release or opcode differs from its own binding.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Talnodor.Platform.Sdk.Galtarex;

/// <summary>Platform-issued admission scope for the native tunnel. No credentials are carried.</summary>
public sealed record GaltarexBridgeBinding(string Environment,
    Guid RoomId,
    Guid SeatId,
    Guid AdmissionId,
    string UserId,
    string Role,
    GaltarexReleaseIdentity Release,
    DateTimeOffset ExpiresUtc)
{
    public int SchemaVersion => 1;
}

/// <summary>Post-reassembly frame. The tunnel is an opaque reliable byte carrier.</summary>
public readonly record struct GaltarexBridgeMessage(byte Opcode, ReadOnlyMemory<byte> Body);

/// <summary>
/// Version-1 fixed header (103 bytes), little-endian scalars, exactly one source fragment per frame.
/// The release hash covers identity, simulation token, content hash and content contract versions.
/// </summary>
public static class GaltarexBridgeProtocol
{
    public const string Capability = "galtarex.match.v1";
    public const byte TunnelOpcode = 0xFF;
    public const int MaximumBodyBytes = 65_536;
    public const int FragmentBytes = 16_384;
    /// <summary>
    /// Header layout: version at 0, opcode at 1, room, seat and admission GUIDs at 2, 18 and 34,
    /// sequence at 50, total body length at 58, fragment offset at 62, fragment count at 66,
    /// environment byte at 70, and the 32-byte SHA-256 release hash at 71.
    /// </summary>
    public const int HeaderBytes = 103;

    /// <summary>
    /// Expiry must lie in the future and no more than 60 seconds ahead, so a binding with a longer
    /// lifetime is refused.
    /// </summary>
    public static bool ValidBinding(GaltarexBridgeBinding binding, DateTimeOffset now) =>
        ValidScope(binding) && binding.ExpiresUtc > now && binding.ExpiresUtc <= now.AddSeconds(60);

    private static bool ValidScope(GaltarexBridgeBinding binding) =>
        binding != null && GaltarexEnvironment.IsValid(binding.Environment) && binding.RoomId != Guid.Empty &&
        binding.SeatId != Guid.Empty && binding.AdmissionId != Guid.Empty && binding.UserId is { Length: > 0 and <= 450 } &&
        !binding.UserId.StartsWith("guest:", StringComparison.OrdinalIgnoreCase) && GaltarexRole.IsValid(binding.Role) &&
        GaltarexContractRules.SameRelease(binding.Release, binding.Release);

    public static bool Permitted(byte opcode, bool fromMatch, string role)
    {
        if (!GaltarexRole.IsValid(role)) return false;
        // Match-side opcodes form one fixed set for every valid role; the role only narrows the
        // other direction.
        if (fromMatch) return opcode is 225 or 226 or 227 or 228 or 229 or 236 or 237 or 238 or 240;
        // Any valid role may send 224, 239 and 245; challengers add 235 and 241, and masters add
        // 230 to 234, 246 and 247, because the pattern's "and" binds tighter than its "or".
        if ((opcode is 224 or 239 or 245) ||
            (role == "challenger" && (opcode == 235 || opcode == 241)) ||
            (role == "master" && opcode is >= 230 and <= 234 or 246 or 247)) return true;
        return false;
    }

    public static IReadOnlyList<byte[]> Encode(GaltarexBridgeBinding binding,
        long sequence,
        byte opcode,
        ReadOnlyMemory<byte> body,
        bool fromMatch)
    {
        ArgumentNullException.ThrowIfNull(binding);
        if (!ValidScope(binding) || sequence < 1 || body.Length > MaximumBodyBytes || !Permitted(opcode, fromMatch, binding.Role))
            throw new ArgumentException("The bridge message is outside its negotiated contract.");
        // Capacity is the fragment count rounded up, at least one: a 40,000-byte body gives frames
        // of 16,384, 16,384 and 7,232 bytes at offsets 0, 16,384 and 32,768, while an empty body
        // still yields one header-only frame.
        var frames = new List<byte[]>(Math.Max(1, (body.Length + FragmentBytes - 1) / FragmentBytes));
        int offset = 0;
        do
        {
            int count = Math.Min(FragmentBytes, body.Length - offset);
            var frame = new byte[HeaderBytes + count];
            frame[0] = 1; frame[1] = opcode;
            binding.RoomId.TryWriteBytes(frame.AsSpan(2)); binding.SeatId.TryWriteBytes(frame.AsSpan(18));
            binding.AdmissionId.TryWriteBytes(frame.AsSpan(34));
            // All fragments of a message share sequence and total length; only offset and count
            // change.
            BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(50), sequence);
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(58), body.Length);
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(62), offset);
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(66), count);
            frame[70] = binding.Environment == "prod" ? (byte)1 : (byte)2;
            ReleaseHash(binding.Release).CopyTo(frame, 71);
            body.Slice(offset, count).CopyTo(frame.AsMemory(HeaderBytes));
            frames.Add(frame);
            offset += count;
        } while (offset < body.Length);
        return frames;
    }

    /// <summary>
    /// Token and content hash are lower-cased, so letter case does not change the digest; both ends
    /// must join the fields in this order.
    /// </summary>
    internal static byte[] ReleaseHash(GaltarexReleaseIdentity release) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{release.ReleaseId}\n{release.SdkVersion}\n{release.SimulationToken.ToLowerInvariant()}\n{release.ContentHash.ToLowerInvariant()}\n{release.ContentProtocolVersion}\n{release.ContentSchemaVersion}"));
}

/// <summary>Strict receive boundary. A malformed wire sequence permanently invalidates transport.</summary>
public sealed class GaltarexBridgeDecoder
{
    private readonly TimeProvider time;
    private readonly GaltarexBridgeBinding binding;
    private readonly bool fromMatch;
    private readonly byte[] releaseHash;
    /// <summary>
    /// A null pending buffer means no message is being reassembled.
    /// </summary>
    private byte[] pending;
    private int offset;
    private byte pendingOpcode;
    private long nextSequence = 1;
    private DateTimeOffset deadline;
    public bool Failed { get; private set; }

    public GaltarexBridgeDecoder(GaltarexBridgeBinding binding, bool fromMatch, TimeProvider clock = null)
    {
        time = clock ?? TimeProvider.System;
        if (!GaltarexBridgeProtocol.ValidBinding(binding, time.GetUtcNow())) throw new ArgumentException("The bridge admission is invalid or expired.", nameof(binding));
        this.binding = binding; this.fromMatch = fromMatch;
        releaseHash = GaltarexBridgeProtocol.ReleaseHash(binding.Release);
    }

    /// <summary>
    /// Returns true for each accepted fragment but sets message only when the body is complete; a
    /// false return leaves the decoder failed for good.
    /// </summary>
    public bool TryAccept(ReadOnlySpan<byte> frame, out GaltarexBridgeMessage? message)
    {
        message = null;
        if (Failed) return false;
        bool bad = frame.Length < GaltarexBridgeProtocol.HeaderBytes || frame.Length > GaltarexBridgeProtocol.HeaderBytes + GaltarexBridgeProtocol.FragmentBytes || frame[0] != 1 ||
            new Guid(frame.Slice(2, 16)) != binding.RoomId || new Guid(frame.Slice(18, 16)) != binding.SeatId ||
            new Guid(frame.Slice(34, 16)) != binding.AdmissionId || !GaltarexBridgeProtocol.Permitted(frame[1], fromMatch, binding.Role) ||
            frame[70] != (binding.Environment == "prod" ? 1 : 2) || !frame.Slice(71, 32).SequenceEqual(releaseHash);
        if (bad) return Refuse();
        var sequence = BinaryPrimitives.ReadInt64LittleEndian(frame.Slice(50));
        int bodyLength = BinaryPrimitives.ReadInt32LittleEndian(frame.Slice(58));
        int fragmentOffset = BinaryPrimitives.ReadInt32LittleEndian(frame.Slice(62));
        int count = BinaryPrimitives.ReadInt32LittleEndian(frame.Slice(66));
        // Each fragment must be exactly the next slice: offset equals bytes received and count
        // equals min(16,384, remaining), so gaps, overlaps and short middle fragments are refused.
        bad |= sequence != nextSequence || bodyLength < 0 || bodyLength > GaltarexBridgeProtocol.MaximumBodyBytes ||
            fragmentOffset != offset || count < 0 || count != frame.Length - GaltarexBridgeProtocol.HeaderBytes || count > bodyLength - offset ||
            count != Math.Min(GaltarexBridgeProtocol.FragmentBytes, bodyLength - offset);
        // The first fragment opens the message and starts a two-second deadline for the whole
        // body; later fragments must match its length and opcode and arrive before it.
        if (!bad && pending is null)
        {
            pending = new byte[bodyLength]; pendingOpcode = frame[1]; deadline = time.GetUtcNow().AddSeconds(2);
        }
        else bad |= pending is not null && (bodyLength != pending.Length || pendingOpcode != frame[1] || time.GetUtcNow() >= deadline);
        if (bad) return Refuse();
        frame.Slice(GaltarexBridgeProtocol.HeaderBytes).CopyTo(pending.AsSpan(offset)); offset += count;
        if (offset == pending.Length)
        {
            message = new GaltarexBridgeMessage(pendingOpcode, pending);
            // Sequence advances per completed message, not per fragment; after long.MaxValue the
            // decoder fails instead of wrapping.
            pending = null; offset = 0; if (nextSequence == long.MaxValue) Failed = true; else nextSequence++;
        }
        return true;
    }

    /// <summary>
    /// Drops any partial message and fails the decoder, so later TryAccept calls return false at
    /// once.
    /// </summary>
    private bool Refuse()
    {
        pending = null; offset = 0; Failed = true; return false;
    }
}
