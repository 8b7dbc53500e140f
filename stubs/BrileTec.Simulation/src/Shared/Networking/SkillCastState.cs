// A stand-in for the BrileTec simulation engine's skill-cast section, written from the callers in this repository.
using BrileTec.Shared.GameData;

namespace BrileTec.Shared.Networking;

public enum SkillCastVisualState : byte
{
    Active,
    Impact,
}

[Flags]
public enum SkillCastFlags : byte
{
    None = 0,
    BeamFlag = 1,
    MovementFlag = 2,
}

/// <summary>One skill cast as the clients draw it: who cast what, where, and when it hits and ends.</summary>
public readonly struct SkillCastStateEntrySnapshot
{
    public int CastId { get; internal init; }
    public int SkillId { get; internal init; }
    public int Level { get; internal init; }
    public int CasterEntityId { get; internal init; }
    public int CasterTeamId { get; internal init; }
    public int StartTick { get; internal init; }
    public int HitTick { get; internal init; }
    public int EndTick { get; internal init; }
    public SkillCastVisualState State { get; internal init; }
    public byte Flags { get; internal init; }
    public SkillTargetMode TargetMode { get; internal init; }
    public SkillVisualTheme Theme { get; internal init; }
    public float DirectionX { get; internal init; }
    public float DirectionZ { get; internal init; }
    public float TargetX { get; internal init; }
    public float TargetZ { get; internal init; }
    public float Range { get; internal init; }
    public float Radius { get; internal init; }
}

public sealed class SkillCastStateSnapshot(SkillCastStateEntrySnapshot[] casts)
{
    public static SkillCastStateSnapshot Empty { get; } = new([]);

    public IReadOnlyList<SkillCastStateEntrySnapshot> Casts { get; } = casts ?? [];
}

public static class SkillCastStateSectionSerializer
{
    public static byte[] ToBytes(SkillCastStateSnapshot state)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            Write(writer, state);
        }

        return stream.ToArray();
    }

    public static SkillCastStateSnapshot FromBytes(ReadOnlySpan<byte> bytes)
    {
        using var reader = new BinaryReader(new MemoryStream(bytes.ToArray()));
        return Read(reader);
    }

    internal static void Write(BinaryWriter writer, SkillCastStateSnapshot state)
    {
        writer.Write(state.Casts.Count);
        foreach (var cast in state.Casts)
        {
            writer.Write(cast.CastId);
            writer.Write(cast.SkillId);
            writer.Write(cast.Level);
            writer.Write(cast.CasterEntityId);
            writer.Write(cast.CasterTeamId);
            writer.Write(cast.StartTick);
            writer.Write(cast.HitTick);
            writer.Write(cast.EndTick);
            writer.Write((byte)cast.State);
            writer.Write(cast.Flags);
            writer.Write((int)cast.TargetMode);
            writer.Write((int)cast.Theme);
            writer.Write(cast.DirectionX);
            writer.Write(cast.DirectionZ);
            writer.Write(cast.TargetX);
            writer.Write(cast.TargetZ);
            writer.Write(cast.Range);
            writer.Write(cast.Radius);
        }
    }

    internal static SkillCastStateSnapshot Read(BinaryReader reader)
    {
        var casts = new SkillCastStateEntrySnapshot[reader.ReadInt32()];
        for (var i = 0; i < casts.Length; i++)
        {
            casts[i] = new SkillCastStateEntrySnapshot
            {
                CastId = reader.ReadInt32(),
                SkillId = reader.ReadInt32(),
                Level = reader.ReadInt32(),
                CasterEntityId = reader.ReadInt32(),
                CasterTeamId = reader.ReadInt32(),
                StartTick = reader.ReadInt32(),
                HitTick = reader.ReadInt32(),
                EndTick = reader.ReadInt32(),
                State = (SkillCastVisualState)reader.ReadByte(),
                Flags = reader.ReadByte(),
                TargetMode = (SkillTargetMode)reader.ReadInt32(),
                Theme = (SkillVisualTheme)reader.ReadInt32(),
                DirectionX = reader.ReadSingle(),
                DirectionZ = reader.ReadSingle(),
                TargetX = reader.ReadSingle(),
                TargetZ = reader.ReadSingle(),
                Range = reader.ReadSingle(),
                Radius = reader.ReadSingle(),
            };
        }

        return new SkillCastStateSnapshot(casts);
    }
}
