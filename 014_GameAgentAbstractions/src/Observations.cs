/*
 * Immutable records that snapshot game state for an agent: a progression snapshot with experience,
 * class choices, equipment, hotbar, passive slots, learned skills, quest counts and inventory
 * capacity, plus an inventory snapshot listing slot contents. Records compare by member values,
 * but their list members compare by reference.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

public sealed record ProgressionObservation
{
    public int? CaptureTick { get; init; }
    public int? Experience { get; init; }
    public bool? ClassSelectionPending { get; init; }
    public IReadOnlyList<ClassChoiceObservation>? Classes { get; init; }
    public IReadOnlyList<EquipmentSlotObservation>? Equipment { get; init; }
    public int? ActiveWeaponSlot { get; init; }
    public IReadOnlyList<int>? Hotbar { get; init; }
    public IReadOnlyList<int>? PassiveSlots { get; init; }
    public IReadOnlyList<LearnedSkillObservation>? LearnedSkills { get; init; }
    public int? ActiveQuestCount { get; init; }
    public int? ClaimableQuestCount { get; init; }
    /// <summary>
    /// Unlike the nullable members above, these counts cannot be null and read as 0 when an
    /// initializer omits them, so an absent value looks like a real zero.
    /// </summary>
    public int SkillPoints { get; init; }
    public int InventoryFreeSlots { get; init; }
    public int InventoryTotalSlots { get; init; }
    public IReadOnlyList<SkillSpecializationRank>? SkillSpecializations { get; init; }
}

public sealed record ClassChoiceObservation(string ClassId, string Name);
public sealed record EquipmentSlotObservation(int Slot, int TemplateId);
public sealed record LearnedSkillObservation(int SkillId, int Rank, int MasteryPoints);

public sealed record InventorySlotObservation(int SlotIndex, int TemplateId, int Quantity);

/// <summary>
/// CaptureTick is required here, unlike the nullable one on ProgressionObservation.
/// </summary>
public sealed record InventoryObservation(
    int CaptureTick,
    IReadOnlyList<InventorySlotObservation> Slots);
