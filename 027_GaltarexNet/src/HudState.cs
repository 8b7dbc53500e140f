namespace Galtarex.Net;

/// <summary>
/// One live trap as the HUD shows it.
/// </summary>
public sealed record TrapView
{
    public int Id { get; init; }
    public string Kind { get; init; } = string.Empty;
    public float X { get; init; }
    public float Z { get; init; }

    /// <summary>Tick from which the trap is armed; before it, the trap is still arming.</summary>
    public int ArmedAtTick { get; init; }

    public int ExpiresAtTick { get; init; }
    public float RadiusMeters { get; init; }

    /// <summary>False for a hidden trap: only the master sees it before it fires.</summary>
    public bool Telegraph { get; init; }
}

/// <summary>
/// The match HUD a seat receives (the HudState verb): clock, waves, the lobby, the master's purse
/// and traps, and the seat's own presentation sections.
/// </summary>
public sealed record HudState
{
    public int Tick { get; init; }
    public int WaveIndex { get; init; }
    public int WaveCount { get; init; }
    public string WaveState { get; init; } = string.Empty;
    public string Phase { get; init; } = string.Empty;
    public int PhaseRemainingTicks { get; init; }
    public int PhaseTotalTicks { get; init; }
    public int MatchElapsedTicks { get; init; }
    public bool IsBossWave { get; init; }
    public bool MasterReady { get; init; }
    public int ReadySeats { get; init; }
    public int ReadySeatsNeeded { get; init; }
    public int LobbyStartRemainingTicks { get; init; }
    public int WavesCleared { get; init; }
    public int LiveBossCreatureId { get; init; }
    public int LiveBudget { get; init; }
    public int LiveBudgetMax { get; init; }
    public int MaxLiveTraps { get; init; }
    public IReadOnlyList<TrapView>? Traps { get; init; }
    public string? Banner { get; init; }
    public int PossessedEntityId { get; init; }
    public int PossessionCooldownTicks { get; init; }
    public int MasterUnits { get; init; }
    public int Challengers { get; init; }
    public bool IsFinished { get; init; }
    public string Outcome { get; init; } = string.Empty;
    public string? LobbyState { get; init; }
    public int SeatsSeated { get; init; }
    public int SeatsNeeded { get; init; }
    public int OpenSeats { get; init; }
    public int BotSeats { get; init; }
    public bool UnclaimedBecomeBots { get; init; }

    /// <summary>The pre-start roster; null once the match has started.</summary>
    public IReadOnlyList<LobbySeatView>? LobbySeats { get; init; }

    public IReadOnlyList<PilotedSeatView>? PilotedSeats { get; init; }

    /// <summary>The skill-cast section of the snapshot at <see cref="SkillCastTick"/>; null without casts.</summary>
    public byte[]? SkillCastSection { get; init; }
    public int SkillCastTick { get; init; }

    /// <summary>A challenger's own presentation section of the snapshot at <see cref="PlayerUiTick"/>.</summary>
    public byte[]? PlayerUiSection { get; init; }
    public int PlayerUiTick { get; init; }
}

/// <summary>
/// What a challenger seat may see of the HUD. The purse, trap cap and possession cooldown are the
/// master's alone, and a trap that does not telegraph stays hidden from challengers.
/// </summary>
public static class HudVisibility
{
    public static HudState ForChallenger(HudState truth) => truth with
    {
        LiveBudget = 0,
        LiveBudgetMax = 0,
        MaxLiveTraps = 0,
        PossessionCooldownTicks = 0,
        Traps = truth.Traps?.Where(trap => trap.Telegraph).ToArray(),
    };
}
