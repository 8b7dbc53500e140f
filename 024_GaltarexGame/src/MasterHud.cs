/*
 * Draws the screen-space HUD for one bout from an IMatchView, rebuilding every element each frame
 * in DrawGUI. A frame starts from a ResponsiveHudLayout and a fresh UiWidgets frame. It then shows
 * exactly one of three views: a failure overlay, a status or lobby overlay, or the full HUD with
 * phase strip, info rail, palette cards or skill slots, verb chips and the result window.
 * UiWidgets collects this frame's hit rectangles and focus, which the click pipeline and edge
 * scrolling read back through VerbHits, FocusedAction, FocusedPoint and IsActionBarUi. The labels
 * and the _card shape are reused across draws, so each drawer sets position, colour and text right
 * before drawing.
 */
using TalvoVia;
using Galtarex.Contracts;
using Galtarex.Net;
using SFML.Graphics;
using SFML.System;
using Talnodor.TopDown.Talnodor.UI;
using Talnodor.TopDown.Aldeto;
using Talnodor.TopDown.UI;

namespace Galtarex.Game;

/// <summary>
/// Heads-up display for a bout: the info rail, phase strip, palette cards,
/// skill slots, verb chips and the result card.
/// </summary>
public sealed class MasterHud : TalvoVia.GameObject
{
    /// <summary>
    /// Construction-time panel geometry; ApplyLayout replaces the panel's position and size with
    /// the layout's info rail every frame.
    /// </summary>
    private const float PanelWidth = 360f;
    private const float PanelHeight = 178f;
    private const float PanelLeft = 12f, PanelTop = 12f, PanelBottom = PanelTop + PanelHeight;
    private const float VerbGap = 14f;
    private const float VerbRowGap = 6f;
    private readonly IMatchView _view;
    private readonly MatchRooms _rooms;
    /// <summary>
    /// Read once from MatchRooms at construction; it picks the Esc hint and the leave button label
    /// for the whole life of this HUD.
    /// </summary>
    private readonly bool _battlefieldLaunched;

    private readonly RectangleShape _panel;
    private readonly TextLabel _title, _status, _seats, _banner, _outcome, _overlay, _result;
    internal Talnodor.TopDown.Talnodor.UI.UnitInspection Inspection { get; }

    // Palette card (Master only).
    private readonly RectangleShape _card = new();
    private readonly TextLabel _cardName, _cardCost, _cardMonogram;
    private readonly PaletteArtCatalog _paletteArt;

    // Shared chrome + keyboard focus; every verb and card below routes through it.
    private readonly UiWidgets _widgets = new();
    /// <summary>
    /// Slot data is read from the GameData/Phase1 folder under the application base directory.
    /// </summary>
    private readonly AuthoritativeSlots _slots = new(System.IO.Path.Combine(System.AppContext.BaseDirectory, "GameData", "Phase1"));
    private readonly Talnodor.TopDown.Talnodor.UI.ActionBar _actionBar;
    /// <summary>
    /// Key labels "1" to "4", passed to the slot reader as the bindings for the skill row.
    /// </summary>
    private static readonly string[] SlotBindings = Enumerable.Range(1, 4).Select(i => i.ToString()).ToArray();

    /// <summary>Where each clickable verb landed this frame, name-keyed.</summary>
    internal IReadOnlyList<(string Id, SFML.Graphics.FloatRect Rect)> VerbHits => _widgets.Hits;
    internal string FocusedAction => _widgets.FocusedAction;

    /// <summary>Where the focused widget sits this frame, for edge scrolling.</summary>
    internal Vector2f? FocusedPoint
    {
        get
        {
            // Returns the centre of the focused widget's rectangle from this frame's hits. For a
            // rect at (100, 40) sized 80x20 that is (140, 50). Yields null when nothing is focused
            // or the focused id was not drawn this frame, because FirstOrDefault on Vector2f?
            // gives null.
            var id = _widgets.FocusedAction;
            if (id is null) return null;
            return _widgets.Hits.Where(hit => hit.Id == id).Select(hit => (Vector2f?)new Vector2f(
                hit.Rect.Left + hit.Rect.Width / 2f, hit.Rect.Top + hit.Rect.Height / 2f)).FirstOrDefault();
        }
    }

