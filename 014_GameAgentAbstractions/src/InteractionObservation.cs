/*
 * Observation record whose members are all nullable and init-only, so an object initializer can
 * set any subset and the rest stay null.
 */
using System.Collections.Generic;

namespace GameAgent.Abstractions;

public sealed record InteractionObservation
{
    public IReadOnlyList<NearbyNpc>? NearbyNpcs { get; init; }

    /// <summary>
    /// Nullable and separate from NearbyNpcs, so either can be set without the other.
    /// </summary>
    public bool? NearbyNpcsTruncated { get; init; }

    public ShopSummary? OpenShop { get; init; }

    public QuestDialogSummary? OpenQuestDialog { get; init; }

    public CraftingSummary? OpenCrafting { get; init; }

    public IReadOnlyList<NearbyPickup>? NearbyPickups { get; init; }

    public bool? NearbyPickupsTruncated { get; init; }

    public IReadOnlyList<NearbyStructure>? NearbyStructures { get; init; }

    public bool? NearbyStructuresTruncated { get; init; }

    public ActiveDialogSummary? ActiveDialog { get; init; }
}
