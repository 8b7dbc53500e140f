/*
 * Per-frame input handler for the Master seat. Each Loop reads mouse and keyboard state and turns
 * it into one of three things: calls on the IMasterVerbs it was given, writes to shared IMatchView
 * state (cursor, active tool, palette index, drag flag, rejection text), or room navigation. Loop
 * runs a priority chain with early returns: the exit key, then keyboard capture by the HUD
 * inspection panel, lobby start, hotbar verb clicks and replay keys after the match. Live controls
 * follow: triggers, ready, tool and palette stepping, the palette drag gesture, the primary world
 * verb, release, and steering of a possessed unit. A palette drag spans frames through
 * PaletteDragGesture: it is begun on a card press, moved while held, and resolved on release into
 * a drop that is checked locally before spawning or trapping.
 */
using TalvoVia;
using TalvoVia.GameComponents;
using Talnodor.TopDown.Core.Core;
using Talnodor.TopDown.Talnodor.UI;
using Talnodor.TopDown.UI;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Snapshot;
using SFML.Graphics;
using SFML.System;
using SFML.Window;
using Galtarex.Contracts;

namespace Galtarex.Game;

/// <summary>
/// The Master seat's input: cursor, palette, verbs and possession, poured
/// through whichever <see cref="IMasterVerbs"/> was handed over. Most bindings
/// ride <see cref="ControlLegend"/>; Space, Alt, R and M are polled directly.
/// </summary>
public sealed class MasterInput : GameObject
{
    private readonly IMatchView _view;
    private readonly IMasterVerbs _verbs;
    /// <summary>
    /// Set only when the verbs object is a RemoteMatchDirector, and read only to send the lobby
    /// start-match request.
    /// </summary>
    private readonly RemoteMatchDirector? _remote;
    private readonly MatchRooms _rooms;
    private readonly MasterHud? _hud;
    private readonly ControlLegendOverlay? _legend;
    /// <summary>
    /// Radius for Possess clicks; NearestAgent squares it, so 4 m compares against a squared
    /// distance of 16.
    /// </summary>
    private const float PossessPickRadiusMetres = 4f;

    /// <summary>Trigger slots number keys can fire — the shared legend's
    /// trigger chord is the canonical source of that count.</summary>
    public static int BoundTriggerSlots => ControlLegend.Triggers.Keys.Count;
    /// <summary>
    /// Last steer vector sent; Steer is only called when the key axes differ from it, so held keys
    /// are not resent every frame.
    /// </summary>
    private (float X, float Z) _steerSent;
    private readonly PaletteDragGesture _paletteDrag = new();

    public MasterInput(IMatchView view, IMasterVerbs verbs, MatchRooms rooms,
        MasterHud? hud = null, ControlLegendOverlay? legend = null)
        : base("", isActive: false)
    {
        _view = view;
        _verbs = verbs;
        _remote = verbs as RemoteMatchDirector;
        _rooms = rooms;
        _hud = hud;
        _legend = legend;
        Depth = -900;
    }