    /// <summary>The click pipeline asks this of every world-space press.</summary>
    internal bool IsActionBarUi(SFML.System.Vector2f point) =>
        _actionBar.Cells.Any(c => c.Bounds.Contains(new System.Numerics.Vector2(point.X, point.Y)));

    public MasterHud(IMatchView view, MatchRooms rooms) : base("", false)
    {
        _view = view;
        _actionBar = new Talnodor.TopDown.Talnodor.UI.ActionBar(GameAssets.MainFont, UiTheme.Widgets);
        // Each lambda reads the view at call time, not at construction. isPlaying is true only
        // when a snapshot exists and this seat's player in it is alive. isBlocked rebuilds the
        // layout for every query point.
        Inspection = new Talnodor.TopDown.Talnodor.UI.UnitInspection(
            read: () => InspectionSource.Read(view),
            isMaster: () => view.IsMasterSeat,
            isPlaying: () => view.Snapshot is { } snap && snap.Players.Any(p => p.PlayerId == view.SeatId && p.IsAlive),
            isBlocked: point => ResponsiveHudLayout.ForView(Engine.UiSize, view).IsOverUi(point),
            bodyFont: GameAssets.MainFont, headerFont: GameAssets.MediumFont, theme: UiTheme.Widgets,
            time: () => view.Timeline.Epoch)
        {
            ReviewState = UiReview.State,
            MoveHudFocus = _widgets.MoveFocus,
        };
        _rooms = rooms;
        _battlefieldLaunched = rooms.BattlefieldLaunched;
        _paletteArt = new PaletteArtCatalog();
        _panel = new RectangleShape(new Vector2f(PanelWidth, PanelHeight))
        {
            Position = new Vector2f(PanelLeft, PanelTop),
            FillColor = new Color(8, 12, 20, 210),
            OutlineColor = new Color(70, 110, 150, 190),
            OutlineThickness = 1f,
        };

        // Initial positions here are overwritten by ApplyLayout and DrawVerbBar before any label
        // is drawn; only size, colour and font carry over.
        _title = Label(20, new Color(235, 240, 250), new Vector2f(PanelLeft + 12, PanelTop + 8), GameAssets.BoldFont);
        _status = Label(16, new Color(224, 234, 248), new Vector2f(PanelLeft + 12, PanelTop + 38));
        _seats = Label(15, new Color(214, 226, 242), new Vector2f(PanelLeft + 12, PanelBottom + 10));
        _banner = Label(19, new Color(255, 226, 150), new Vector2f(PanelLeft + 12, PanelBottom + 108));
        _outcome = Label(30, new Color(255, 240, 200), new Vector2f(PanelLeft + 12, PanelBottom + 146), GameAssets.BoldFont);
        _overlay = Label(16, new Color(220, 232, 248), default);
        _result = Label(16, new Color(226, 240, 224), default);
        _cardName = Label(14, UiTheme.Text, default, GameAssets.MediumFont);
        _cardCost = Label(13, UiTheme.TextMuted, default, GameAssets.MediumFont);
        _cardMonogram = Label(30, UiTheme.Accent, default, GameAssets.BoldFont);
    }

    /// <summary>
    /// Nothing is drawn in world space; all HUD output comes from DrawGUI.
    /// </summary>
    public override void Draw()
    {
    }

