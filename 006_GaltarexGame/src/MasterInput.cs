using TalvoVia;
using Galtarex.Contracts;
using Talnodor.TopDown.Talnodor.UI;
using Talnodor.TopDown.UI;
using BrileTec.Simulation;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Snapshot;
using SFML.Graphics;
using SFML.System;
using SFML.Window;

namespace Galtarex.Game;

/// <summary>
/// Turns the master's mouse and keyboard into verbs once per frame. Order matters: each early
/// return lets a higher-priority owner (drag, legend, pause, focused control) take the input before
/// world verbs see it.
/// </summary>
public sealed class MasterInput : GameObject
{
    /// <summary>
    /// Trigger slots beyond the bound key count can never be fired from the keyboard or a HUD id.
    /// </summary>
    public static int BoundTriggerSlots => ControlLegend.Triggers.Keys.Count;

    readonly IMatchView _view;
    readonly IMasterVerbs _verbs;
    readonly RemoteMatchDirector? _remote;
    readonly MatchRooms _rooms;
    readonly MasterHud? _hud;
    readonly ControlLegendOverlay? _legend;

    // What the master last gave their creature as direction, so we only send a verb when it changes.
    (float X, float Z) _steerSent;

    // Wider than unit picking: the cursor is a precise point but clicks are seldom exact, and they
    // beat the fallback of placing a unit behind the UI.
    const float PossessPickRadiusMetres = 4f;

    readonly PaletteDragGesture _paletteDrag = new();

    public MasterInput(IMatchView view, IMasterVerbs verbs, MatchRooms rooms, MasterHud? hud = null,
        ControlLegendOverlay? legend = null) : base(nameof(MasterInput), false)
    {
        _view = view;
        _verbs = verbs;
        // Non-null only for a networked match; lobby start goes through it alone.
        _remote = verbs as RemoteMatchDirector;
        _rooms = rooms;
        _hud = hud;
        _legend = legend;
        Depth = -900; // Before the world but after its own camera, input never lags the frame.
    }