    public override void Loop()
    {
        // Inspection input is refreshed first, told whether the help legend is open, so its
        // Consumption flags are current for the checks below.
        _hud?.Inspection.UpdateInput(_legend?.IsOpen == true);
        // The cursor is refreshed before any early return, so triggers, placements and picks all
        // use this frame's world point.
        _view.Cursor = WorldView.ToWorld(Engine.MouseWorldPosition);

        // The exit key unwinds one layer per press: an active drag, then the open legend, then a
        // HUD inspection. Only when there is no HUD or Dismiss returns false does it leave the
        // match.
        if (Engine.IsKeyPressed(ControlLegend.ExitMatch.Keys[0]))
        {
            if (_paletteDrag.Active) { CancelPaletteDrag(); return; }
            if (_legend?.IsOpen == true) { _legend.Toggle(); return; }
            if (!(_hud?.Inspection.Dismiss() ?? false))
                _rooms.Navigate(MatchNavigationAction.Leave, _view.Outcome);
            return;
        }

        // While the inspection panel owns the keyboard, any drag is dropped. If a non-zero steer
        // was last sent, a zero steer goes out so a possessed unit does not keep moving on a stale
        // vector.
        if (_hud?.Inspection.Consumption.Keyboard == true)
        {
            CancelPaletteDrag();
            var coast = _steerSent;
            if (coast.X != 0f || coast.Z != 0f) _verbs.Steer(0f, 0f);
            _steerSent = (0f, 0f);
            return;
        }

        // Lobby seat: the Master launches the match.
        if (_remote is { InLobby: true, IsMasterSeat: true } && Engine.IsKeyPressed(ControlLegend.Start.Keys[0]))
            _remote.SendStartMatch();

        // Space fires the HUD's focused verb. While help is open, the keyboard
        // path to the hotbar is frozen.
        if (_legend?.IsOpen != true && Engine.IsKeyPressed(Keyboard.Key.Space)
            && _hud?.FocusedPoint is { } focusedHit)
        {
            // A Space press that lands on a verb consumes the whole frame.
            if (TryDispatchVerbClick(focusedHit)) return;
        }
        // Alt-clicks are excluded here, as they are from the primary verb below.
        if (Engine.IsMouseButtonPressed(ControlLegend.MasterPrimary.MouseButton!.Value)
            && !Engine.IsKeyDown(Keyboard.Key.LAlt) && !Engine.IsKeyDown(Keyboard.Key.RAlt)
            && TryDispatchVerbClick(Engine.MouseUiPosition))
            return;

        // After the match only the replay keys are read. The return also skips steering, so
        // _steerSent is not cleared on this path.
        if (_view.IsFinished)
        {
            // R replays, M replays with the Master seat.
            if (Engine.IsKeyPressed(Keyboard.Key.R))
                _rooms.Navigate(MatchNavigationAction.Replay, _view.Outcome);
            else if (Engine.IsKeyPressed(Keyboard.Key.M))
                _rooms.Navigate(MatchNavigationAction.ReplayAsMaster, _view.Outcome);
            return;
        }

        // Sampled once, before the click handling below uses it.
        var pointerOverHud = _hud?.Inspection.Consumption.Pointer == true;
        if (Engine.IsKeyDown(Keyboard.Key.LAlt) || Engine.IsKeyDown(Keyboard.Key.RAlt))
        {
            if (_paletteDrag.Active) CancelPaletteDrag();
        }
        var slotNames = _view.CreatorSlots;
        // The loop is bounded by both the creator slots and the legend's trigger keys. For
        // example, 5 slots and 4 keys fire only slots 0 to 3. Every trigger aims at the cursor.
        for (var slot = 0; slot < slotNames.Count && slot < BoundTriggerSlots; slot++)
            if (Engine.IsKeyPressed(ControlLegend.Triggers.Keys[slot]))
                _verbs.FireTrigger(slot, _view.Cursor.X, _view.Cursor.Z);

        if (Engine.IsKeyPressed(ControlLegend.Ready.Keys[0]))
            _verbs.SetReady(!_view.MasterReady);

        if (Engine.IsKeyPressed(ControlLegend.Tool.Keys[0]))
            CycleTool();

        // The first palette key steps back and the second steps forward; wrapping happens in
        // StepPaletteSelection.
        if (Engine.IsKeyPressed(ControlLegend.Palette.Keys[0])) StepPaletteSelection(-1);
        else if (Engine.IsKeyPressed(ControlLegend.Palette.Keys[1])) StepPaletteSelection(1);

        // Hit tests use the same responsive layout the HUD is drawn with.
        var layout = ResponsiveHudLayout.ForView(Engine.UiSize, _view);
        var mouseUi = Engine.MouseUiPosition;
        // Wheel up (positive delta) selects the previous card, but only while the mouse is over
        // the palette rail.
        if (layout.PaletteRail.Contains(mouseUi.X, mouseUi.Y) && Engine.WheelDelta != 0f)
            StepPaletteSelection(Engine.WheelDelta > 0f ? -1 : 1);

        // A drag is dropped when this seat is no longer Master, the match is finished, or the
        // phase is Setup or Lobby. These are the same conditions CompletePaletteDrop rejects.
        if (_paletteDrag.Active
            && (!_view.IsMasterSeat || _view.IsFinished || _view.MatchPhase is MatchPhase.Setup or MatchPhase.Lobby))
            CancelPaletteDrag();

        // Records that this frame's Release press cancelled a drag, so the same press is not also
        // sent as a Release verb below.
        var consumedRelease = false;
        if (_paletteDrag.Active && Engine.IsMouseButtonPressed(ControlLegend.Release.MouseButton!.Value))
        {
            consumedRelease = true;
            CancelPaletteDrag();
        }

        if (Engine.IsMouseButtonPressed(ControlLegend.MasterPrimary.MouseButton!.Value))
        {
            // When the pointer is over the HUD, the click proceeds only if the layout also counts
            // the point as UI. In that case the inner check lets it start a palette press and
            // nothing else.
            if (!pointerOverHud || layout.IsOverUi(mouseUi))
            {
                // Order matters: a palette card press is tried first, and the world verb fires
                // only when the click misses both the cards and the UI.
                if (!Engine.IsKeyDown(Keyboard.Key.LAlt) && !Engine.IsKeyDown(Keyboard.Key.RAlt)
                    && !TryBeginPalettePress(layout, mouseUi)
                    && !layout.IsOverUi(mouseUi))
                {
                    ApplyPrimaryVerb();
                }
            }
        }

        // Move reports whether the press has become a drag, and the result is mirrored into the
        // view each held frame.
        if (_paletteDrag.Active && Engine.IsMouseButtonDown(ControlLegend.MasterPrimary.MouseButton!.Value))
            _view.PaletteDragActive = _paletteDrag.Move(mouseUi.X, mouseUi.Y);

        if (_paletteDrag.Active && Engine.IsMouseButtonReleased(ControlLegend.MasterPrimary.MouseButton!.Value))
        {
            // Release is told whether the pointer is over the world rect. The drop it may return
            // is placed at the view cursor, not at the UI point.
            var placement = _paletteDrag.Release(layout.World.Contains(mouseUi.X, mouseUi.Y));
            _view.PaletteDragActive = false;
            if (placement is { } drop)
                CompletePaletteDrop(drop);
        }

        // Cancel a gesture left armed after its button release was missed.
        if (_paletteDrag.Active
            && !Engine.IsMouseButtonDown(ControlLegend.MasterPrimary.MouseButton!.Value)
            && !Engine.IsMouseButtonReleased(ControlLegend.MasterPrimary.MouseButton.Value))
            CancelPaletteDrag();

        // The Release verb fires only when no drag is active and this frame's press did not just
        // cancel one.
        if (!consumedRelease && !_paletteDrag.Active
            && Engine.IsMouseButtonPressed(ControlLegend.Release.MouseButton!.Value))
            _verbs.Release();

        // An entity id of 0 means nothing is possessed. Clearing _steerSent then makes the first
        // input of the next possession go out.
        if (_view.PossessedEntityId != 0) SteerPossessed();
        else _steerSent = (0f, 0f);
    }