    public override void DrawGUI()
    {
        // Order matters: layout first, then BeginFrame to reset hits and focus input, then label
        // placement and font sizing, before anything is drawn. Both early-return paths below leave
        // the frame without reaching _widgets.EndFrame.
        var layout = ResponsiveHudLayout.ForView(Engine.UiSize, _view);
        _widgets.BeginFrame(Engine.MouseUiPosition, Engine.UiScale);
        ApplyLayout(layout);
        SyncTypography();
        if (_view.Failure is { } failure)
        {
            // Failure takes precedence over every other view, and the Esc hint depends on whether
            // the bout was launched from the battlefield.
            var hint = _battlefieldLaunched ? "\n\n[Esc] back to the battlefield" : "\n\n[Esc] close Galtarex";
            DrawOverlay("Galtarex", failure + hint, new Color(255, 190, 180));
            return;
        }

        var status = _view.StatusLine;
        // A non-empty status line replaces the whole HUD. In a remote lobby it is extended with
        // one line per seat.
        if (!string.IsNullOrEmpty(status))
        {
            if (_view is RemoteMatchDirector { InLobby: true } lobby)
            {
                foreach (var seat in lobby.LobbyRoster)
                {
                    // A master seat reads "name — master". A bot reads "bot — class", or "server's
                    // pick" when no class is set, plus "/difficulty" when one is given. A human
                    // without a class reads "no class yet".
                    var line = seat.IsMaster ? $"{seat.Name} — master"
                        : seat.IsBot ? $"bot — {seat.ClassId ?? "server's pick"}{(seat.Difficulty is null ? "" : "/" + seat.Difficulty)}"
                        : $"{seat.Name} — {seat.ClassId ?? "no class yet"}";
                    if (string.Equals(seat.Kind, "aldeto", StringComparison.OrdinalIgnoreCase)) line += " (Aldeto)";
                    status += "\n  " + line;
                }

                // Seat counts are shown only when at least one seat is open or reserved for a bot.
                // The auto-fill note appears only when open seats remain.
                if (lobby.LobbyOpenSeats > 0 || lobby.LobbyBotSeats > 0)
                {
                    status += $"\n{lobby.LobbyOpenSeats} open seat(s)";
                    if (lobby.LobbyBotSeats > 0) status += $" · {lobby.LobbyBotSeats} bot seat(s)";
                    if (lobby.LobbyOpenSeats > 0 && lobby.LobbyUnclaimedBecomeBots)
                        status += "\nseats still open at the start are filled by bots";
                }
                // A negative tick count means no start countdown is running.
                if (_view.LobbyStartRemainingTicks >= 0)
                    status += "\nstarting in " + HudText.Clock(_view.LobbyStartRemainingTicks, 50);
                if (lobby.IsMasterSeat) status += $"\n[{ControlLegend.Start.Chord}] start the match";
            }
            DrawOverlay(_view.ScenarioName, status!, new Color(220, 232, 248));
            return;
        }

        DrawPhaseBar(layout);
        // Leaves 80 units of rail width free on the right, where the help button is placed 46
        // units in from the edge.
        _title.Value = Talnodor.TopDown.Talnodor.UI.UiText.Ellipsize(_title, _view.ScenarioName, layout.InfoRail.Width - 80f);
        var lines = new List<string>
        {
            $"master units {_view.MasterUnits}   challengers {_view.LiveChallengers}",
        };

        if (_view.IsMasterSeat)
            lines.Add($"tool: {_view.ActiveTool}");
        lines.AddRange(HudText.RoleStatus(_view.IsMasterSeat, Budget(), _view.Traps.Count, _view.MaxLiveTraps, Possession(), _view.SeatClassId));
        if (_view is RemoteMatchDirector remote && !string.IsNullOrEmpty(remote.LinkStatusLine))
            lines.Add(remote.LinkStatusLine);
        // Wraps to the rail width minus 40, matching the 20-unit inset each side used in
        // ApplyLayout.
        _status.Value = Talnodor.TopDown.Talnodor.UI.UiText.Wrap(_status, string.Join('\n', lines), layout.InfoRail.Width - 40f);

        _seats.Value = SeatStrip();

        // Hides a banner that only repeats the wave counter; with WaveIndex 0 and WaveCount 3,
        // "Wave 1 of 3" is dropped. A rejection message still wins over any banner.
        var announcement = _view.Banner == $"Wave {_view.WaveIndex + 1} of {_view.WaveCount}" ? null : _view.Banner;
        _banner.Value = _view.LastRejection ?? announcement ?? string.Empty;

        DrawPaletteCards(layout);
        // Skill slots are drawn only for non-master seats; the master gets palette cards instead.
        if (!_view.IsMasterSeat)
            DrawSkillSlots(layout);
        // Registers the rail as a surface, capping its height at 304 units however tall the layout
        // makes it.
        _widgets.Surface(new FloatRect(_panel.Position.X, _panel.Position.Y, _panel.Size.X, System.Math.Min(_panel.Size.Y, 304f)), false);
        _widgets.Help("skills", layout.InfoRail.Left + layout.InfoRail.Width - 46f,
            layout.InfoRail.Top + 12f,
            _view.IsMasterSeat
                ? "Q changes the active tool. Its palette appears below. Drag a palette entry into the arena to place it. Number keys fire the authored triggers. Possession and budget rules are checked by the host."
                : "Left click swings toward the cursor. Number keys cast your equipped skills; the host checks cooldown and range. Hover units to inspect health. Alt + left click selects without attacking.");

        _title.Draw();
        _status.Draw();
        DrawVerbBar(layout);
        if (!string.IsNullOrEmpty(_seats.Value)) _seats.Draw();
        if (!string.IsNullOrEmpty(_banner.Value)) _banner.Draw();
        // A MatchEnded result shows the payout window. Without one, a finished match shows a
        // one-line outcome headline, and inspection is hidden once the match is finished.
        if (_view.Result is { } result)
            DrawResults(result);
        else if (_view.IsFinished)
        {
            _outcome.Value = _view.Outcome switch
            {
                MatchOutcome.ChallengersWin => "CHALLENGERS CLEARED IT",
                MatchOutcome.MasterWins => "THE GAUNTLET HOLDS",
                _ => "MATCH ABORTED",
            };
            _outcome.Draw();
        }
        if (!_view.IsFinished) Inspection.Draw();
        _widgets.EndFrame();
    }



