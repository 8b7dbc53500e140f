// A stand-in for the BrileTec simulation engine's snapshot wire format, written from the callers in this repository.
using System.Buffers;
using BrileTec.Shared.AI;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.World;
using CombatCore.Animation;
using CombatCore.Attacks;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.Snapshot;

/// <summary>
/// Writes the simulated sections of a snapshot (tick, players, agents, projectiles, impacts, skill
/// casts, meteor rain, arena layout, player UI, occupancy grid) as little-endian binary and reads
/// them back.
/// </summary>
public static class WorldStateSnapshotSerializer
{
    private const byte FormatVersion = 1;
    private const byte NoLayout = 0;
    private const byte FullLayout = 1;
    private const byte ReferencedLayout = 2;

    public static byte[] ToBytes(WorldStateSnapshot snapshot) =>
        ToBytes(snapshot, ObjectPlanTransportMode.Full, null, null);

    /// <summary>
    /// In Reference mode the arena's objects are left out and only the referenced plan's revision
    /// and hash are written; the receipt records that the plan has not been acknowledged yet.
    /// </summary>
    public static byte[] ToBytes(
        WorldStateSnapshot snapshot,
        ObjectPlanTransportMode mode,
        ObjectPlanReceipt? receipt,
        ObjectPlanStateReference? reference,
        object? reserved = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            Write(writer, snapshot, mode, receipt, reference);
        }

