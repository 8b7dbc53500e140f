/*
 * Each frame, Loop reads keyboard and mouse state and turns it into match navigation, practice or
 * lobby calls, or gameplay input for this seat. A chain of early returns sets the priority: exit,
 * pause and practice keys first, then the help overlay, the inspection panel, lobby start, HUD
 * verb clicks and the finished-match keys, and movement last. Gameplay input goes through a
 * CharacterInputController, which hands its actions to Dispatch, and Dispatch forwards them to the
 * verbs interface. Two fields carry state between frames: the ready toggle and the timeline epoch
 * last seen.
 */
using Talnodor.TopDown.Talnodor;
using Talnodor.TopDown.Core;
using TalvoVia;
using Galtarex.Contracts;
using BrileTec.Simulation.Snapshot;
using Talnodor.TopDown.Talnodor.UI;
using CombatCore.Attacks;
using BrileTec.Simulation.Combat;
using SFML.System;
using SFML.Graphics;
using SFML.Window;

namespace Galtarex.Game;

/// <summary>
/// Gathers the local player's input and sends it through the challenger
/// verbs. Also handles leaving, pausing, practice, lobby start, ready and
/// replay keys.
/// </summary>
public sealed class ChallengerInputReader : GameObject
{
    private readonly IMatchView _view;
    private readonly IChallengerVerbs _verbs;
    private readonly MatchRooms _rooms;
    private readonly MasterHud? _hud;
    private readonly ControlLegendOverlay? _legend;
    private readonly CharacterInputController _input;
    /// <summary>
    /// Local copy of the ready flag last sent through SetReady. Each press flips it, and it is
    /// cleared whenever the match phase is neither Lobby nor GameOver.
    /// </summary>
    private bool _ready;
    /// <summary>Timeline epoch the queue was last cleared for.</summary>
    private long _inputEpoch = -1;

    public ChallengerInputReader(IMatchView view, IChallengerVerbs verbs,
        MatchRooms rooms, MasterHud? hud = null, ControlLegendOverlay? legend = null)
        : base("", false)
    {
        _view = view;
        _verbs = verbs;
        _rooms = rooms;
        _hud = hud;
        _legend = legend;
        // Actions produced by the controller arrive at Dispatch, and the bow wrapper calls
        // SeatIsDrawingBow to learn whether this seat is currently drawing.
        _input = new CharacterInputController(
            new DelegateCommandSink<PlayerAction>(Dispatch),
            5,
            new BowDrawInput(new LayoutCharacterInput(), SeatIsDrawingBow, BowDrawInput.HalfStrikeReaim),
            null);
        Depth = -900;
    }

    /// <summary>
    /// True when this seat is alive, in bow stance and in the active attack
    /// phase, as read off the latest snapshot.
    /// </summary>
    private bool SeatIsDrawingBow()
    {
        var snapshot = _view.Snapshot;
        if (snapshot is null) return false;

        // The first player whose id matches the seat decides the result; if no player matches, the
        // result is false.
        foreach (var player in snapshot.Players)
            if (player.PlayerId == _view.SeatId)
                return player.IsAlive
                    && player.WeaponStance == WeaponStance.Bow
                    && player.CurrentAttackPhase == AttackPhase.Active;

        return false;
    }