    /// <summary>Every chrome element tracks the same layout the rail uses.</summary>
    private void ApplyLayout(ResponsiveHudLayout layout)
    {
        // The master's branch returns before placing the banner and outcome; DrawVerbBar positions
        // those relative to the chip rows instead.
        _panel.Position = new(layout.InfoRail.Left, layout.InfoRail.Top);
        _panel.Size = new(layout.InfoRail.Width, layout.InfoRail.Height);
        _title.Position = _panel.Position + new Vector2f(20f, 16f);
        _status.Position = _panel.Position + new Vector2f(20f, 48f);
        if (_view.IsMasterSeat)
        {
            _seats.Position = _panel.Position + new Vector2f(20f, 176f);
            return;
        }
        // For challengers the banner and outcome share one offset.
        _banner.Position = _panel.Position + new Vector2f(20f, 126f);
        _outcome.Position = _panel.Position + new Vector2f(20f, 126f);
        _seats.Position = _panel.Position + new Vector2f(20f, 158f);
    }

    /// <summary>Chips for what this seat can do now.</summary>
    private void DrawVerbBar(ResponsiveHudLayout layout)
    {
        // Drops "release" unless an entity is possessed, and drops "pick-prev" and "pick-next"
        // while the active tool is None. Non-clickable verbs are filtered out here.
        var verbs = MatchVerbBar.For(_view.IsMasterSeat, _view.CreatorSlots, _view.ActiveTool, _battlefieldLaunched)
            .Where(v => v.Clickable && (v.Id != "release" || _view.PossessedEntityId != 0)
                && (v.Id is not ("pick-prev" or "pick-next") || _view.ActiveTool != MasterTool.None))
            .ToArray();
        var enabled = !_view.IsFinished;

        float left = layout.InfoRail.Left + 20f;
        float right = layout.InfoRail.Left + layout.InfoRail.Width - 20f;

        // Pack verbs into rows, not into a row: a result strip or the full
        // control list is too many chips for one line.
        var rows = new List<List<MatchVerb>>();
        var current = new List<MatchVerb>();
        float x = left;
        foreach (var verb in verbs)
        {
            float width = _widgets.MeasureVerbChip(verb.KeyCap, verb.Label);
            // Greedy packing: a chip starts a new row only if the row already has one and it would
            // cross the right edge. With left 32, right 352 and 100-wide chips spaced 14 apart, x
            // runs 32, 146, 260, and the third chip (260+100 > 352) opens a second row.
            if (current.Count > 0 && x + width > right) { rows.Add(current); current = new(); x = left; }
            current.Add(verb);
            x += width + VerbGap;
        }
        if (current.Count > 0) rows.Add(current);

        // Rows are 26 tall with 6 between them, so two rows take 58. The block is anchored 12
        // above the rail's bottom edge and grows upward.
        float rowHeight = rows.Count * 26f + (rows.Count - 1) * VerbRowGap;
        float y = layout.InfoRail.Top + layout.InfoRail.Height - 12f - rowHeight;

        if (_view.IsMasterSeat)
        {
            // Banner and outcome sit above the chips.
            _banner.Position = new(left, y - 36f);
            // For the master seat the banner sits 36 above the first chip row and the outcome 84
            // above it, so both move up as rows are added.
            _outcome.Position = new Vector2f(left, y - 84f);
        }

        foreach (var row in rows)
        {
            float rx = left;
            foreach (var verb in row)
            {
                // After the match ends, only "help" and "leave" stay enabled.
                bool enabled2 = enabled || verb.Id is "help" or "leave";
                _widgets.VerbChip(verb.Clickable ? verb.Id : null, rx, y, verb.KeyCap, verb.Label, enabled2 && verb.Clickable);
                rx += _widgets.MeasureVerbChip(verb.KeyCap, verb.Label) + VerbGap;
            }
            // Row pitch of 32 equals the 26 row height plus the 6 gap used in rowHeight.
            y += 32f;
        }
    }

