/*
 * Maps trigger and possession rejection codes to short player-facing messages through extension
 * methods, plus a slot message; None yields no text, and any unlisted code falls to a generic
 * refusal.
 */
using Galtarex.Engine;
using Galtarex.Possession;

namespace Galtarex.Match
{
    /// <summary>
    /// The plain-English reason a verb was refused. Pure so the client wording and its tests
    /// share one source of truth.
    /// </summary>
    public static class RejectionText
    {
        /// <summary>
        /// Unlisted values, including integers cast to the enum, reach the discard arm.
        /// </summary>
        public static string Describe(this TriggerRejection rejection) => rejection switch
        {
            TriggerRejection.None => string.Empty,
            TriggerRejection.NoSuchTrigger => "the scenario has no trigger on that slot",
            TriggerRejection.LiveBudgetExhausted => "live budget spent — it refills when the next wave starts",
            TriggerRejection.TrapLimitReached => "trap limit reached — wait for one to fire or expire",
            TriggerRejection.MatchFinished => "the match is over",
            TriggerRejection.NoSuchPaletteEntry => "nothing in that palette slot",
            TriggerRejection.PlacementOutOfBounds => "that point is outside the arena",
            TriggerRejection.PhaseLocked => "not during this phase",
            _ => "that verb was refused",
        };

        /// <summary>
        /// With cooldownTicks at or below zero no count is shown; otherwise integer division floors
        /// whole seconds and the +1 keeps a partial second from reading 0s, so an exact multiple of
        /// TickRate reads one second high.
        /// </summary>
        public static string Describe(this PossessionRejection rejection, int cooldownTicks = 0) => rejection switch
        {
            PossessionRejection.None => string.Empty,
            PossessionRejection.AlreadyPossessing => "already possessing — right-click to release first",
            PossessionRejection.CoolingDown => cooldownTicks > 0
                ? $"possession cools down for {(cooldownTicks / MatchSimulation.TickRate) + 1}s"
                : "possession is cooling down",
            PossessionRejection.BossWaveLocked => "no possession while the boss lives",
            PossessionRejection.NoSuchUnit => "no unit there to possess",
            _ => "that unit cannot be possessed",
        };

        /// <summary>
        /// Zero-based slotIndex is shown one-based: index 0 reads slot 1.
        /// </summary>
        public static string NoSuchSlot(int slotIndex) => $"no trigger on slot {slotIndex + 1}";
    }
}