    public override void Loop()
    {
        // Runs before any early return, so the inspection panel gets input on every frame and is
        // told whether the legend is open.
        _hud?.Inspection.UpdateInput(_legend?.IsOpen == true);
        _view.Cursor = WorldView.ToWorld(Engine.MouseWorldPosition);

        // The exit key closes the legend first, otherwise it dismisses the inspection panel, and
        // it leaves the match only when neither was open. The return stops the same press from
        // reaching gameplay.
        if (Engine.IsKeyPressed(ControlLegend.ExitMatch.Keys[0]))
        {
            if (_legend is { IsOpen: true }) _legend.Toggle();
            else if (!(_hud?.Inspection.Dismiss() ?? false)) _rooms.Navigate(MatchNavigationAction.Leave, _view.Outcome);
            return;
        }

        if (_view is MatchDirector local)
        {
            if (Engine.IsKeyPressed(Keyboard.Key.P) && _legend is not { IsOpen: true })
            {
                local.TogglePause();
                // Stopping the actions here keeps held movement or attacks from carrying across
                // the pause.
                _input.Actions.Stop();
                return;
            }
            // While practice is frozen, Enter always advances it, but R works only in
            // WaitingForReady; with the legend open the press falls through to the checks below.
            if (local.Practice.Frozen
                && (Engine.IsKeyPressed(Keyboard.Key.Enter)
                    || (local.Practice.State == LocalPracticeState.WaitingForReady && Engine.IsKeyPressed(Keyboard.Key.R))))
            {
                if (_legend is not { IsOpen: true }) { DispatchPractice(local); return; }
            }
        }

        if (_legend is { IsOpen: true })
        {
            _input.Actions.Stop();
            return;
        }

        // When the timeline epoch changes, queued actions are reset once and the new epoch is
        // recorded.
        if (_inputEpoch != _view.Timeline.Epoch)
        {
            _input.Actions.Reset();
            _inputEpoch = _view.Timeline.Epoch;
        }

        if (_hud?.Inspection.Consumption.Keyboard == true)
        {
            _input.Actions.Stop();
            return;
        }

        // A negative seat id ends the frame before lobby, verb, replay, ready and movement
        // handling.
        if (_view.SeatId < 0) return;

        if (_view is RemoteMatchDirector remoteLobby && remoteLobby.InLobby
            && remoteLobby.CanStartMatch && Engine.IsKeyPressed(ControlLegend.Start.Keys[0]))
        {
            remoteLobby.SendStartMatch();
            return;
        }

        // Space activates the HUD's focused point as if it were clicked, and the frame ends only
        // if that point hit a verb.
        if (_legend is not { IsOpen: true } && Engine.IsKeyPressed(Keyboard.Key.Space)
            && _hud?.FocusedPoint is { } focusedPoint && TryDispatchVerbClick(focusedPoint)) return;

        var uiPointerConsumed = false;
        if (Engine.IsMouseButtonPressed(ControlLegend.ChallengerPrimary.MouseButton!.Value))
        {
            var click = Engine.MouseUiPosition;
            // Holding Alt skips verb dispatch. The click still counts as consumed if it lands over
            // the HUD layout or the action bar, and it is then passed to the controller as
            // pointer-consumed so gameplay ignores it.
            uiPointerConsumed = (!Engine.IsKeyDown(Keyboard.Key.LAlt) && !Engine.IsKeyDown(Keyboard.Key.RAlt) && TryDispatchVerbClick(click))
                || ResponsiveHudLayout.ForView(Engine.UiSize, _view).IsOverUi(click)
                || (_hud?.IsActionBarUi(click) ?? false);
        }

        // Once finished, R asks for a replay and M for a replay as master; movement stops in
        // either case.
        if (_view.IsFinished)
        {
            _input.Actions.Stop();
            if (Engine.IsKeyPressed(Keyboard.Key.R))
                _rooms.Navigate(MatchNavigationAction.Replay, _view.Outcome);
            else if (Engine.IsKeyPressed(Keyboard.Key.M))
                _rooms.Navigate(MatchNavigationAction.ReplayAsMaster, _view.Outcome);
            return;
        }

        // In a local game, gameplay input is also gated by practice, which is told whether all
        // practice controls are released. When input is refused, actions stop and ready is
        // cleared.
        if ((_legend is not { IsOpen: true }) && (_view is not MatchDirector localGame || localGame.Practice.AcceptGameplayInput(PracticeControlsReleased())))
        {
            // With no snapshot or no matching seat, the position falls back to (0, 0) and the seat
            // is treated as not alive.
            var seat = _view.Snapshot?.Players.FirstOrDefault(p => p.PlayerId == _view.SeatId);
            _input.Update(Engine,
                new Vector2f(seat?.X ?? 0f, seat?.Y ?? 0f),
                seat?.IsAlive == true,
                _hud?.Inspection.Consumption.Pointer == true || uiPointerConsumed,
                false);
        }
        else { _input.Actions.Stop(); _ready = false; return; }

        if (_view.MatchPhase is not MatchPhase.Lobby and not MatchPhase.GameOver)
            _ready = false;

        if (Engine.IsKeyPressed(ControlLegend.Ready.Keys[0]))
        {
            _ready = !_ready;
            _verbs.SetReady(_ready);
        }
    }

