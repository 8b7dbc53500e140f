using System;
using System.Buffers.Binary;

namespace Galtarex.Net;

/// <summary>
/// Typed read/write helpers for every wire body — the one place that turns bytes into command
/// fields and back, so the client emitters and the master's projection gate cannot disagree about
/// a single layout.
///
/// Every read rejects a body that does not decode exactly, rather than defaulting what is missing:
/// a short body is a hostile or corrupt frame, and inventing values from it would run a command the
/// sender never made. Reads of world positions and directions also refuse non-finite floats.
/// </summary>
public static class WirePayloads
{
    /// <summary>
    /// Returns false if any value is NaN or an infinity. An empty argument list returns true.
    /// </summary>
    static bool Finite(params float[] values)
    {
        foreach (var v in values)
        {
            if (!float.IsFinite(v)) return false;
        }

        return true;
    }

    // --- fire (C) -----------------------------------------------------------

    /// FireTrigger: slot index + cursorX + cursorZ (9 bytes).
    public static byte[] WriteFireTrigger(byte slotIndex, float cursorX, float cursorZ)
    {
        // Layout is byte 0 for the slot, bytes 1-4 for cursorX and bytes 5-8 for cursorZ, all
        // little-endian: 1 + 4 + 4 = 9 bytes.
        var body = new byte[9];
        body[0] = slotIndex;
        BinaryPrimitives.WriteSingleLittleEndian(body.AsSpan(1), cursorX);
        BinaryPrimitives.WriteSingleLittleEndian(body.AsSpan(5), cursorZ);
        return body;
    }

    public static bool TryReadFireTrigger(ReadOnlySpan<byte> body, out byte slotIndex, out float cursorX, out float cursorZ)
    {
        // The outs are zeroed first, so a body of the wrong length reports false with all zeros.
        slotIndex = 0;
        cursorX = 0f;
        cursorZ = 0f;
        // The length must match exactly, so both an 8-byte and a 10-byte body are refused.
        if (body.Length != 9) return false;

        slotIndex = body[0];
        cursorX = BinaryPrimitives.ReadSingleLittleEndian(body[1..]);
        cursorZ = BinaryPrimitives.ReadSingleLittleEndian(body[5..]);
        // The fields are assigned before the finite check, so on false the outs can still hold the
        // decoded NaN or infinity.
        return Finite(cursorX, cursorZ);
    }

    /// SetReady: 1 byte (0/1).
    public static byte[] WriteSetReady(bool ready) => new[] { ready ? (byte)1 : (byte)0 };

    public static bool TryReadSetReady(ReadOnlySpan<byte> body, out bool ready)
    {
        ready = false;
        if (body.Length != 1) return false;

        // Any non-zero byte reads as ready.
        ready = body[0] != 0;
        return true;
    }

    /// SpawnUnit body: palette index + world position (9 bytes).
    public static byte[] WritePalettePlacement(byte paletteIndex, float x, float z)
    {
        var body = new byte[9];
        body[0] = paletteIndex;
        BinaryPrimitives.WriteSingleLittleEndian(body.AsSpan(1), x);
        BinaryPrimitives.WriteSingleLittleEndian(body.AsSpan(5), z);
        return body;
    }

    public static bool TryReadPalettePlacement(ReadOnlySpan<byte> body, out int paletteIndex, out float x, out float z)
    {
        paletteIndex = 0;
        x = 0f;
        z = 0f;
        if (body.Length != 9) return false;

        // The palette index is widened to int but not range-checked here, so any byte 0-255
        // passes.
        paletteIndex = body[0];
        x = BinaryPrimitives.ReadSingleLittleEndian(body[1..]);
        z = BinaryPrimitives.ReadSingleLittleEndian(body[5..]);
        return Finite(x, z);
    }

    /// 4-byte little-endian signed int32 entity id.
    public static byte[] WriteEntityId(int entityId)
    {
        var body = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(body, entityId);
        return body;
    }

    public static bool TryReadEntityId(ReadOnlySpan<byte> body, out int entityId)
    {
        entityId = 0;
        if (body.Length != 4) return false;
        // Any int32 is accepted, including zero and negative ids.
        entityId = BinaryPrimitives.ReadInt32LittleEndian(body);
        return true;
    }

    /// Steer (8): directionX + directionZ — the possessed unit's held heading.
    public static byte[] WriteSteer(float directionX, float directionZ)
    {
        // There is no leading slot byte: directionX sits at offset 0 and directionZ at offset 4.
        var body = new byte[8];
        BinaryPrimitives.WriteSingleLittleEndian(body, directionX);
        BinaryPrimitives.WriteSingleLittleEndian(body.AsSpan(4), directionZ);
        return body;
    }