    /// <summary>Keeps every label crisp at the current UI scale.</summary>
    private void SyncTypography()
    {
        // Sizes passed here apply every frame. For the banner and outcome they differ from the
        // constructor values (16 versus 19, 28 versus 30).
        Talnodor.TopDown.Talnodor.UI.UiText.Crisp(_title, 20, Engine.UiScale);
        Talnodor.TopDown.Talnodor.UI.UiText.Crisp(_status, 16, Engine.UiScale);
        Talnodor.TopDown.Talnodor.UI.UiText.Crisp(_seats, 15, Engine.UiScale);
        Talnodor.TopDown.Talnodor.UI.UiText.Crisp(_banner, 16, Engine.UiScale);
        Talnodor.TopDown.Talnodor.UI.UiText.Crisp(_outcome, 28, Engine.UiScale);
        Talnodor.TopDown.Talnodor.UI.UiText.Crisp(_overlay, 16, Engine.UiScale);
        Talnodor.TopDown.Talnodor.UI.UiText.Crisp(_result, 16, Engine.UiScale);
        Talnodor.TopDown.Talnodor.UI.UiText.Crisp(_cardName, 14, Engine.UiScale);
        Talnodor.TopDown.Talnodor.UI.UiText.Crisp(_cardCost, 13, Engine.UiScale);
        Talnodor.TopDown.Talnodor.UI.UiText.Crisp(_cardMonogram, 30, Engine.UiScale);
    }

    private void DrawResults(MatchEnded result)
    {
        // The outcome string is upper-cased as given by the result, followed by a blank spacer
        // line.
        var lines = new List<string>
        {
            $"{result.Outcome.ToUpperInvariant()} — {result.WavesCleared} wave(s) cleared",
            string.Empty,
        };
        if (result.Awards.Count == 0)
        {
            // An empty award list produces a single explanatory line instead of per-seat rows.
            lines.Add("No payouts — the pot returns to the Master.");
        }
        else
        {
            foreach (var award in result.Awards)
            {
                var seat = string.IsNullOrWhiteSpace(award.DisplayName)
                    ? $"seat #{award.ChallengerId}"
                    : award.DisplayName;
                lines.Add($"{seat} · {award.Amount} gold · {award.Reason}");
            }
        }
        // A seat abandoned to its bot must be visible in the payout.
        foreach (var piloted in result.PilotedSeats ?? Array.Empty<PilotedSeatView>())
            lines.Add($"{Pad(piloted.Name, 18)} {"—",8}   left at tick {piloted.SinceTick}; a bot finished the run");
        lines.Add(string.Empty);
        lines.Add($"pot {result.Pot}   returned {result.ReturnedToMaster}   burned {result.Burned}");
        _result.Value = string.Join('\n', lines);

        float width = 560f;
        // Height grows 20 per text line. Two awards give 6 lines, so 148 + 120 = 268, and the
        // window is centred on the UI.
        float height = 148f + lines.Count * 20f;
        var origin = new Vector2f((Engine.UiSize.X - width) * 0.5f, (Engine.UiSize.Y - height) * 0.5f);
        _result.Position = origin + new Vector2f(20f, 20f);
        // The inspection panel is dismissed and the frame made modal before the window is drawn,
        // so the result window is not mixed with hover inspection.
        Inspection.Dismiss();
        _widgets.BeginModal();
        _widgets.Window("Match result", width, height, 44f);
        _result.Position = origin + new Vector2f(24f, 64f);
        _result.Draw();
        var buttons = new List<UiButton>();
        // Replay as Master is offered only when replay itself is allowed and the rooms accept it
        // for this outcome. Leave is always the last button.
        if (_rooms.CanReplay)
        {
            buttons.Add(new UiButton { Id = "replay", Label = "Replay", KeyCap = "R", Primary = true });
            if (_rooms.CanReplayAsMaster(_view.Outcome))
                buttons.Add(new UiButton { Id = "replay-master", Label = "Replay as Master", KeyCap = "M" });
        }
        buttons.Add(new UiButton { Id = "leave", Label = _battlefieldLaunched ? "Battlefield" : "Close", KeyCap = "Esc" });
        const float buttonGap = 8f;
        // Buttons split the inner width evenly. Three buttons give (560 - 40 - 16) / 3 = 168 each,
        // with 8 between them.
        var buttonWidth = (width - 40f - buttonGap * (buttons.Count - 1)) / buttons.Count;
        var buttonY = origin.Y + height - 60f;
        for (var index = 0; index < buttons.Count; index++)
            _widgets.Button(buttons[index], origin.X + 20f + index * (buttonWidth + buttonGap), buttonY, buttonWidth);
    }