    public override void Draw() { }   // this object owns input only

    /// <summary>Fires the verb whose rect in the HUD's verb hits contains the
    /// point; returns whether one fired.</summary>
    private bool TryDispatchVerbClick(Vector2f mouseUi)
    {
        if (_hud is null) return false;
        // The first rect containing the point wins, so the order of VerbHits decides overlaps.
        foreach (var (id, rect) in _hud.VerbHits)
        {
            if (!rect.Contains(mouseUi.X, mouseUi.Y)) continue;
            DispatchVerb(id);
            return true;
        }
        return false;
    }

    /// <summary>Runs the same actions the keyboard bindings run — a verb click
    /// IS its binding's key, pressed through the mouse.</summary>
    private void DispatchVerb(string id)
    {
        switch (id)
        {
            case "tool":           CycleTool(); break;
            case "pick-prev":      StepPaletteSelection(-1); break;
            case "pick-next":      StepPaletteSelection(1); break;
            case "ready":          _verbs.SetReady(!_view.MasterReady); break;
            case "release":        _verbs.Release(); break;
            case "help":           _legend?.Toggle(); break;
            case "leave":          _rooms.Navigate(MatchNavigationAction.Leave, _view.Outcome); break;
            case "replay":         _rooms.Navigate(MatchNavigationAction.Replay, _view.Outcome); break;
            case "replay-master":  _rooms.Navigate(MatchNavigationAction.ReplayAsMaster, _view.Outcome); break;
            default:
                // Trigger ids carry a slot suffix; for example "trigger-2" parses to slot 2 and
                // fires only if it is below both bounds. Malformed or out-of-range ids do nothing.
                if (id.StartsWith("trigger-", System.StringComparison.Ordinal)
                    && int.TryParse(id["trigger-".Length..], out var slot)
                    && slot >= 0 && slot < _view.CreatorSlots.Count && slot < BoundTriggerSlots)
                    _verbs.FireTrigger(slot, _view.Cursor.X, _view.Cursor.Z);
                break;
        }
    }