    public override void Loop()
    {
        _hud?.Inspection.UpdateInput(_legend is { IsOpen: true });
        _view.Cursor = WorldView.ToWorld(Engine.MouseWorldPosition);

        // Lower-priority exits defer while a drag, modal, or pause owns input.
        if (Engine.IsKeyPressed(ControlLegend.ExitMatch.Keys[0]))
        {
            // The exit key peels one layer per press: a drag, then the legend, then an inspection
            // panel, and only then leaves the match.
            if (_paletteDrag.Active) { CancelPaletteDrag(); return; }
            if (_legend is { IsOpen: true }) { _legend.Toggle(); return; }
            if (_hud?.Inspection.Dismiss() != true)
                _rooms.Navigate(MatchNavigationAction.Leave, _view.Outcome);
            return;
        }

        // Pause and practice controls exist only on a local MatchDirector.
        if (_view is MatchDirector paused)
        {
            if (Engine.IsKeyPressed(ControlLegend.Pause.Keys[0]) && _legend is not { IsOpen: true })
            {
                CancelPaletteDrag();
                paused.TogglePause();
                // Forget the last sent direction so the held keys are sent again once play
                // resumes.
                _steerSent = default;
                return;
            }

            // A frozen practice accepts its primary key, or Ready while it waits for ready, but
            // not while the legend covers the screen.
            if (paused.Practice.Frozen &&
                (Engine.IsKeyPressed(ControlLegend.PracticePrimary.Keys[0]) ||
                 (paused.Practice.State == LocalPracticeState.WaitingForReady &&
                  Engine.IsKeyPressed(ControlLegend.Ready.Keys[0]))) &&
                _legend is not { IsOpen: true })
            {
                DispatchPractice(paused);
                return;
            }
        }

        if (_legend is { IsOpen: true })
        {
            CancelPaletteDrag();
            // Stop the possessed unit once, then reset so the next steer is sent in full.
            if (_steerSent != (0f, 0f)) _verbs.Steer(0, 0);
            _steerSent = default;
            return;
        }

        // A focused nav control owns Enter and Space; release synthetic direction.
        if (_hud?.Inspection.Consumption.Keyboard == true)
        {
            CancelPaletteDrag();
            if (_steerSent != (0f, 0f)) _verbs.Steer(0, 0);
            _steerSent = default;
            return;
        }

        // Enter (or B) starts the match from the lobby. No-op while challengers still owe a team.
        if (_remote is { InLobby: true, CanStartMatch: true } && Engine.IsKeyPressed(ControlLegend.Start.Keys[0]))
            _remote.SendStartMatch();

        // Space fires the FOCUSED control: its click lands in its own bounds. Clicks with no
        // control focused still fall through to primary-verb dispatch and the world.
        if (_legend is not { IsOpen: true } &&
            Engine.IsKeyPressed(ControlLegend.PrimaryAction.Keys[0]) &&
            _hud?.FocusedPoint is { } focusedPoint &&
            TryDispatchVerbClick(focusedPoint))
            return;

        // Consume one committed mouse press; shifted left belongs to the challengers.
        if (Engine.IsMouseButtonPressed(ControlLegend.MasterPrimary.MouseButton!.Value) &&
            !Engine.IsKeyDown(Keyboard.Key.LShift) && !Engine.IsKeyDown(Keyboard.Key.RShift) &&
            TryDispatchVerbClick(Engine.MouseUiPosition))
            return;

        // A finished match only accepts navigation; nothing below may issue verbs.
        if (_view.IsFinished)
        {
            // Rematch or head home: the only two things a finished match is for.
            if (Engine.IsKeyPressed(Keyboard.Key.R) || Engine.IsKeyPressed(ControlLegend.PrimaryAction.Keys[0]))
                _rooms.Navigate(MatchNavigationAction.Replay, _view.Outcome);
            else if (Engine.IsKeyPressed(ControlLegend.ExitMatch.Keys[0]))
                _rooms.Navigate(MatchNavigationAction.ReplayAsMaster, _view.Outcome);
            return;
        }

        // Announcements and page-change outcomes own the seat. No command may mutate a world that
        // has already finished or stop semantics while the learner is still reading them.
        if (_legend is not { IsOpen: true } &&
            _view is MatchDirector { Practice.Frozen: true } &&
            !PracticeControlsReleased())
        {
            CancelPaletteDrag();
            if (_steerSent != (0f, 0f)) _verbs.Steer(0, 0);
            _steerSent = default;
            return;
        }

        bool hudWantsPointer = _hud?.Inspection.Consumption.Pointer == true;
        // Shift belongs to the challengers, so it also drops any drag in progress.
        if (Engine.IsKeyDown(Keyboard.Key.LShift) || Engine.IsKeyDown(Keyboard.Key.RShift))
        {
            if (_paletteDrag.Active) CancelPaletteDrag();
        }

        var creatorSlots = _view.CreatorSlots;
        // A slot must exist in the creator's list and have a bound key; each fires at the cursor.
        for (var slot = 0; slot < creatorSlots.Count && slot < BoundTriggerSlots; slot++)
            if (Engine.IsKeyPressed(ControlLegend.Triggers.Keys[slot]))
                _verbs.FireTrigger(slot, _view.Cursor.X, _view.Cursor.Z);

        if (Engine.IsKeyPressed(ControlLegend.Ready.Keys[0]))
            _verbs.SetReady(!_view.MasterReady);

        // The tool as a keystroke too, for players whose mouse is busy driving their team.
        if (Engine.IsKeyPressed(ControlLegend.Tool.Keys[0]))
            CycleTool();

        // Selection has a second input for players at the keys.
        if (ControlLegend.Pressed(ControlLegend.Palette, 0, Engine.IsKeyPressed)) StepPaletteSelection(-1);
        else if (ControlLegend.Pressed(ControlLegend.Palette, 1, Engine.IsKeyPressed)) StepPaletteSelection(1);

        // Re-resolve after refresh so overlays use the same coordinates as input.
        var layout = ResponsiveHudLayout.ForView(Engine.UiSize, _view);
        var mouse = Engine.MouseUiPosition;
        // Wheel up steps back through the palette and wheel down steps forward, only while the
        // pointer is over it.
        if (layout.Palette.Contains(mouse.X, mouse.Y) && Engine.WheelDelta != 0f)
            StepPaletteSelection(Engine.WheelDelta > 0f ? -1 : 1);
        // A drag may only live while the master seat is playing outside the lobby and boss phases;
        // an active one is cancelled as soon as that stops.
        bool dragCanStart = _view.IsMasterSeat && !_view.IsFinished &&
            _view.MatchPhase is not MatchPhase.Lobby && !_view.IsBossWave;
        if (_paletteDrag.Active && !dragCanStart) CancelPaletteDrag();
        if (_paletteDrag.Active)
            foreach (KeyCombination cancel in ControlLegend.CancelDrag.Combinations)
                if (cancel.IsHeld(Engine.IsKeyDown, Engine.IsMouseButtonDown)) { CancelPaletteDrag(); break; }
        bool consumedDrop = false;
        bool secondaryCancel = false;
        if (_paletteDrag.Active &&
            Engine.IsMouseButtonPressed(ControlLegend.SecondaryCancel.MouseButton!.Value))
        {
            // The flag keeps this same press from also triggering the release verb below.
            secondaryCancel = true; // a right click cancels; it never releases a verb
            CancelPaletteDrag();
        }

        // Where the HUD wants the pointer, a press counts only over UI. A press on a palette card
        // arms a drag, a press on other UI does nothing, and anything else applies the tool at the
        // cursor.
        if (Engine.IsMouseButtonPressed(ControlLegend.MasterPrimary.MouseButton!.Value) &&
            (!hudWantsPointer || layout.IsOverUi(mouse)) &&
            !Engine.IsKeyDown(Keyboard.Key.LShift) && !Engine.IsKeyDown(Keyboard.Key.RShift) &&
            !TryBeginPalettePress(layout, mouse) && !layout.IsOverUi(mouse))
            ApplyPrimaryVerb();
        if (_paletteDrag.Active && Engine.IsMouseButtonDown(ControlLegend.MasterPrimary.MouseButton!.Value))
            _view.PaletteDragActive = _paletteDrag.Move(mouse.X, mouse.Y);

        // Release over the felt confirms chosen content; release over UI cancels cleanly.
        if (_paletteDrag.Active && Engine.IsMouseButtonReleased(ControlLegend.MasterPrimary.MouseButton!.Value))
        {
            // A release off the UI counts as on the arena; only then does Release yield a drop.
            var placement = _paletteDrag.Release(overWorld: !layout.IsOverUi(mouse));
            _view.PaletteDragActive = false;
            if (placement is { } dropped)
            {
                CompletePaletteDrop(dropped);
                consumedDrop = true;
            }
        }
        else if (_paletteDrag.Active && !Engine.IsMouseButtonDown(ControlLegend.MasterPrimary.MouseButton!.Value) &&
            !Engine.IsMouseButtonReleased(ControlLegend.MasterPrimary.MouseButton!.Value))
            CancelPaletteDrag();

        // Releasing an AoE verb is independent of steering, and a drop is never a release.
        if (!secondaryCancel && !consumedDrop && !_paletteDrag.Active &&
            Engine.IsMouseButtonPressed(ControlLegend.Release.MouseButton!.Value)) _verbs.Release();

        // Steering runs only while a unit is possessed. Otherwise the sent direction is reset so
        // the next possession sends its first direction.
        if (_view.PossessedEntityId != 0)
        {
            SteerPossessed();
            return;
        }

        _steerSent = default;
    }