    private void DrawPhaseBar(ResponsiveHudLayout layout)
    {
        // No strip is drawn while the match is still waiting.
        if (_view.MatchPhase == MatchPhase.Waiting) return;

        int remaining = _view.PhaseRemainingTicks;
        var detail = HudText.PhaseHint(_view.MatchPhase, _view.ReadySeats, _view.ReadySeatsNeeded)
            + "\nMatch elapsed: " + HudText.Clock(_view.MatchElapsedTicks, 50);
        _widgets.StatusStrip(
            "phase",
            layout.PhaseStrip,
            HudText.PhaseTitle(_view.MatchPhase, _view.WaveIndex, _view.WaveCount, _view.IsBossWave),
            HudText.Clock(remaining, 50),
            detail,
            UiLayout.Fraction(remaining, _view.PhaseTotalTicks),
            remaining is >= 0 and <= 250 ? UiTheme.Attention : UiTheme.Accent,
            _view.PhaseTotalTicks > 0);
    }

    /// <summary>Live authored slots, drawn with Aldeto' shared action-row restraint.</summary>
    private void DrawSkillSlots(ResponsiveHudLayout layout)
    {
        // Slot state is re-read from the current snapshot for this seat and class each frame
        // before the bar draws.
        _slots.Read(_view.Snapshot, _view.SeatId, _view.SeatClassId, SlotBindings, 50);

        float left = layout.InfoRail.Left + 16f;
        float y = layout.InfoRail.Top + layout.InfoRail.Height + 16f;
        _widgets.Caption(left, y, "SKILLS", UiTheme.Accent);
        y += 26f;
        // Width is clamped to at least 1 so a very narrow rail never passes a zero or negative
        // width.
        _actionBar.Draw(Engine, _slots.Actions, new UiRect(left, y, System.Math.Max(1f, layout.InfoRail.Width - 32f), 80f), 80f, 6f);
        foreach (var cell in _actionBar.Cells)
        {
            var r = cell.Bounds;
            // Tooltips are registered only for cells with a description, keyed by "skill-" plus
            // the binding.
            if (!string.IsNullOrEmpty(cell.State.Description))
                _widgets.Information("skill-" + cell.State.Binding, new FloatRect(r.X, r.Y, r.Width, r.Height), cell.State.Description);
        }
    }

    // ---- palette cards (shared chrome) ------------------------------