    private void CycleTool()
    {
        // Tries the next three tool values modulo 3: from value 0 it tries 1, then 2, then 0.
        // Tools with an empty palette are skipped unless the tool is Possess. If a tool is chosen,
        // the selection resets to 0; if none qualifies, the tool stays as it was.
        for (var step = 1; step <= 3; step++)
        {
            var candidate = (MasterTool)(((int)_view.ActiveTool + step) % 3);
            if (PaletteSize(candidate) > 0 || candidate == MasterTool.Possess)
            {
                _view.ActiveTool = candidate;
                _view.SelectedPaletteIndex = 0;
                return;
            }
        }
    }

    private void StepPaletteSelection(int delta)
    {
        var size = PaletteSize(_view.ActiveTool);
        if (size <= 0) return;
        // The double modulo keeps negative steps in range: index 0, delta -1 and size 4 give (-1 %
        // 4 + 4) % 4 = 3.
        _view.SelectedPaletteIndex = ((_view.SelectedPaletteIndex + delta) % size + size) % size;
    }

    /// <summary>
    /// Only Spawn and Trap have palettes; every other tool counts as zero, so stepping does
    /// nothing.
    /// </summary>
    private int PaletteSize(MasterTool tool) => tool switch
    {
        MasterTool.Spawn => _view.SpawnPalette.Count,
        MasterTool.Trap => _view.TrapPalette.Count,
        _ => 0
    };

    private bool TryBeginPalettePress(ResponsiveHudLayout layout, Vector2f mouseUi)
    {
        var size = PaletteSize(_view.ActiveTool);
        // Cards are laid out for the current size and selection. A hit selects that card and arms
        // the drag, but PaletteDragActive stays false until Move reports a drag.
        var cards = layout.PaletteCards(size, _view.SelectedPaletteIndex);
        foreach (var card in cards)
        {
            if (!card.Rect.Contains(mouseUi.X, mouseUi.Y)) continue;
            _view.SelectedPaletteIndex = card.Index;
            _paletteDrag.Begin(card.Index, _view.ActiveTool, mouseUi.X, mouseUi.Y);
            _view.PaletteDragActive = false;
            return true;
        }
        return false;
    }

    private void ApplyPrimaryVerb()
    {
        switch (_view.ActiveTool)
        {
            case MasterTool.Spawn:
                _verbs.SpawnUnit(_view.SelectedPaletteIndex, _view.Cursor.X, _view.Cursor.Z);
                break;
            case MasterTool.Trap:
                _verbs.PlaceTrap(_view.SelectedPaletteIndex, _view.Cursor.X, _view.Cursor.Z);
                break;
            default:
            {
                // Picks team 1 within the 4 m radius. A result of 0 sets the rejection text
                // instead of calling Possess.
                var nearest = NearestAgent(teamId: 1, _view.Cursor.X, _view.Cursor.Z, PossessPickRadiusMetres);
                if (nearest == 0) _view.LastRejection = "no unit under the cursor";
                else _verbs.Possess(nearest);
                break;
            }
        }
    }

