namespace Talnodor.TopDown.Aldeto;

using System;
using System.Linq;
using BrileTec.Shared.Networking;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Snapshot;

/// <summary>
/// Adds volatile local Player UI to a world snapshot without storing deep world+UI copies.
/// The avatar section is optional so validation can isolate and replace each seat.
/// </summary>
public static class LocalPresentationSnapshot
{
    /// <summary>Returns one seat's Player UI bytes; <paramref name="playerId"/> is never used as an index.</summary>
    public static byte[]? PlayerSection(WorldStateSnapshot snapshot, int playerId)
    {
        // Search the stable avatar identity rather than the snapshot list index.
        foreach (PlayerUiStatePlayerSnapshot candidate in snapshot?.PlayerUiState?.Players ?? [])
        {
            // Matching by PlayerId keeps the right seat even when the snapshot list is reordered
            // or shortened.
            if (candidate.PlayerId == playerId)
            {
                // The section holds only this one seat, so no other seat's UI goes into it.
                return PlayerUiStateSectionSerializer.ToBytes(new PlayerUiStateSnapshot([candidate]));
            }
        }

        // Null when the seat is absent, and also for a null snapshot or one without Player UI.
        return null;
    }

    public static WorldStateSnapshot Capture(HeadlessSimulationCore core, WorldStateSnapshot snapshot)
    {
        // A snapshot that already carries UI is returned unchanged, so capturing twice neither
        // re-reads the core nor rebuilds it.
        if (snapshot.PlayerUiState is not null)
        {
            return snapshot;
        }

        // Resources and cooldowns are read live from the core, so a different tick would pair one
        // tick's world with another tick's UI.
        if (core.CurrentTick != snapshot.Tick)
        {
            throw new InvalidOperationException("UI capture must run on the snapshot's authoritative tick.");
        }

        // Capture Player UI fields into presentation records, not retained PlayerState references.
        var players = snapshot.Players
            .Select(p => core.Context.GetPlayerIfExists(p.PlayerId))
            .Where(p => p is not null)
            .Select(p => CapturePlayer(p!, snapshot.Tick))
            .ToArray();

        // Players the context no longer holds are dropped, so the UI may list fewer players than
        // snapshot.Players.
        return WithPlayerUi(snapshot, new PlayerUiStateSnapshot(players));
    }

    /// <summary>
    /// Only the Player UI section changes; every other cached section is passed through from the
    /// source snapshot.
    /// </summary>
    public static WorldStateSnapshot WithPlayerUi(WorldStateSnapshot snapshot, PlayerUiStateSnapshot state)
        => snapshot.WithCachedWorldData(
            snapshot.ArenaLayout,
            snapshot.GridSnapshot,
            snapshot.MultiArena,
            snapshot.ArenaGridSnapshots,
            snapshot.BuildEnvironment,
            snapshot.HasBuildEnvironmentPayload,
            state,
            snapshot.MarketState,
            snapshot.QuestState,
            snapshot.ShopState,
            snapshot.CraftingState);

    /// <summary>
    /// Remaining cooldowns are measured from tick, which should be the snapshot's tick.
    /// </summary>
    public static PlayerUiStatePlayerSnapshot CapturePlayer(PlayerState player, int tick)
    {
        // Snapshot UI containers by copy: slots and loadout arrays may mutate after the call returns.
        var inventory = new InventorySlot[60];
        // The UI inventory is always 60 slots long, whatever the player holds.
        player.CopyInventoryToUiSlots(inventory);

        var slots = player.SkillLoadout.Slots.ToArray();
        var levels = new int[slots.Length];
        var remaining = new int[slots.Length];
        for (int s = 0; s < slots.Length; s++)
        {
            // A slot id of 0 or below, or a skill without state, leaves level and cooldown at 0.
            if (slots[s] > 0 && player.SkillLoadout.SkillStates.TryGetValue(slots[s], out var state))
            {
                levels[s] = state.Level;
                // Cooldown left in ticks, clamped at zero: CooldownUntilTick 120 gives 20 at tick
                // 100 and 0 at tick 130.
                remaining[s] = Math.Max(0, state.CooldownUntilTick - tick);
            }
        }

        // Next-level experience is 0 at level 0 or below; the aura id is 0 while no aura is
        // active.
        return new PlayerUiStatePlayerSnapshot(
            player.PlayerId,
            player.Progression.ClassId,
            player.Progression.Level,
            player.Progression.Experience,
            player.Progression.Level > 0 ? LevelCurve.GetExperienceForNextLevel(player.Progression.Level) : 0,
            player.Progression.SkillPoints,
            player.Resources.Mana,
            player.Resources.MaxMana,
            player.Resources.Energy,
            player.Resources.MaxEnergy,
            player.Resources.Stamina,
            player.Resources.MaxStamina,
            inventory,
            player.Equipment.ToArray(),
            slots,
            levels,
            remaining,
            player.AuraActive ? player.ActiveAuraSkillId : 0);
    }
}