    private void DrawPaletteCards(ResponsiveHudLayout layout)
    {
        // Skipped for challenger seats, or when the layout gives the palette rail no width.
        if (!_view.IsMasterSeat || layout.PaletteRail.Width <= 0f) return;
        // Spawn and Trap pick their name and cost lists. Any other tool yields empty lists, which
        // falls through to the hint text below.
        var (names, costs) = _view.ActiveTool switch
        {
            MasterTool.Spawn => (_view.SpawnPalette, _view.SpawnPaletteCosts),
            MasterTool.Trap => (_view.TrapPalette, _view.TrapPaletteCosts),
            _ => (Array.Empty<string>() as IReadOnlyList<string>, Array.Empty<int>() as IReadOnlyList<int>),
        };
        // Panel reuses the shared _card shape, so it must run before the per-card loop restyles
        // it.
        Panel(layout.PaletteRail, UiTheme.Surface);
        if (names.Count == 0)
        {
            _cardName.Value = $"POSSESS  •  Q switches tools  •  {_view.SpawnPalette.Count} unit cards  •  {_view.TrapPalette.Count} trap cards";
            _cardName.Color = UiTheme.TextMuted;
            _cardName.Position = new(layout.PaletteRail.Left + 20f, layout.PaletteRail.Top + 58f);
            _cardName.Draw();
            return;
        }
        foreach (var hit in layout.PaletteCards(names.Count, _view.SelectedPaletteIndex))
        {
            var entry = names[hit.Index];
            // A card without a matching cost entry is priced at 0 and so is always affordable.
            var cost = hit.Index < costs.Count ? costs[hit.Index] : 0;
            bool selected = hit.Index == _view.SelectedPaletteIndex;
            // Affordability compares against the live budget; unaffordable cards draw dimmed art,
            // muted names and the invalid colour on the cost.
            bool affordable = cost <= _view.LiveBudget;
            _card.Size = new(hit.Rect.Width, hit.Rect.Height);
            _card.Position = new(hit.Rect.Left, hit.Rect.Top);
            _card.FillColor = selected ? new Color(24, 58, 66, 248) : UiTheme.SurfaceRaised;
            _card.OutlineColor = selected ? UiTheme.Accent : UiTheme.Outline;
            _card.OutlineThickness = selected ? 2f : 1f;
            _widgets.Chrome(new FloatRect(_card.Position.X, _card.Position.Y, _card.Size.X, _card.Size.Y),
                _card.FillColor, _card.OutlineColor, true);
            var artBounds = new FloatRect(hit.Rect.Left + 8f, hit.Rect.Top + 6f,
                hit.Rect.Width - 16f, 66f);
            // Draw returns false when no art exists for the entry; a monogram is drawn in its
            // place.
            if (!_paletteArt.Draw(Engine.Window, entry, artBounds,
                    affordable ? Color.White : new Color(145, 151, 160, 180)))
            {
                _cardMonogram.Value = PaletteArtCatalog.Monogram(entry);
                _cardMonogram.Color = affordable ? UiTheme.Accent : UiTheme.TextMuted;
                _cardMonogram.Position = new(hit.Rect.Left + 14f, hit.Rect.Top + 18f);
                _cardMonogram.Draw();
            }
            _cardName.Value = entry;
            _cardName.Color = affordable ? UiTheme.Text : UiTheme.TextMuted;
            _cardName.Position = new(hit.Rect.Left + 12f, hit.Rect.Top + 76f);
            _cardName.Draw();
            _cardCost.Value = $"{cost} pts";
            _cardCost.Color = affordable ? UiTheme.TextMuted : UiTheme.Invalid;
            _cardCost.Position = new(hit.Rect.Left + 12f, hit.Rect.Top + 96f);
            _cardCost.Draw();
        }
        // The drag ghost is drawn after all cards, so it appears on top of them.
        if (_view.PaletteDragActive) DrawDragGhost(names);
    }

    private void DrawDragGhost(IReadOnlyList<string> names)
    {
        int index = _view.SelectedPaletteIndex;
        // Guards against a selection index outside the current palette, including -1.
        if (index < 0 || index >= names.Count) return;
        var point = Engine.MouseUiPosition;
        _card.Size = new(78f, 78f);
        // A 78-unit square centred on the cursor, with 68-unit art inset 5 on each side.
        _card.Position = point - new Vector2f(39f, 39f);
        _card.FillColor = new Color(10, 20, 32, 220);
        _card.OutlineColor = UiTheme.Accent;
        _card.OutlineThickness = 2f;
        _widgets.Chrome(new FloatRect(_card.Position.X, _card.Position.Y, _card.Size.X, _card.Size.Y),
            _card.FillColor, _card.OutlineColor, true);
        var ghostArt = new FloatRect(point.X - 34f, point.Y - 34f, 68f, 68f);
        if (!_paletteArt.Draw(Engine.Window, names[index], ghostArt, new Color(255, 255, 255, 224)))
        {
            _cardMonogram.Value = PaletteArtCatalog.Monogram(names[index]);
            _cardMonogram.Position = point - new Vector2f(18f, 22f);
            _cardMonogram.Draw();
        }
    }

    // ---- shared chrome ------------------------------------------------

