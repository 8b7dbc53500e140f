/*
 * Turns local keyboard and mouse into challenger commands each frame. A CharacterInputController
 * polls movement, run, jump and cast keys and passes actions to a sink, which forwards motion as
 * input messages and skills as casts. Loop checks in a fixed order: exit, epoch reset, inspection
 * keyboard capture, seat, verb hits, post-match navigation, then movement and ready. Verb hit
 * targets come from the HUD and map string ids to ready, help, leave and replay.
 */
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Talnodor;
using Talnodor.TopDown.Talnodor.UI;
using TalvoVia;
using BrileTec.Simulation.Snapshot;
using SFML.System;
using SFML.Window;
using Galtarex.Contracts;

namespace Galtarex.Game;

/// <summary>Challenger input: polled movement and skill keys through a CharacterInputController, plus the
/// room's verbs (ready / replay / leave); the actions reset whenever the timeline epoch changes and stop once
/// the match is finished.</summary>
public sealed class ChallengerInputReader : GameObject
{
    private readonly IMatchView _view;
    private readonly IChallengerVerbs _verbs;
    private readonly MatchRooms _rooms;
    private readonly MasterHud _hud;
    private readonly ControlLegendOverlay _legend;
    private readonly CharacterInputController _input;
    /// <summary>
    /// Local copy of the value last sent with SetReady. It is cleared outside Countdown and Match,
    /// so the next toggle sends true.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Starting at -1 forces an action reset on the first Loop.
    /// </summary>
    private long _inputEpoch = -1;

    public ChallengerInputReader(IMatchView view, IChallengerVerbs verbs, MatchRooms rooms,
        MasterHud hud = null, ControlLegendOverlay legend = null) : base("", pauseable: false)
    {
        _view = view;
        _verbs = verbs;
        _rooms = rooms;
        _hud = hud;
        _legend = legend;
        // Only the first four cast keys are bound, matching skillSlots: 4. The first run key is
        // the run binding, and any further run keys are passed as the final list.
        _input = new CharacterInputController(
            new DelegateCommandSink<PlayerAction>(action =>
            {
                // Motion sends movement, flags and aim, and skills send slot and target; any other
                // action type is dropped.
                if (action is PlayerMotion motion)
                    _verbs.SendChallengerInput(motion.Movement.X, motion.Movement.Y, motion.Flags, motion.Aim.X, motion.Aim.Y);
                else if (action is PlayerSkill skill)
                    _verbs.SendCastSkill(skill.Slot, skill.Target.X, skill.Target.Y);
            }),
            skillSlots: 4,
            new DefaultCharacterInput(new InputBindings(
                ControlLegend.Move.Keys[0], ControlLegend.Move.Keys[1], ControlLegend.Move.Keys[2], ControlLegend.Move.Keys[3],
                ControlLegend.Run.Keys[0], ControlLegend.Jump.Keys[0],
                [.. ControlLegend.Cast.Keys.Take(4)], [.. ControlLegend.Run.Keys.Skip(1)])));
        Depth = -900;
    }