    /// <summary>
    /// True only when neither mouse button is held and no move, cast or Space key is down.
    /// </summary>
    private bool PracticeControlsReleased()
        => !Engine.IsMouseButtonDown(Mouse.Button.Left) && !Engine.IsMouseButtonDown(Mouse.Button.Right)
           && !ControlLegend.Move.Keys.Concat(ControlLegend.Cast.Keys).Append(Keyboard.Key.Space).Any(Engine.IsKeyDown);

    private static void DispatchPractice(MatchDirector local)
    {
        // NotStarted starts practice, WaitingForReady marks ready, and any other state resumes.
        if (local.Practice.State == LocalPracticeState.NotStarted) local.StartPractice();
        else if (local.Practice.State == LocalPracticeState.WaitingForReady) local.SetReady(true);
        else local.Practice.Resume();
    }

    /// <summary>
    /// The first rectangle containing the point wins. The method returns true even for an unknown
    /// verb, or when the verb's condition fails, so the click is still consumed.
    /// </summary>
    private bool TryDispatchVerbClick(Vector2f mouseUi)
    {
        if (_hud == null) return false;
        foreach (var (verb, rect) in _hud.VerbHits)
        {
            if (!rect.Contains(mouseUi.X, mouseUi.Y)) continue;
            switch (verb)
            {
                case "start-match":
                    if (_view is RemoteMatchDirector r && r.InLobby && r.CanStartMatch) r.SendStartMatch();
                    break;
                case "practice-start":
                case "practice-ready":
                case "practice-resume":
                    if (_view is MatchDirector local) DispatchPractice(local);
                    break;
                case "pause":
                    if (_view is MatchDirector paused) paused.TogglePause();
                    break;
                case "ready":
                    // Same clear-then-toggle as the ready key in Loop: outside Lobby or GameOver
                    // the result is always true.
                    if (_view.MatchPhase is not MatchPhase.Lobby and not MatchPhase.GameOver)
                        _ready = false;
                    _ready = !_ready;
                    _verbs.SetReady(_ready);
                    break;
                case "help":
                    _legend?.Toggle();
                    break;
                case "leave":
                    _rooms.Navigate(MatchNavigationAction.Leave, _view.Outcome);
                    break;
                case "replay":
                    _rooms.Navigate(MatchNavigationAction.Replay, _view.Outcome);
                    break;
                case "replay-master":
                    _rooms.Navigate(MatchNavigationAction.ReplayAsMaster, _view.Outcome);
                    break;
            }
            return true;
        }
        return false;
    }

    private void Dispatch(PlayerAction action)
    {
        // Motion and skill actions are forwarded, with motion flags cast to the network flag type.
        // Other action types are dropped.
        switch (action)
        {
            case PlayerMotion motion:
                _verbs.SendChallengerInput(motion.Movement.X, motion.Movement.Y,
                    (Galtarex.Net.ChallengerInputFlags)motion.Flags, motion.Aim.X, motion.Aim.Y);
                break;
            case PlayerSkill cast:
                _verbs.SendCastSkill(cast.Slot, cast.Target.X, cast.Target.Y);
                break;
        }
    }

    public override void Draw() { }
}