    public override void Draw() { }

    /// <summary>
    /// The first verb rectangle containing the point wins; true means the click was consumed.
    /// </summary>
    bool TryDispatchVerbClick(Vector2f mouseUi)
    {
        if (_hud is null) return false;
        foreach ((string id, FloatRect rect) in _hud.VerbHits)
            if (rect.Contains(mouseUi.X, mouseUi.Y))
            {
                DispatchVerb(id);
                return true;
            }
        return false;
    }

    void DispatchVerb(string id)
    {
        switch (id)
        {
            case "start-match": if (_remote is { InLobby: true, CanStartMatch: true }) _remote.SendStartMatch(); break;
            case "practice-start" or "practice-ready" or "practice-resume":
                if (_view is MatchDirector local)
                    DispatchPractice(local);
                break;
            case "pause": if (_view is MatchDirector pause) { CancelPaletteDrag(); pause.TogglePause(); } break;
            case "tool": CycleTool(); break;
            case "tool-possess": SelectTool(MasterTool.Possess); break;
            case "tool-spawn": SelectTool(MasterTool.Spawn); break;
            case "tool-trap": SelectTool(MasterTool.Trap); break;
            case "pick-prev": StepPaletteSelection(-1); break;
            case "pick-next": StepPaletteSelection(1); break;
            case "ready": _verbs.SetReady(!_view.MasterReady); break;
            case "release": _verbs.Release(); break;
            case "help": _legend?.Toggle(); break;
            case "leave": _rooms.Navigate(MatchNavigationAction.Leave, _view.Outcome); break;
            case "replay": _rooms.Navigate(MatchNavigationAction.Replay, _view.Outcome); break;
            case "replay-master": _rooms.Navigate(MatchNavigationAction.ReplayAsMaster, _view.Outcome); break;
        }

        // Ids shaped "trigger-N" carry the slot after the eight-character prefix and pass the same
        // bounds as the trigger keys.
        if (id.StartsWith("trigger-", StringComparison.Ordinal) &&
            int.TryParse(id[8..], out int slot) && slot >= 0 && slot < _view.CreatorSlots.Count &&
            slot < BoundTriggerSlots)
            _verbs.FireTrigger(slot, _view.Cursor.X, _view.Cursor.Z);
    }