    public override void Loop()
    {
        // Runs first so the inspection's consumption flags checked below reflect this frame and
        // whether the legend is open.
        _hud?.Inspection.UpdateInput(_legend?.IsOpen == true);
        _view.Cursor = WorldView.ToWorld(Engine.MouseWorldPosition);
        // Exit closes the legend first, then the inspection, and leaves the match only when
        // neither was open; the frame ends in every case.
        if (Engine.IsKeyPressed(ControlLegend.ExitMatch.Keys[0]))
        {
            if (_legend?.IsOpen == true)
                _legend.Toggle();
            else if (_hud?.Inspection.Dismiss() != true)
                _rooms.Navigate(MatchNavigationAction.Leave, _view.Outcome);
            return;
        }
        // A new timeline epoch resets the controller's actions once, tracked through _inputEpoch.
        if (_inputEpoch != _view.Timeline.Epoch)
        {
            _input.Actions.Reset();
            _inputEpoch = _view.Timeline.Epoch;
        }
        // While inspection owns the keyboard, actions stop and nothing else runs, including verbs
        // and ready.
        if (_hud?.Inspection.Consumption.Keyboard == true)
        {
            _input.Actions.Stop();
            return;
        }
        // A negative seat id means no seat, so no verbs, movement or ready are handled.
        if (_view.SeatId < 0) return;
        // Space dispatches the verb under the HUD's focused point unless the legend is open, and a
        // hit ends the frame.
        if (_legend?.IsOpen != true && Engine.IsKeyPressed(Keyboard.Key.Space) && _hud?.FocusedPoint is { } focused && TryDispatchVerbClick(focused))
            return;
        var verbClick = false;
        if (Engine.IsMouseButtonPressed(ControlLegend.ChallengerPrimary.MouseButton!.Value))
        {
            // Unless Alt is held, a click on a verb hit target is dispatched here; that click, or any click
            // over UI, is consumed so it does not also walk or target the mannequin.
            var mouseUi = Engine.MouseUiPosition;
            verbClick = (!Engine.IsKeyDown(Keyboard.Key.LAlt) && !Engine.IsKeyDown(Keyboard.Key.RAlt)
                         && TryDispatchVerbClick(mouseUi))
                        || ResponsiveHudLayout.For(Engine.UiSize, showSkillPanel: false).IsOverUi(mouseUi)
                        || _hud?.IsActionBarUi(mouseUi) == true;
        }
        // Runs after the click check, so verb clicks still work after the match. Only R and M
        // navigate here, and Loop returns before movement and ready.
        if (_view.IsFinished)
        {
            _input.Actions.Stop(); // post-match movement must not leak onto the replay map
            if (Engine.IsKeyPressed(Keyboard.Key.R))
                _rooms.Navigate(MatchNavigationAction.Replay, _view.Outcome);
            else if (Engine.IsKeyPressed(Keyboard.Key.M))
                _rooms.Navigate(MatchNavigationAction.ReplayAsMaster, _view.Outcome);
            return;
        }
        var snapshot = _view.Snapshot;
        // A missing player gives the origin as position and not-alive.
        var player = snapshot?.Players.FirstOrDefault(p => p.PlayerId == _view.SeatId);
        // The pointer is reported as consumed when inspection claims it or this frame's click hit
        // a verb or UI.
        _input.Update(Engine, new Vector2f(player?.X ?? 0f, player?.Y ?? 0f), player?.IsAlive == true,
            _hud?.Inspection.Consumption.Pointer == true || verbClick);
        if (_view.MatchPhase is not (MatchPhase.Countdown or MatchPhase.Match))
            _ready = false;
        // Each press flips the flag and sends the new value.
        if (Engine.IsKeyPressed(ControlLegend.Ready.Keys[0]))
        {
            _ready = !_ready;
            _verbs.SetReady(_ready);
        }
    }

    public override void Draw()
    {
    }

    // Applies the verb hit target under the given UI point; Space uses the HUD's focused point for the same
    // dispatch. False only when no verb target is hit.
    private bool TryDispatchVerbClick(Vector2f mouseUi)
    {
        // With no HUD there are no targets. The first rect containing the point wins and returns
        // true even if its id matches no case.
        if (_hud is null) return false;
        foreach (var (id, rect) in _hud.VerbHits)
        {
            if (!rect.Contains(mouseUi.X, mouseUi.Y)) continue;
            switch (id)
            {
                // Mirrors the ready key: cleared outside Countdown and Match, then toggled and
                // sent.
                case "ready": if (_view.MatchPhase is not (MatchPhase.Countdown or MatchPhase.Match)) _ready = false; _ready = !_ready; _verbs.SetReady(_ready); break;
                case "help":
                    _legend?.Toggle();
                    break;
                case "leave": _rooms.Navigate(MatchNavigationAction.Leave, _view.Outcome); break;
                case "replay": _rooms.Navigate(MatchNavigationAction.Replay, _view.Outcome); break;
                case "replay-master": _rooms.Navigate(MatchNavigationAction.ReplayAsMaster, _view.Outcome); break;
            }
            return true;
        }
        return false;
    }
}
