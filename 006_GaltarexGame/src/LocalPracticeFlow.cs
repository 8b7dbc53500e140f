using Galtarex.Contracts;

namespace Galtarex.Game;

/// <summary>The player-facing states of a local practice run, distinct from the authority's own tick phases.</summary>
public enum LocalPracticeState
{
    WaitingForStart,
    Running,
    /// <summary>A pause is requested and takes effect after the current tick.</summary>
    PausePending,
    Paused,
    /// <summary>Guided practice holds until the learner is ready.</summary>
    WaitingForReady,
    Finished,

    // The callers' names for the state before the start.
    Briefing = WaitingForStart,
    NotStarted = WaitingForStart,
    Idle = WaitingForStart,
    Arming = WaitingForStart,
}

/// <summary>
/// Local-only start, pause, ready, held-input and finished policy.
/// </summary>
public sealed class LocalPracticeFlow
{
    private float? _lastWallSeconds;
    /// <summary>
    /// Time is only added when both this sample and the previous one were running. The first sample
    /// after a hold just sets the base.
    /// </summary>
    private bool _clockWasRunning;
    private bool _resumeAfterHelp;

    public LocalPracticeState State { get; private set; } = LocalPracticeState.WaitingForStart;

    /// <summary>An interactive run waits for <see cref="Start"/>; any other is running from the first tick.</summary>
    public LocalPracticeFlow(bool interactive, bool guided)
    {
        Guided = guided;
        if (!interactive)
        {
            State = LocalPracticeState.Running;
        }
    }

    /// <summary>Guided practice holds at each wave's start.</summary>
    public bool Guided { get; }

    /// <summary>Gameplay input stays frozen until the keys that could select or pause are released.</summary>
    public bool NeedsInputRelease { get; private set; }

    /// <summary>
    /// PausePending is not frozen: the current tick still runs before the pause takes effect.
    /// </summary>
    public bool Frozen => State is LocalPracticeState.WaitingForStart or LocalPracticeState.Paused or LocalPracticeState.WaitingForReady or LocalPracticeState.Finished;

    public bool CanStep => State is LocalPracticeState.Running or LocalPracticeState.PausePending;

    /// <summary>Seconds on the presentation clock, advanced only while the run is not held.</summary>
    public float PresentationSeconds { get; private set; }

    public bool Start()
    {
        if (State != LocalPracticeState.WaitingForStart)
        {
            return false;
        }

        State = LocalPracticeState.Running;
        // Cleared so time spent waiting is never added on the first sample.
        _clockWasRunning = false;
        // Keys still held from pressing start must be let go before they count as gameplay.
        NeedsInputRelease = true;
        return true;
    }

    public bool RequestPause()
    {
        if (State != LocalPracticeState.Running)
        {
            return false;
        }

        State = LocalPracticeState.PausePending;
        NeedsInputRelease = true;
        return true;
    }

    public bool Resume()
    {
        // Resuming from PausePending cancels the pause before it takes effect.
        if (State is not LocalPracticeState.Paused and not LocalPracticeState.PausePending)
        {
            return false;
        }

        State = LocalPracticeState.Running;
        _clockWasRunning = false;
        NeedsInputRelease = true;
        return true;
    }

    public bool Ready()
    {
        if (State != LocalPracticeState.WaitingForReady)
        {
            return false;
        }

        State = LocalPracticeState.Running;
        _clockWasRunning = false;
        NeedsInputRelease = true;
        return true;
    }

    /// <summary>Applies one authority result. Guided practice always holds at a wave's start.</summary>
    public void AfterTick(MatchPhase phase, bool finished)
    {
        if (finished)
        {
            // Finishing overrides both the guided hold and a pending pause.
            State = LocalPracticeState.Finished;
        }
        else if (Guided && phase is MatchPhase.Briefing or MatchPhase.Ready)
        {
            State = LocalPracticeState.WaitingForReady;
        }
        else if (State == LocalPracticeState.PausePending)
        {
            // A guided hold takes precedence, so a pending pause is dropped when the wave holds
            // for ready.
            State = LocalPracticeState.Paused;
        }

        // Entering a frozen state stops the clock until the next sample.
        if (Frozen)
        {
            _clockWasRunning = false;
        }
    }

    public bool AcceptGameplayInput(bool controlsReleased)
    {
        if (State != LocalPracticeState.Running)
        {
            return false;
        }

        if (!NeedsInputRelease)
        {
            return true;
        }

        if (controlsReleased)
        {
            // The call that sees the release still rejects input. Input is accepted from the next
            // call.
            NeedsInputRelease = false;
        }

        return false;
    }

    /// <summary>
    /// A run that is actually playing pauses while help is open and resumes when it closes. A run that was already
    /// held for its own reason (ready, finished) is left exactly as it was.
    /// </summary>
    public void HelpChanged(bool open)
    {
        if (open)
        {
            // A run in any other state is not resumed when help closes.
            _resumeAfterHelp = State == LocalPracticeState.Running;
            if (_resumeAfterHelp)
            {
                RequestPause();
            }
        }
        else if (_resumeAfterHelp)
        {
            // Resume does nothing if the run has since finished or is waiting for ready.
            Resume();
            _resumeAfterHelp = false;
        }
    }

    /// <summary>
    /// Samples the wall clock and advances the presentation clock by the elapsed time while the run is playing or
    /// finished. Non-finite samples are ignored.
    /// </summary>
    public float SampleClock(float wallSeconds)
    {
        if (!float.IsFinite(wallSeconds))
        {
            return PresentationSeconds;
        }

        // A finished run keeps its clock moving.
        bool running = !Frozen || State == LocalPracticeState.Finished;
        if (_lastWallSeconds is { } previous && _clockWasRunning && running)
        {
            // A wall clock that steps backwards adds nothing. Example: samples at 10.0 and 10.25
            // add 0.25.
            PresentationSeconds += Math.Max(0f, wallSeconds - previous);
        }

        _lastWallSeconds = wallSeconds;
        _clockWasRunning = running;
        return PresentationSeconds;
    }
}