    private void Panel(FloatRect rect, Color fill)
    {
        _card.Position = new(rect.Left, rect.Top);
        _card.Size = new(rect.Width, rect.Height);
        _card.FillColor = fill;
        _card.OutlineColor = UiTheme.Outline;
        _card.OutlineThickness = 1f;
        _widgets.Chrome(new FloatRect(_card.Position.X, _card.Position.Y, _card.Size.X, _card.Size.Y),
            _card.FillColor, _card.OutlineColor, true);
    }

    private string Budget()
    {
        // A non-positive maximum shows the budget alone, for example "40"; otherwise "40/100".
        return _view.LiveBudgetMax <= 0
            ? _view.LiveBudget.ToString()
            : $"{_view.LiveBudget}/{_view.LiveBudgetMax}";
    }

    private void DrawOverlay(string title, string message, Color color)
    {
        var wrapped = new List<string>();
        var wrapUiWidth = System.Math.Min(720f, Engine.UiSize.X - 48f);
        // Each explicit line is wrapped on its own so existing line breaks survive the wrapping.
        foreach (var source in message.Split('\n'))
            wrapped.AddRange(Talnodor.TopDown.Talnodor.UI.UiText.Wrap(_overlay, source, wrapUiWidth - 40f).Split('\n'));
        _overlay.Value = string.Join('\n', wrapped);
        _overlay.Color = color;
        // Width is 720 on wide screens and shrinks to the UI width minus 48 below that; a 600-wide
        // UI gives 552. Height adds 20 per wrapped line.
        var width = System.Math.Min(720f, Engine.UiSize.X - 48f);
        var height = 100f + wrapped.Count * 20f;
        var origin = new Vector2f((Engine.UiSize.X - width) * 0.5f, (Engine.UiSize.Y - height) * 0.5f);
        _overlay.Position = origin + new Vector2f(20f, 18f);
        _widgets.Window(title, width, height, 0f);
        _overlay.Position = origin + new Vector2f(24f, 64f);
        _overlay.Draw();
    }

    private string SeatStrip()
    {
        var state = _view.Snapshot;
        // No snapshot, or no players, gives an empty strip, which DrawGUI then skips drawing.
        if (state is null || state.Players.Count == 0) return string.Empty;

        var lines = new List<string>();
        // Bot-driven seat data comes only from a remote director; local views use an empty list.
        var piloted = _view is RemoteMatchDirector remote ? remote.PilotedSeats : Array.Empty<PilotedSeatView>();
        foreach (var player in state.Players)
        {
            // Players failing the arena's Contains check with the 6-unit argument are left out of
            // the strip.
            if (!_view.Arena.Contains(player.X, player.Y, 6f)) continue;
            var name = string.IsNullOrWhiteSpace(player.Username) ? $"seat #{player.PlayerId}" : player.Username;
            // A seat being driven by its server fallback must read as such — otherwise
            // arriving in a match that is looking after you for the wave looks like
            // you are the one doing it.
            foreach (var driven in piloted)
                if (driven.SeatId == player.PlayerId) { name += " (bot)"; break; }
            // Names are padded or cut to 16 characters. Health is printed as a 4-wide whole number
            // over the maximum, and fallen players show "down".
            lines.Add(player.IsAlive
                ? $"{Pad(name, 16)} {player.Health,4:F0}/{player.MaxHealth:F0}"
                : Pad(name, 16) + "  down");
        }
        return string.Join('\n', lines);
    }

    private string Possession()
    {
        if (_view.PossessedEntityId != 0) return $"possessing #{_view.PossessedEntityId}";
        int remaining = _view.PossessionCooldownTicks;
        // Ticks are turned into seconds by dividing by 50 and adding 1. 75 ticks shows "2s", 50
        // shows "2s" and 1 shows "1s".
        return remaining <= 0 ? "possession ready" : $"possession ready in {remaining / 50 + 1}s";
    }

    /// <summary>Right-pads short on purpose; over-long seat names clip visibly in panel columns.</summary>
    private static string Pad(string text, int width) =>
        text.Length >= width ? text[..width] : text.PadRight(width);

    /// <summary>
    /// Every label gets a dark outline colour but zero thickness, and MainFont when no font is
    /// given.
    /// </summary>
    private static TextLabel Label(uint size, Color color, Vector2f position, FontAsset? font = null) => new(font ?? GameAssets.MainFont, size)
    {
        Position = position,
        Color = color,
        OutlineColor = new Color(0, 0, 0, 190),
        OutlineThickness = 0f,
    };
}