    private void CompletePaletteDrop(PaletteDrop placement)
    {
        // Checks run in order and the first failure stops the drop: the seat and phase gate, the
        // cursor inside the arena with no margin, cost against LiveBudget, then the trap cap. A
        // cap of 0 imposes no trap limit.
        if (!_view.IsMasterSeat || _view.IsFinished || _view.MatchPhase is MatchPhase.Setup or MatchPhase.Lobby) return;
        if (!_view.Arena.Contains(_view.Cursor.X, _view.Cursor.Z, margin: 0f))
        {
            _view.LastRejection = "that spot is outside the arena";
            return;
        }
        var placementCost = placement.Tool == MasterTool.Spawn
            ? Cost(_view.SpawnPaletteCosts, placement.Index)
            : Cost(_view.TrapPaletteCosts, placement.Index);
        if (placementCost > _view.LiveBudget)
        {
            _view.LastRejection = "not enough live budget for that placement";
            return;
        }
        if (placement.Tool == MasterTool.Trap && _view.MaxLiveTraps > 0 && _view.Traps.Count >= _view.MaxLiveTraps)
        {
            _view.LastRejection = "the live trap cap is already full";
            return;
        }
        if (placement.Tool == MasterTool.Spawn)
            _verbs.SpawnUnit(placement.Index, _view.Cursor.X, _view.Cursor.Z);
        else if (placement.Tool == MasterTool.Trap)
            _verbs.PlaceTrap(placement.Index, _view.Cursor.X, _view.Cursor.Z);
    }

    /// <summary>
    /// An out-of-range index costs 0, so it always passes the budget check.
    /// </summary>
    private static int Cost(IReadOnlyList<int> costs, int index)
        => index >= 0 && index < costs.Count ? costs[index] : 0;

    private void CancelPaletteDrag()
    {
        _paletteDrag.Cancel();
        _view.PaletteDragActive = false;
    }

    private void SteerPossessed()
    {
        var keys = ControlLegend.Move.Keys;
        // East is key 3 minus key 1 and north is key 2 minus key 0, so opposite keys cancel to 0.
        // For example, with only keys[3] down the result is (1, 0).
        var east = (Engine.IsKeyDown(keys[3]) ? 1f : 0f) - (Engine.IsKeyDown(keys[1]) ? 1f : 0f);
        var north = (Engine.IsKeyDown(keys[2]) ? 1f : 0f) - (Engine.IsKeyDown(keys[0]) ? 1f : 0f);
        if (east != _steerSent.X || north != _steerSent.Z)
        {
            _steerSent = (east, north);
            _verbs.Steer(east, north);
        }

        // Attacks the team-0 agent nearest the possessed unit, with no radius limit; nothing is
        // sent when none is found.
        if (Engine.IsKeyPressed(ControlLegend.MasterAttack.Keys[0]))
        {
            var challenger = NearestChallengerToPossessed();
            if (challenger != 0) _verbs.AttackNow(challenger);
        }
    }

    private int NearestChallengerToPossessed()
    {
        var snap = _view.Snapshot;
        if (snap is null) return 0;
        // Looks up the possessed agent's position in the snapshot. The result is 0 when there is
        // no snapshot or the agent is absent.
        foreach (var agent in snap.Agents)
            if (agent.EntityId == _view.PossessedEntityId)
                return NearestAgent(teamId: 0, agent.X, agent.Z);
        return 0;
    }

    /// <summary>Nearest live agent on a team inside the arena, optionally
    /// within a radius; 0 when there is none.</summary>
    private int NearestAgent(int teamId, float x, float z, float maxMetres = 0f)
    {
        var snap = _view.Snapshot;
        if (snap is null) return 0;
        var best = 0;
        // A maxMetres of 0 or less means no radius, since bestSq starts at float.MaxValue. Because
        // the comparison is strict, an agent exactly on the radius is excluded and the first of
        // two equally near agents wins.
        var bestSq = maxMetres > 0f ? maxMetres * maxMetres : float.MaxValue;
        foreach (var agent in snap.Agents)
        {
            if (!agent.IsAlive) continue;
            if (agent.TeamId != teamId) continue;
            // Only agents inside the arena, tested with a margin of 6, are considered.
            if (!_view.Arena.Contains(agent.X, agent.Z, margin: 6f)) continue;
            var dx = agent.X - x;
            var dz = agent.Z - z;
            var distSq = dx * dx + dz * dz;
            if (distSq < bestSq) { bestSq = distSq; best = agent.EntityId; }
        }
        return best;
    }
}