    /// <summary>
    /// True only when no mouse button, move key, trigger key or Enter is held.
    /// </summary>
    bool PracticeControlsReleased() =>
        !Engine.IsMouseButtonDown(Mouse.Button.Left) && !Engine.IsMouseButtonDown(Mouse.Button.Right) &&
        !ControlLegend.Move.Keys.Concat(ControlLegend.Triggers.Keys).Append(Keyboard.Key.Enter).Any(Engine.IsKeyDown);

    static void DispatchPractice(MatchDirector local)
    {
        // Arming starts practice, waiting marks the master ready, and any other state resumes.
        if (local.Practice.State == LocalPracticeState.Arming) local.StartPractice();
        else if (local.Practice.State == LocalPracticeState.WaitingForReady) local.SetReady(true);
        else local.Practice.Resume();
    }

    void CycleTool()
    {
        // Tries the next three tools in wrapping order. Possess is always eligible, tools with
        // empty palettes are skipped, and step three lands back on the current tool.
        for (int step = 1; step <= 3; step++)
        {
            MasterTool candidate = (MasterTool)(((int)_view.ActiveTool + step) % 3);
            if (PaletteSize(candidate) > 0 || candidate == MasterTool.Possess)
            {
                _view.ActiveTool = candidate;
                _view.SelectedPaletteIndex = 0;
                return;
            }
        }
    }

    void SelectTool(MasterTool tool)
    {
        // A content tool with an empty palette cannot be chosen.
        if (tool != MasterTool.Possess && PaletteSize(tool) <= 0) return;
        if (_view.ActiveTool == tool) return; // re-clicking the active content tray keeps its picker
        CancelPaletteDrag();
        _view.ActiveTool = tool;
        _view.SelectedPaletteIndex = 0;
    }

    void StepPaletteSelection(int delta)
    {
        int size = PaletteSize(_view.ActiveTool);
        if (size <= 0) return;
        // The double modulo keeps the index non-negative: at 0 with delta -1 and size 5, (-1 % 5 +
        // 5) % 5 = 4.
        _view.SelectedPaletteIndex = ((_view.SelectedPaletteIndex + delta) % size + size) % size;
    }

    /// <summary>
    /// Possess has no palette, so its size is 0.
    /// </summary>
    int PaletteSize(MasterTool tool) => tool switch
    {
        MasterTool.Spawn => _view.SpawnPalette.Count,
        MasterTool.Trap => _view.TrapPalette.Count,
        _ => 0
    };

    /// <summary>A press that lands on a palette CARD arms a drag; any other press does the verb.</summary>
    bool TryBeginPalettePress(ResponsiveHudLayout layout, Vector2f mouseUi)
    {
        int size = PaletteSize(_view.ActiveTool);
        foreach (PaletteCardHit card in layout.PaletteCards(size, _view.SelectedPaletteIndex))
        {
            if (!card.Rect.Contains(mouseUi.X, mouseUi.Y)) continue;
            _view.SelectedPaletteIndex = card.Index;
            _paletteDrag.Begin(card.Index, _view.ActiveTool, mouseUi.X, mouseUi.Y);
            // The drag is armed but not reported as active until Move says so.
            _view.PaletteDragActive = false;
            return true;
        }
        return false;
    }

    void ApplyPrimaryVerb()
    {
        switch (_view.ActiveTool)
        {
            case MasterTool.Spawn: _verbs.SpawnUnit(_view.SelectedPaletteIndex, _view.Cursor.X, _view.Cursor.Z); break;
            case MasterTool.Trap: _verbs.PlaceTrap(_view.SelectedPaletteIndex, _view.Cursor.X, _view.Cursor.Z); break;
            default:
                // Possess takes the nearest living team-1 agent within 4 m of the cursor; 0 means
                // none.
                int peer = NearestAgent(teamId: 1, _view.Cursor.X, _view.Cursor.Z,
                    maxMetres: PossessPickRadiusMetres);
                // A press at empty ground is a refused possess order, never a spawn one.
                if (peer == 0) _view.LastRejection = Loc.T("refusal.noUnitUnderCursor");
                else _verbs.Possess(peer);
                break;
        }
    }

