// A stand-in for the BrileTec simulation engine's progression types, written from the callers in this repository.
namespace BrileTec.Simulation.Progression;

/// <summary>One inventory cell; an empty cell holds template 0.</summary>
public readonly struct InventorySlot
{
    internal InventorySlot(int itemTemplateId, int count)
    {
        ItemTemplateId = itemTemplateId;
        Count = count;
    }

    internal int ItemTemplateId { get; }
    internal int Count { get; }
}

public static class LevelCurve
{
    /// <summary>Experience needed to go from <paramref name="level"/> to the next: 100 per level.</summary>
    public static int GetExperienceForNextLevel(int level) => Math.Max(1, level) * 100;
}

public enum EquipmentSlot
{
    Weapon,
    Offhand,
    Armor,
    Helmet,
}

/// <summary>What a player wears in one equipment slot; template 0 is an empty slot.</summary>
public readonly struct EquippedItem
{
    internal EquippedItem(EquipmentSlot slot, int itemTemplateId)
    {
        Slot = slot;
        ItemTemplateId = itemTemplateId;
    }

    public EquipmentSlot Slot { get; }
    public int ItemTemplateId { get; }
    public bool IsEmpty => ItemTemplateId == 0;
}
