using Galtarex.Contracts;
using Galtarex.Match;

namespace Galtarex.Game;

/// <summary>The HUD's words for match values: clocks, phases, refusals, names of classes, units and traps.</summary>
public static class HudText
{
    /// <summary>Ticks as m:ss at the simulation's tick rate; negative counts read 0:00.</summary>
    public static string Clock(int ticks)
    {
        var seconds = Math.Max(0, (ticks + MatchSimulation.TickRate - 1) / MatchSimulation.TickRate);
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    public static string PhaseTitle(MatchPhase phase, int waveIndex, int waveCount, bool isBossWave) => phase switch
    {
        MatchPhase.Lobby => Loc.T("phase.title.lobby"),
        MatchPhase.Briefing => Loc.T("phase.title.prep"),
        // During the countdown the index is still the last wave's (-1 before the first): the title names the next one.
        MatchPhase.Countdown => Loc.T("phase.title.intro", ("wave", waveIndex + 2), ("waves", waveCount)),
        MatchPhase.Fighting => Loc.T(isBossWave ? "phase.title.boss" : "phase.title.wave", ("wave", waveIndex + 1), ("waves", waveCount)),
        MatchPhase.Ready => Loc.T("phase.title.breather"),
        MatchPhase.GameOver => Loc.T("phase.title.result"),
        _ => string.Empty,
    };

    public static string PhaseHint(MatchPhase phase, int readySeats, int readySeatsNeeded) => phase switch
    {
        MatchPhase.Lobby => Loc.T("phase.hint.lobby"),
        MatchPhase.Briefing or MatchPhase.Ready => Loc.T("phase.hint.ready", ("ready", readySeats), ("needed", readySeatsNeeded)),
        MatchPhase.Countdown => Loc.T("phase.hint.intro"),
        MatchPhase.Fighting => Loc.T("phase.hint.wave"),
        _ => string.Empty,
    };

    /// <summary>The newest non-blank banner the match raised, or null.</summary>
    public static string? LatestReadable(IReadOnlyList<string> banners)
    {
        for (var i = banners.Count - 1; i >= 0; i--)
            if (!string.IsNullOrWhiteSpace(banners[i])) return banners[i];
        return null;
    }

    /// <summary>A banner from the match, which is English, in the active language.</summary>
    public static string Banner(string? banner) => string.IsNullOrWhiteSpace(banner) ? string.Empty : Loc.Template(banner);

    public static string Describe(TriggerRejection rejection) => rejection switch
    {
        TriggerRejection.NoSuchTrigger => Loc.T("refusal.noSuchTrigger"),
        TriggerRejection.LiveBudgetExhausted => Loc.T("refusal.liveBudgetExhausted"),
        TriggerRejection.TrapLimitReached => Loc.T("refusal.trapLimitReached"),
        TriggerRejection.MatchFinished => Loc.T("refusal.matchFinished"),
        TriggerRejection.NoSuchPaletteEntry => Loc.T("refusal.noSuchPaletteEntry"),
        TriggerRejection.PlacementOutOfBounds => Loc.T("refusal.placementOutOfBounds"),
        TriggerRejection.PhaseLocked => Loc.T("refusal.phaseLocked"),
        _ => string.Empty,
    };

    public static string Describe(PossessionRejection rejection, int cooldownTicks) => rejection switch
    {
        PossessionRejection.AlreadyPossessing => Loc.T("refusal.alreadyPossessing"),
        PossessionRejection.CoolingDown => Loc.T("refusal.possessCooldown", ("clock", Clock(cooldownTicks))),
        PossessionRejection.BossWaveLocked => Loc.T("refusal.bossWaveLocked"),
        PossessionRejection.NoSuchUnit => Loc.T("refusal.noUnitUnderCursor"),
        _ => string.Empty,
    };

    public static string Possession(int possessedEntityId, int cooldownTicks) =>
        possessedEntityId != 0 ? Loc.T("possession.active", ("unit", possessedEntityId))
        : cooldownTicks > 0 ? Loc.T("possession.cooldown", ("clock", Clock(cooldownTicks)))
        : Loc.T("possession.ready");

    /// <summary>A class id's name: its catalog text when there is one, else the id as it stands.</summary>
    public static string ClassName(string classId) => Named("class." + classId.ToLowerInvariant(), classId);

    public static string Difficulty(string difficulty) => Named("difficulty." + difficulty.ToLowerInvariant(), difficulty);

    /// <summary>A palette entry's name: a unit key or a trap kind.</summary>
    public static string PaletteName(string key, bool trap) => Named((trap ? "trap." : "unit.") + key.ToLowerInvariant(), key);

    private static string Named(string key, string fallback) => Loc.Has(key) ? Loc.T(key) : fallback;
}