    /// <summary>The placement gate for a palette drop.</summary>
    void CompletePaletteDrop(PaletteDrop placement)
    {
        // The gate is checked again at drop time, because the phase or seat may have changed
        // during the drag.
        if (!_view.IsMasterSeat || _view.IsFinished || _view.MatchPhase is MatchPhase.Lobby || _view.IsBossWave)
            return;
        // Placement uses the cursor at release, not where the drag began.
        if (!_view.Arena.Contains(_view.Cursor.X, _view.Cursor.Z, margin: 0f))
        {
            _view.LastRejection = Loc.T("refusal.placementOutOfBounds");
            return;
        }
        // An index outside the cost list costs 0.
        int cost = placement.Tool == MasterTool.Spawn
            ? Cost(_view.SpawnPaletteCosts, placement.Index)
            : Cost(_view.TrapPaletteCosts, placement.Index);
        if (cost > _view.LiveBudget) { _view.LastRejection = Loc.T("refusal.liveBudgetExhausted"); return; }
        // A MaxLiveTraps of 0 or less means no trap limit.
        if (placement.Tool == MasterTool.Trap && _view.MaxLiveTraps > 0 && _view.Traps.Count >= _view.MaxLiveTraps)
        {
            _view.LastRejection = Loc.T("refusal.trapLimitReached");
            return;
        }
        if (placement.Tool == MasterTool.Spawn)
            _verbs.SpawnUnit(placement.Index, _view.Cursor.X, _view.Cursor.Z);
        else if (placement.Tool == MasterTool.Trap)
            _verbs.PlaceTrap(placement.Index, _view.Cursor.X, _view.Cursor.Z);
    }

    static int Cost(IReadOnlyList<int> costs, int index) => index >= 0 && index < costs.Count ? costs[index] : 0;

    void CancelPaletteDrag()
    {
        _paletteDrag.Cancel();
        _view.PaletteDragActive = false;
    }

    void SteerPossessed()
    {
        IReadOnlyList<Keyboard.Key> moveKeys = ControlLegend.Move.Keys;
        bool Held(int direction) => Engine.IsKeyDown(moveKeys[direction]) ||
            Engine.IsKeyDown(moveKeys[direction + 4]); // +4 is the arrow alternates
        // Opposite keys cancel to 0. Each direction takes its key or the one four places on, so
        // the list needs at least eight keys.
        float x = (Held(3) ? 1f : 0f) - (Held(1) ? 1f : 0f);
        float z = (Held(2) ? 1f : 0f) - (Held(0) ? 1f : 0f);

        // Only on change, so holding a key sends one verb rather than sixty.
        if (x != _steerSent.X || z != _steerSent.Z) { _steerSent = (x, z); _verbs.Steer(x, z); }

        // Attack targets the team-0 agent nearest the possessed unit, with no range limit.
        if (Engine.IsKeyPressed(ControlLegend.MasterAttack.Keys[0]))
        {
            int target = NearestChallengerToPossessed();
            if (target != 0) _verbs.AttackNow(target);
        }
    }

    /// <summary>The challenger nearest to the possessed unit, or 0 when there is none.</summary>
    int NearestChallengerToPossessed()
    {
        var snap = _view.Snapshot;
        if (snap is null) return 0;

        foreach (var agent in snap.Agents)
        {
            // If the possessed unit is missing from the snapshot, there is no target.
            if (agent.EntityId != _view.PossessedEntityId) continue;
            return NearestAgent(teamId: 0, agent.X, agent.Z);
        }
        return 0;
    }

    int NearestAgent(int teamId, float x, float z, float maxMetres = 0f)
    {
        var snap = _view.Snapshot;
        if (snap is null) return 0;

        int nearest = 0;
        // A maxMetres of 0 means unbounded. The strict comparison below keeps the first agent
        // found on ties.
        float bestSquared = maxMetres > 0 ? maxMetres * maxMetres : float.MaxValue;
        foreach (var agent in snap.Agents)
        {
            if (!agent.IsAlive || agent.TeamId != teamId) continue;
            if (!_view.Arena.Contains(agent.X, agent.Z, margin: 6)) continue; // Ignore behind-the-wall agents
            float dx = agent.X - x, dz = agent.Z - z;
            float distance = dx * dx + dz * dz; // Squared; no sqrt needed just to compare
            if (distance >= bestSquared) continue;
            bestSquared = distance;
            nearest = agent.EntityId;
        }
        return nearest;
    }
}
