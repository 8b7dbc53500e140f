using TalvoVia;

namespace Galtarex.Game;

/// <summary>
/// Fires once when a predicate over the live match first holds, logs the event,
/// and exits after a grace period so the last frame reaches the capture — the
/// frontend's player-initiated shots ride the production action path end to end.
/// </summary>
public sealed class SmokeShotTrigger : GameObject
{
    private readonly string name;
    private readonly Func<bool> happened;
    private readonly float secondsAfter;
    private readonly string path;
    private bool _fired;

    public SmokeShotTrigger(string name, Func<bool> happened, float secondsAfter, string path)
        : base("", serializable: false)
    {
        this.name = name;
        this.happened = happened;
        this.secondsAfter = secondsAfter;
        this.path = path;
    }

    public override void Loop()
    {
        // Once fired, the predicate is no longer evaluated, so the exit is scheduled only once.
        if (_fired || !happened())
        {
            return;
        }

        _fired = true;
        // Invariant formatting keeps the log line culture-independent. Example: 1.5 prints as
        // "after=1.500s".
        Console.WriteLine(FormattableString.Invariant($"SMOKESHOT event={name} after={secondsAfter:F3}s"));
        Engine.ExitAfter(secondsAfter, path);
    }

    public override void Draw()
    {
    }
}

/// <summary>Walks the local practice lifecycle to its ready gate for a captured smoke.</summary>
public sealed class SmokePracticeStarter : GameObject
{
    private readonly MatchDirector director;

    public SmokePracticeStarter(MatchDirector director) : base("", serializable: false)
        => this.director = director;

    public override void Loop()
    {
        // Polled every frame: practice starts from Idle, and ready is sent once WaitingForReady is
        // reached. Nothing is done in any other state.
        if (director.Practice.State == LocalPracticeState.Idle)
        {
            director.StartPractice();
        }
        else if (director.Practice.State == LocalPracticeState.WaitingForReady)
        {
            director.SetReady(true);
        }
    }

    public override void Draw()
    {
    }
}

/// <summary>
/// From practice, advance to the match navigation boundary after a short soak so the local
/// return payload can be smoked without manual input or waiting out a full match.
/// </summary>
public sealed class SmokeLeaveTrigger : GameObject
{
    private readonly MatchRooms rooms;
    private readonly IMatchView view;
    private readonly float seconds;
    private float _elapsed;
    private bool _left;

    public SmokeLeaveTrigger(MatchRooms rooms, IMatchView view, float seconds) : base("", serializable: false)
    {
        this.rooms = rooms;
        this.view = view;
        this.seconds = seconds;
    }

    public override void Loop()
    {
        if (_left)
        {
            return;
        }

        // Elapsed accumulates frame deltas, so it can pass the threshold by up to one frame. The
        // log shows the actual value.
        _elapsed += Engine.DeltaSeconds;
        if (_elapsed < seconds)
        {
            return;
        }

        // Set before navigating so later frames never navigate again.
        _left = true;
        Console.WriteLine(FormattableString.Invariant($"SMOKELEAVE after={_elapsed:F2}s"));
        rooms.Navigate(MatchNavigationAction.Leave, view.Outcome);
    }

    public override void Draw()
    {
    }
}
