// A stand-in for the BrileTec simulation engine's player UI section, written from the callers in this repository.
using BrileTec.Simulation.Progression;

namespace BrileTec.Shared.Networking;

/// <summary>One seat's HUD state: progression, resources, inventory, equipment and hotbar.</summary>
public readonly struct PlayerUiStatePlayerSnapshot
{
    public PlayerUiStatePlayerSnapshot(
        int playerId,
        string classId,
        int level,
        int experience,
        int experienceForNextLevel,
        int skillPoints,
        float mana,
        float maxMana,
        float energy,
        float maxEnergy,
        float stamina,
        float maxStamina,
        InventorySlot[] inventory,
        IEnumerable<EquippedItem> equipment,
        IEnumerable<int> skillSlots,
        int[] skillLevels,
        int[] cooldownRemainingTicks,
        int activeAuraSkillId)
    {
        PlayerId = playerId;
        ClassId = classId ?? string.Empty;
        Level = level;
        Experience = experience;
        ExperienceForNextLevel = experienceForNextLevel;
        SkillPoints = skillPoints;
        Mana = mana;
        MaxMana = maxMana;
        Energy = energy;
        MaxEnergy = maxEnergy;
        Stamina = stamina;
        MaxStamina = maxStamina;
        Inventory = inventory ?? [];
        Equipment = equipment?.ToArray() ?? [];
        SkillHotbar = skillSlots?.ToArray() ?? [];
        SkillLevels = skillLevels ?? [];
        SkillCooldownTicks = cooldownRemainingTicks ?? [];
        ActiveAuraSkillId = activeAuraSkillId;
    }

    public int PlayerId { get; }
    internal string ClassId { get; }
    internal int Level { get; }
    internal int Experience { get; }
    internal int ExperienceForNextLevel { get; }
    internal int SkillPoints { get; }
    internal float Mana { get; }
    internal float MaxMana { get; }
    internal float Energy { get; }
    internal float MaxEnergy { get; }
    internal float Stamina { get; }
    internal float MaxStamina { get; }
    internal InventorySlot[] Inventory { get; }
    public IReadOnlyList<EquippedItem> Equipment { get; }
    public IReadOnlyList<int> SkillHotbar { get; }
    internal int[] SkillLevels { get; }
    public IReadOnlyList<int> SkillCooldownTicks { get; }
    internal int ActiveAuraSkillId { get; }
}

public sealed class PlayerUiStateSnapshot(IEnumerable<PlayerUiStatePlayerSnapshot> players)
{
    public IReadOnlyList<PlayerUiStatePlayerSnapshot> Players { get; } = players.ToArray();
}

public static class PlayerUiStateSectionSerializer
{
    public static byte[] ToBytes(PlayerUiStateSnapshot state)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            Write(writer, state);
        }

        return stream.ToArray();
    }

    public static PlayerUiStateSnapshot FromBytes(ReadOnlySpan<byte> bytes)
    {
        using var reader = new BinaryReader(new MemoryStream(bytes.ToArray()));
        return Read(reader);
    }

    internal static void Write(BinaryWriter writer, PlayerUiStateSnapshot state)
    {
        writer.Write(state.Players.Count);
        foreach (var player in state.Players)
        {
            writer.Write(player.PlayerId);
            writer.Write(player.ClassId);
            writer.Write(player.Level);
            writer.Write(player.Experience);
            writer.Write(player.ExperienceForNextLevel);
            writer.Write(player.SkillPoints);
            writer.Write(player.Mana);
            writer.Write(player.MaxMana);
            writer.Write(player.Energy);
            writer.Write(player.MaxEnergy);
            writer.Write(player.Stamina);
            writer.Write(player.MaxStamina);
            writer.Write(player.Inventory.Length);
            foreach (var slot in player.Inventory)
            {
                writer.Write(slot.ItemTemplateId);
                writer.Write(slot.Count);
            }

            writer.Write(player.Equipment.Count);
            foreach (var item in player.Equipment)
            {
                writer.Write((int)item.Slot);
                writer.Write(item.ItemTemplateId);
            }

            WriteInts(writer, player.SkillHotbar);
            WriteInts(writer, player.SkillLevels);
            WriteInts(writer, player.SkillCooldownTicks);
            writer.Write(player.ActiveAuraSkillId);
        }
    }

    internal static PlayerUiStateSnapshot Read(BinaryReader reader)
    {
        var players = new PlayerUiStatePlayerSnapshot[reader.ReadInt32()];
        for (var i = 0; i < players.Length; i++)
        {
            int playerId = reader.ReadInt32();
            string classId = reader.ReadString();
            int level = reader.ReadInt32();
            int experience = reader.ReadInt32();
            int next = reader.ReadInt32();
            int points = reader.ReadInt32();
            float mana = reader.ReadSingle();
            float maxMana = reader.ReadSingle();
            float energy = reader.ReadSingle();
            float maxEnergy = reader.ReadSingle();
            float stamina = reader.ReadSingle();
            float maxStamina = reader.ReadSingle();
            var inventory = new InventorySlot[reader.ReadInt32()];
            for (var s = 0; s < inventory.Length; s++)
            {
                inventory[s] = new InventorySlot(reader.ReadInt32(), reader.ReadInt32());
            }

            players[i] = new PlayerUiStatePlayerSnapshot(
                playerId, classId, level, experience, next, points, mana, maxMana, energy, maxEnergy, stamina, maxStamina,
                inventory, ReadEquipment(reader), ReadInts(reader), ReadInts(reader), ReadInts(reader), reader.ReadInt32());
        }

        return new PlayerUiStateSnapshot(players);
    }

    private static EquippedItem[] ReadEquipment(BinaryReader reader)
    {
        var items = new EquippedItem[reader.ReadInt32()];
        for (var i = 0; i < items.Length; i++)
        {
            items[i] = new EquippedItem((EquipmentSlot)reader.ReadInt32(), reader.ReadInt32());
        }

        return items;
    }

    private static void WriteInts(BinaryWriter writer, IReadOnlyList<int> values)
    {
        writer.Write(values.Count);
        foreach (var value in values)
        {
            writer.Write(value);
        }
    }

    private static int[] ReadInts(BinaryReader reader)
    {
        var values = new int[reader.ReadInt32()];
        for (var i = 0; i < values.Length; i++)
        {
            values[i] = reader.ReadInt32();
        }

        return values;
    }
}