        return stream.ToArray();
    }

    /// <summary>The bytes in an array rented from <see cref="ArrayPool{T}.Shared"/>; the first <paramref name="length"/> bytes are valid.</summary>
    public static byte[] ToPooledBytes(WorldStateSnapshot snapshot, out int length)
    {
        var bytes = ToBytes(snapshot);
        var pooled = ArrayPool<byte>.Shared.Rent(bytes.Length);
        bytes.CopyTo(pooled, 0);
        length = bytes.Length;
        return pooled;
    }

    public static WorldStateSnapshot FromBytes(ReadOnlySpan<byte> bytes)
    {
        using var reader = new BinaryReader(new MemoryStream(bytes.ToArray()));
        if (reader.ReadByte() != FormatVersion)
        {
            throw new InvalidDataException("Unknown snapshot format.");
        }

        int tick = reader.ReadInt32();
        var players = new PlayerSnapshot[reader.ReadInt32()];
        for (var i = 0; i < players.Length; i++)
        {
            players[i] = new PlayerSnapshot
            {
                PlayerId = reader.ReadInt32(),
                Username = reader.ReadString(),
                TeamId = reader.ReadInt32(),
                X = reader.ReadSingle(),
                Y = reader.ReadSingle(),
                VelocityX = reader.ReadSingle(),
                VelocityY = reader.ReadSingle(),
                Health = reader.ReadSingle(),
                MaxHealth = reader.ReadSingle(),
                IsAlive = reader.ReadBoolean(),
                IsRunning = reader.ReadBoolean(),
                IsAirborne = reader.ReadBoolean(),
                JumpHeight = reader.ReadSingle(),
                WeaponStance = (WeaponStance)reader.ReadInt32(),
                EquippedWeaponTemplateId = reader.ReadInt32(),
                EquippedOffhandTemplateId = reader.ReadInt32(),
                EquippedArmorTemplateId = reader.ReadInt32(),
                EquippedHelmetTemplateId = reader.ReadInt32(),
                ActiveAttackPreset = (CombatAnimationPreset)reader.ReadInt32(),
                CurrentAttackPhase = (AttackPhase)reader.ReadInt32(),
                AttackPhaseStartTick = reader.ReadInt32(),
                AttackWindupTicks = reader.ReadInt32(),
                AttackStrikeTicks = reader.ReadInt32(),
                AttackRecoveryTicks = reader.ReadInt32(),
                AttackDirX = reader.ReadSingle(),
                AttackDirY = reader.ReadSingle(),
                AttackPhaseDirX = reader.ReadSingle(),
                AttackPhaseDirZ = reader.ReadSingle(),
                BowFrame = ReadBowFrame(reader),
            };
        }

        var agents = new AIAgentSnapshot[reader.ReadInt32()];
        for (var i = 0; i < agents.Length; i++)
        {
            agents[i] = new AIAgentSnapshot
            {
                EntityId = reader.ReadInt32(),
                CreatureTemplateId = reader.ReadInt32(),
                DisplayName = reader.ReadString(),
                TeamId = reader.ReadInt32(),
                X = reader.ReadSingle(),
                Z = reader.ReadSingle(),
                FacingDirection = ReadVector(reader),
                Health = reader.ReadSingle(),
                MaxHealth = reader.ReadSingle(),
                IsAlive = reader.ReadBoolean(),
                CurrentState = (AIState)reader.ReadInt32(),
                TargetEntityId = reader.ReadInt32(),
                EquippedWeaponType = (WeaponType)reader.ReadInt32(),
                ActiveAttackPreset = (CombatAnimationPreset)reader.ReadInt32(),
                CurrentAttackPhase = (AttackPhase)reader.ReadInt32(),
                AttackPhaseStartTick = reader.ReadInt32(),
                AttackWindupTicks = reader.ReadInt32(),
                AttackStrikeTicks = reader.ReadInt32(),
                AttackRecoveryTicks = reader.ReadInt32(),
                AttackDirX = reader.ReadSingle(),
                AttackDirZ = reader.ReadSingle(),
                BowFrame = ReadBowFrame(reader),
            };
        }

        var projectiles = new ProjectileSnapshot[reader.ReadInt32()];
        for (var i = 0; i < projectiles.Length; i++)
        {
            projectiles[i] = new ProjectileSnapshot
            {
                ProjectileId = reader.ReadInt32(),
                SourceKind = (DamageSourceKind)reader.ReadInt32(),
                SourceEntityId = reader.ReadInt32(),
                SourceSkillId = reader.ReadInt32(),
                TeamId = reader.ReadInt32(),
                ReleaseTick = reader.ReadInt32(),
                Position = ReadVector(reader),
                Velocity = ReadVector(reader),
                BowFrame = ReadBowFrame(reader),
            };
        }

        var impacts = new ProjectileImpactSnapshot[reader.ReadInt32()];
        for (var i = 0; i < impacts.Length; i++)
        {
            impacts[i] = new ProjectileImpactSnapshot
            {
                ProjectileId = reader.ReadInt32(),
                Tick = reader.ReadInt32(),
                TargetEntityId = reader.ReadInt32(),
                HitPosition = ReadVector(reader),
                Direction = ReadVector(reader),
                Sticks = reader.ReadBoolean(),
            };
        }

        var casts = SkillCastStateSectionSerializer.Read(reader);
        var rains = new MeteorRainStateEntrySnapshot[reader.ReadInt32()];
        for (var i = 0; i < rains.Length; i++)
        {
            rains[i] = new MeteorRainStateEntrySnapshot
            {
                InstanceId = reader.ReadInt32(),
                SkillId = reader.ReadInt32(),
                Rank = reader.ReadInt32(),
                CasterEntityId = reader.ReadInt32(),
                ImpactTick = reader.ReadInt32(),
                ImpactX = reader.ReadSingle(),
                ImpactZ = reader.ReadSingle(),
                ImpactRadius = reader.ReadSingle(),
            };
        }

        ArenaLayout? layout = null;
        switch (reader.ReadByte())
        {
            case FullLayout:
                layout = new ArenaLayout(
                    ReadObjects(reader), ReadObjects(reader), ReadObjects(reader), ReadObjects(reader),
                    ReadObjects(reader).Select(o => new DoorDefinition(o.Center, o.Size)).ToArray(),
                    reader.ReadInt32(), reader.ReadString());
                break;
            case ReferencedLayout:
                // The client resolves the objects from the plan it holds under this revision and hash.
                layout = new ArenaLayout([], [], [], [], [], reader.ReadInt32(), reader.ReadString());
                break;
        }

        var ui = reader.ReadBoolean() ? PlayerUiStateSectionSerializer.Read(reader) : null;
        var grid = reader.ReadBoolean() ? reader.ReadBytes(reader.ReadInt32()) : null;
        return new WorldStateSnapshot
        {
            Tick = tick,
            Players = players,
            Agents = agents,
            Projectiles = projectiles,
            ProjectileImpacts = impacts,
            SkillCastState = casts,
            MeteorRainState = new MeteorRainStateSnapshot(rains),
            ArenaLayout = layout,
            PlayerUiState = ui,
            GridSnapshot = grid,
        };
    }

    private static void Write(
        BinaryWriter writer,
        WorldStateSnapshot snapshot,
        ObjectPlanTransportMode mode,
        ObjectPlanReceipt? receipt,
        ObjectPlanStateReference? reference)
    {
        writer.Write(FormatVersion);
        writer.Write(snapshot.Tick);
        writer.Write(snapshot.Players.Count);
        foreach (var p in snapshot.Players)
        {
            writer.Write(p.PlayerId);
            writer.Write(p.Username ?? string.Empty);
            writer.Write(p.TeamId);
            writer.Write(p.X);
            writer.Write(p.Y);
            writer.Write(p.VelocityX);
            writer.Write(p.VelocityY);
            writer.Write(p.Health);
            writer.Write(p.MaxHealth);
            writer.Write(p.IsAlive);
            writer.Write(p.IsRunning);
            writer.Write(p.IsAirborne);
            writer.Write(p.JumpHeight);
            writer.Write((int)p.WeaponStance);
            writer.Write(p.EquippedWeaponTemplateId);
            writer.Write(p.EquippedOffhandTemplateId);
            writer.Write(p.EquippedArmorTemplateId);
            writer.Write(p.EquippedHelmetTemplateId);
            writer.Write((int)p.ActiveAttackPreset);
            writer.Write((int)p.CurrentAttackPhase);
            writer.Write(p.AttackPhaseStartTick);
            writer.Write(p.AttackWindupTicks);
            writer.Write(p.AttackStrikeTicks);
            writer.Write(p.AttackRecoveryTicks);
            writer.Write(p.AttackDirX);
            writer.Write(p.AttackDirY);
            writer.Write(p.AttackPhaseDirX);
            writer.Write(p.AttackPhaseDirZ);
            WriteBowFrame(writer, p.BowFrame);
        }

        writer.Write(snapshot.Agents.Count);
        foreach (var a in snapshot.Agents)
        {
            writer.Write(a.EntityId);
            writer.Write(a.CreatureTemplateId);
            writer.Write(a.DisplayName ?? string.Empty);
            writer.Write(a.TeamId);
            writer.Write(a.X);
            writer.Write(a.Z);
            WriteVector(writer, a.FacingDirection);
            writer.Write(a.Health);
            writer.Write(a.MaxHealth);
            writer.Write(a.IsAlive);
            writer.Write((int)a.CurrentState);
            writer.Write(a.TargetEntityId);
            writer.Write((int)a.EquippedWeaponType);
            writer.Write((int)a.ActiveAttackPreset);
            writer.Write((int)a.CurrentAttackPhase);
            writer.Write(a.AttackPhaseStartTick);
            writer.Write(a.AttackWindupTicks);
            writer.Write(a.AttackStrikeTicks);
            writer.Write(a.AttackRecoveryTicks);
            writer.Write(a.AttackDirX);
            writer.Write(a.AttackDirZ);
            WriteBowFrame(writer, a.BowFrame);
        }

        writer.Write(snapshot.Projectiles.Count);
        foreach (var p in snapshot.Projectiles)
        {
            writer.Write(p.ProjectileId);
            writer.Write((int)p.SourceKind);
            writer.Write(p.SourceEntityId);
            writer.Write(p.SourceSkillId);
            writer.Write(p.TeamId);
            writer.Write(p.ReleaseTick);
            WriteVector(writer, p.Position);
            WriteVector(writer, p.Velocity);
            WriteBowFrame(writer, p.BowFrame);
        }

        writer.Write(snapshot.ProjectileImpacts.Count);
        foreach (var i in snapshot.ProjectileImpacts)
        {
            writer.Write(i.ProjectileId);
            writer.Write(i.Tick);
            writer.Write(i.TargetEntityId);
            WriteVector(writer, i.HitPosition);
            WriteVector(writer, i.Direction);
            writer.Write(i.Sticks);
        }

        SkillCastStateSectionSerializer.Write(writer, snapshot.SkillCastState);
        writer.Write(snapshot.MeteorRainState.States.Count);
        foreach (var r in snapshot.MeteorRainState.States)
        {
            writer.Write(r.InstanceId);
            writer.Write(r.SkillId);
            writer.Write(r.Rank);
            writer.Write(r.CasterEntityId);
            writer.Write(r.ImpactTick);
            writer.Write(r.ImpactX);
            writer.Write(r.ImpactZ);
            writer.Write(r.ImpactRadius);
        }

        var layout = snapshot.ArenaLayout;
        if (layout is null)
        {
            writer.Write(NoLayout);
        }
        else if (mode == ObjectPlanTransportMode.Reference && reference is not null)
        {
            writer.Write(ReferencedLayout);
            writer.Write(reference.Revision);
            writer.Write(reference.Hash);
        }
        else
        {
            writer.Write(FullLayout);
            WriteObjects(writer, layout.Walls);
            WriteObjects(writer, layout.Pillars);
            WriteObjects(writer, layout.CoverProps);
            WriteObjects(writer, layout.DecorativeWalls);
            WriteObjects(writer, layout.Doors.Select(d => new ArenaObject(d.Center, d.Size)).ToArray());
            writer.Write(layout.ObjectPlanRevision);
            writer.Write(layout.ObjectPlanHash);
        }

        writer.Write(snapshot.PlayerUiState is not null);
        if (snapshot.PlayerUiState is not null)
        {
            PlayerUiStateSectionSerializer.Write(writer, snapshot.PlayerUiState);
        }

        writer.Write(snapshot.GridSnapshot is not null);
        if (snapshot.GridSnapshot is not null)
        {
            writer.Write(snapshot.GridSnapshot.Length);
            writer.Write(snapshot.GridSnapshot);
        }
    }

    private static void WriteObjects(BinaryWriter writer, IReadOnlyList<ArenaObject> objects)
    {
        writer.Write(objects.Count);
        foreach (var o in objects)
        {
            WriteVector(writer, o.Center);
            WriteVector(writer, o.Size);
        }
    }

    private static ArenaObject[] ReadObjects(BinaryReader reader)
    {
        var objects = new ArenaObject[reader.ReadInt32()];
        for (var i = 0; i < objects.Length; i++)
        {
            objects[i] = new ArenaObject(ReadVector(reader), ReadVector(reader));
        }

        return objects;
    }

    private static void WriteBowFrame(BinaryWriter writer, BowFrame frame)
    {
        writer.Write(frame.IsValid);
        WriteVector(writer, frame.Center);
        WriteVector(writer, frame.Direction);
    }

    private static BowFrame ReadBowFrame(BinaryReader reader) => new()
    {
        IsValid = reader.ReadBoolean(),
        Center = ReadVector(reader),
        Direction = ReadVector(reader),
    };

    private static void WriteVector(BinaryWriter writer, Vector3 value)
    {
        writer.Write(value.X);
        writer.Write(value.Y);
        writer.Write(value.Z);
    }

    private static Vector3 ReadVector(BinaryReader reader) =>
        new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}