    public static bool TryReadSteer(ReadOnlySpan<byte> body, out float directionX, out float directionZ)
    {
        directionX = 0f;
        directionZ = 0f;
        if (body.Length != 8) return false;

        directionX = BinaryPrimitives.ReadSingleLittleEndian(body);
        directionZ = BinaryPrimitives.ReadSingleLittleEndian(body[4..]);
        // Only finiteness is checked. The direction is neither normalized nor length-limited, so
        // (3, 4) reads back as is.
        return Finite(directionX, directionZ);
    }

    /// ChallengerInput (17): the continuous mover input — moveX + moveZ + flags + attackDirX +
    /// attackDirZ.
    public static byte[] WriteChallengerInput(float moveX, float moveZ, ChallengerInputFlags flags, float attackDirX, float attackDirZ)
    {
        // Offsets are moveX 0, moveZ 4, flags 8, attackDirX 9 and attackDirZ 13: 4 + 4 + 1 + 4 + 4
        // = 17 bytes.
        var body = new byte[17];
        BinaryPrimitives.WriteSingleLittleEndian(body, moveX);
        BinaryPrimitives.WriteSingleLittleEndian(body.AsSpan(4), moveZ);
        body[8] = (byte)flags;
        BinaryPrimitives.WriteSingleLittleEndian(body.AsSpan(9), attackDirX);
        BinaryPrimitives.WriteSingleLittleEndian(body.AsSpan(13), attackDirZ);
        return body;
    }

    public static bool TryReadChallengerInput(
        ReadOnlySpan<byte> body,
        out float moveX,
        out float moveZ,
        out ChallengerInputFlags flags,
        out float attackDirX,
        out float attackDirZ)
    {
        moveX = 0f;
        moveZ = 0f;
        flags = ChallengerInputFlags.None;
        attackDirX = 0f;
        attackDirZ = 0f;
        if (body.Length != 17) return false;

        moveX = BinaryPrimitives.ReadSingleLittleEndian(body);
        moveZ = BinaryPrimitives.ReadSingleLittleEndian(body[4..]);
        // The byte is cast without masking, so bits outside Run, Jump and Attack survive into
        // flags.
        flags = (ChallengerInputFlags)body[8];
        attackDirX = BinaryPrimitives.ReadSingleLittleEndian(body[9..]);
        attackDirZ = BinaryPrimitives.ReadSingleLittleEndian(body[13..]);
        return Finite(moveX, moveZ, attackDirX, attackDirZ);
    }

    /// CastSkill (9): hotbarSlot + targetX + targetZ (9 bytes).
    public static byte[] WriteCastSkill(byte hotbarSlot, float targetX, float targetZ)
    {
        var body = new byte[9];
        body[0] = hotbarSlot;
        BinaryPrimitives.WriteSingleLittleEndian(body.AsSpan(1), targetX);
        BinaryPrimitives.WriteSingleLittleEndian(body.AsSpan(5), targetZ);
        return body;
    }

    /// The checked form for an int slot: false, with an empty body, for a slot outside the hotbar
    /// or a non-finite target — a body TryReadCastSkill would refuse.
    public static bool TryWriteCastSkill(int hotbarSlot, float targetX, float targetZ, out byte[] body)
    {
        if (hotbarSlot < 0 || hotbarSlot >= WireLoadout.SkillSlots || !Finite(targetX, targetZ))
        {
            body = Array.Empty<byte>();
            return false;
        }

        body = WriteCastSkill((byte)hotbarSlot, targetX, targetZ);
        return true;
    }

    public static bool TryReadCastSkill(ReadOnlySpan<byte> body, out byte hotbarSlot, out float targetX, out float targetZ)
    {
        hotbarSlot = 0;
        targetX = 0f;
        targetZ = 0f;
        if (body.Length != 9) return false;

        hotbarSlot = body[0];
        targetX = BinaryPrimitives.ReadSingleLittleEndian(body[1..]);
        targetZ = BinaryPrimitives.ReadSingleLittleEndian(body[5..]);
        // The slot must be below WireLoadout.SkillSlots, so with 4 slots a byte of 4 is refused
        // even when both floats are finite.
        return hotbarSlot < WireLoadout.SkillSlots && Finite(targetX, targetZ);
    }

    /// Ping (8): int64 — the client's own clock reading.
    public static byte[] WritePing(long unixMilliseconds)
    {
        var body = new byte[8];
        // Signed int64, little-endian. Any value round-trips unchecked.
        BinaryPrimitives.WriteInt64LittleEndian(body, unixMilliseconds);
        return body;
    }

    public static bool TryReadPing(ReadOnlySpan<byte> body, out long unixMilliseconds)
    {
        unixMilliseconds = 0;
        if (body.Length != 8) return false;
        unixMilliseconds = BinaryPrimitives.ReadInt64LittleEndian(body);
        return true;
    }
}
