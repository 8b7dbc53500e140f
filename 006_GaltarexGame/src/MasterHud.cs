/*
 * Draws the in-match heads-up display each GUI frame from a live IMatchView, choosing between a
 * failure modal, a frozen practice modal, a waiting or lobby panel, and the full combat HUD.
 * DrawGUI opens a UiWidgets frame, re-sizes the shared text labels for the current UI scale, then
 * calls the panel painters in a fixed order so later panels paint over earlier ones, and closes
 * the frame on every exit path. The painters share a few reusable TextLabel objects as scratch:
 * Measure and Write both overwrite a label's text, so each draw sets its text again just before
 * drawing. Some state carries across frames: the banner text and its start time, the master tray
 * rect that the footer reads, the lesson tracker and the action bar's last cells.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Talnodor.TopDown.Talnodor.UI;
using Talnodor.TopDown.UI;
using BrileTec.Simulation.Snapshot;
using Galtarex.Contracts;
using Galtarex.Net;

namespace Galtarex.Game;

/// <summary>Combat instrumentation: banner, toast, lesson. Never launcher chrome.</summary>
public sealed class MasterHud : TalvoVia.GameObject
{
    /// <summary>
    /// How long a banner stays up, in seconds of Engine.ElapsedSeconds; Fade also uses it to time
    /// the 0.5 s fade-out at the end.
    /// </summary>
    private const float BannerSeconds = 6f;

    /// <summary>
    /// Fixed width of the rejection toast; its text wraps to this width minus 36 px for the tick
    /// bar and padding.
    /// </summary>
    private const float ToastWidth = 320f;

    /// <summary>
    /// Width of each fighter action cell; FitSkillName fits skill names to this width minus 12 px.
    /// </summary>
    private const float ActionCellWidth = 96f;

    private readonly IMatchView _view;

    private readonly MatchRooms _rooms;

    /// <summary>
    /// Read once in the constructor, so it picks the leave/home wording or the close wording for
    /// the whole life of this HUD.
    /// </summary>
    private readonly bool _battlefieldLaunched;

    /// <summary>
    /// Callers draw a monogram in place of the art whenever its Draw returns false.
    /// </summary>
    private readonly PaletteArtCatalog _paletteArt;

    /// <summary>
    /// Immediate-mode widget helper; it collects hit rects, focus and tooltips between the
    /// BeginFrame and EndFrame calls in DrawGUI.
    /// </summary>
    private readonly UiWidgets _widgets;

    /// <summary>
    /// Shared text labels, one per type style; SyncTypography re-applies sizes to the first seven
    /// every frame, while _skillName is sized in FitSkillName instead.
    /// </summary>
    private readonly TalvoVia.TextLabel _title;

    private readonly TalvoVia.TextLabel _body;

    private readonly TalvoVia.TextLabel _muted;

    private readonly TalvoVia.TextLabel _strong;

    private readonly TalvoVia.TextLabel _small;

    private readonly TalvoVia.TextLabel _display;

    private readonly TalvoVia.TextLabel _monogram;

    private readonly TalvoVia.TextLabel _skillName;

    /// <summary>
    /// Reused rectangle for the thin attention bar at the left edge of the toast, so no shape is
    /// allocated per frame.
    /// </summary>
    private readonly SFML.Graphics.RectangleShape _tick;

    /// <summary>
    /// Banner text on show and the Engine.ElapsedSeconds value when it first appeared; both persist
    /// across frames, so the timer restarts only when the view's banner text changes.
    /// </summary>
    private string? _bannerText;

    private float _bannerSince;

    /// <summary>
    /// Keeps the guided lesson's progress across frames, built from the observations DrawLesson
    /// feeds it.
    /// </summary>
    private readonly LessonTrack _lesson = new LessonTrack();

    /// <summary>
    /// Reads the fighter's action slots from each snapshot; it is built over the GameData/Phase1
    /// directory beside the executable.
    /// </summary>
    private readonly Talnodor.TopDown.Aldeto.AuthoritativeSlots _slots =
        new Talnodor.TopDown.Aldeto.AuthoritativeSlots(
            Path.Combine(AppContext.BaseDirectory, "GameData", "Phase1"));

    /// <summary>
    /// Fighter action bar; its Cells keep the bounds from its most recent Draw, which IsActionBarUi
    /// and the skill tooltips read.
    /// </summary>
    private readonly Talnodor.TopDown.Talnodor.UI.ActionBar _actionBar = new Talnodor.TopDown.Talnodor.UI.ActionBar(
        GameAssets.MainFont,
        UiTheme.Widgets);

    /// <summary>
    /// Tray rect from the last DrawMasterTray call; DrawFooter reads it later in the same frame to
    /// stay clear of the tray. It keeps its old value on frames where the master tray is not drawn.
    /// </summary>
    private SFML.Graphics.FloatRect _masterTray;

    /// <summary>
    /// Key bindings "1" through "5" handed to the slot reader, one per action slot.
    /// </summary>
    private static readonly string[] SlotBindings =
        Enumerable.Range(1, 5).Select(i => i.ToString()).ToArray();

    /// <summary>
    /// Unit inspection card; every delegate passed to it reads the view on each call, so the card
    /// follows seat, snapshot and layout changes without being rebuilt.
    /// </summary>
    internal Talnodor.TopDown.Talnodor.UI.UnitInspection Inspection { get; }

    public MasterHud(IMatchView view, MatchRooms rooms)
        : base(string.Empty, false)
    {
        _view = view;
        // The third delegate is true only when a snapshot exists and holds a living player for
        // this seat; the hover test builds a fresh layout and asks whether the point lies over any
        // HUD panel.
        Inspection = new Talnodor.TopDown.Talnodor.UI.UnitInspection(
            () => InspectionSource.Read(view),
            () => view.IsMasterSeat,
            () => view.Snapshot is { } snapshot
                && snapshot.Players.Any(p => p.PlayerId == view.SeatId && p.IsAlive),
            point => ResponsiveHudLayout.ForView(Engine.UiSize, view).IsOverUi(point),
            GameAssets.MainFont,
            GameAssets.MediumFont,
            UiTheme.Widgets,
            () => view.Timeline.Epoch)
        {
            // The lambda reads _widgets when it is called, not here; the field is assigned further
            // down in this constructor.
            ReviewState = UiReview.State,
            MoveHudFocus = direction => _widgets.MoveFocus(direction),
            SafeArea = () =>
            {
                // Converts the layout's SFML safe area into the UI library's own rect type.
                var sa = ResponsiveHudLayout.ForView(Engine.UiSize, view).SafeArea;
                return new Talnodor.TopDown.UI.UiRect(sa.Left, sa.Top, sa.Width, sa.Height);
            },
            ShowHelp = false
        };
        _rooms = rooms;
        _battlefieldLaunched = rooms.BattlefieldLaunched;
        _paletteArt = new PaletteArtCatalog();
        // These base sizes match the ones SyncTypography later re-applies at the current UI scale.
        _title      = Label(GameAssets.BoldFont, 20);
        _body       = Label(GameAssets.MainFont, 16);
        _muted      = Label(GameAssets.MainFont, 15);
        _strong     = Label(GameAssets.MediumFont, 17);
        _small      = Label(GameAssets.MediumFont, 13);
        _display    = Label(GameAssets.BoldFont, 28);
        _monogram   = Label(GameAssets.BoldFont, 30);
        _skillName = Label(GameAssets.MainFont, 11);
        _widgets    = new UiWidgets();
        _tick       = new SFML.Graphics.RectangleShape();
        // The action bar draws a veil over blocked cells and shows each action's cost.
        _actionBar.BlockedVeil = true;
        _actionBar.ShowCost = true;
    }

    /// <summary>
    /// Nothing is drawn in world space here; this HUD paints only in DrawGUI.
    /// </summary>
    public override void Draw()
    {
    }

    /// <summary>
    /// Each frame is one immediate-mode pass: BeginFrame with mouse and scale, label sizes synced,
    /// then either one of three full-screen states or the combat HUD. Each of the three early
    /// returns calls EndFrame itself, so every BeginFrame is paired with an EndFrame on every path.
    /// </summary>
    public override void DrawGUI()
    {
        var layout = ResponsiveHudLayout.ForView(Engine.UiSize, _view);
        _widgets.BeginFrame(Engine.MouseUiPosition, Engine.UiScale);
        // Runs before any Measure call so that measured widths reflect the current UI scale.
        SyncTypography();
        // Priority order: a failure wins over a frozen practice, which wins over a waiting status
        // line; only when none applies does the combat HUD draw.
        if (_view.Failure is { } failure)
        {
            DrawFailure(failure);
            _widgets.EndFrame();
            return;
        }

        // Frozen practice covers briefing, waiting for ready and pause, but is skipped once the
        // match has finished so the results screen can show.
        if (_view is MatchDirector director && director.Practice.Frozen && !_view.IsFinished)
        {
            DrawPractice(director);
            _widgets.EndFrame();
            return;
        }

        // Any non-empty status line replaces the combat HUD with the waiting or lobby panel.
        if (_view.StatusLine is { Length: > 0 } wait)
        {
            DrawWaiting(wait);
            _widgets.EndFrame();
            return;
        }

        // Draw order is stacking order: later calls paint over earlier ones, so the banner, toast
        // and lesson sit above the trays and prompts.
        DrawPhase(layout);
        DrawStatus(layout);
        DrawParty(layout);
        DrawUtility(layout);
        // The master gets the tool tray and the spawn/trap palette; a fighter gets the health and
        // action tray in the palette slot instead.
        if (_view.IsMasterSeat)
        {
            DrawMasterTray(layout);
            DrawPalette(layout);
        }
        else
        {
            DrawFighterTray(layout);
        }

        DrawPrompts(layout);
        DrawBanner(layout);
        DrawToast(layout);
        DrawLesson(layout);
        DrawFooter(layout);

        // A finished match with a result shows the full results modal; without one, only the
        // outcome pill is drawn.
        if (_view.IsFinished && _view.Result is { } result)
        {
            DrawResults(result);
        }
        else if (_view.IsFinished)
        {
            DrawOutcome(layout);
        }

        // Inspection is suppressed after the match ends; DrawResults also dismisses it.
        if (!_view.IsFinished)
        {
            Inspection.Draw();
        }

        _widgets.EndFrame();
    }

    /// <summary>
    /// Draws the top pill: the phase title with an optional hint line, the countdown on the right
    /// and a thin progress bar along the bottom. Nothing draws while the phase is Inactive.
    /// </summary>
    private void DrawPhase(ResponsiveHudLayout layout)
    {
        if (_view.MatchPhase == MatchPhase.Inactive)
        {
            return;
        }

        var rect = layout.Phase;
        var remaining = _view.PhaseRemainingTicks;
        // Urgent when 0 to 250 ticks remain, both inclusive; a negative count means no countdown
        // and is never urgent.
        var urgent = remaining is >= 0 and <= 250;
        var clock = HudText.Clock(remaining);
        var hint = HudText.PhaseHint(_view.MatchPhase, _view.ReadySeats, _view.ReadySeatsNeeded);
        var boss = _view.IsBossWave && _view.MatchPhase == MatchPhase.Fighting;

        _widgets.Face(rect, UiTheme.Surface, rect.Height / 2f, null, 1.5f, false);

        const float edge = 24f;
        // A negative remainder hides the clock, which also hands its width to the title.
        if (remaining < 0)
        {
            clock = string.Empty;
        }

        var clockWidth = clock.Length == 0 ? 0f : Measure(_strong, clock);
        // Room for title and hint after 24 px padding per side, the clock and a 12 px gap; a 400
        // px pill with a 50 px clock leaves 400 - 48 - 50 - 12 = 290 px. It is clamped at zero for
        // very narrow pills.
        var titleLimit = Math.Max(0f, rect.Width - 2f * edge - clockWidth - 12f);
        var title = HudText.PhaseTitle(_view.MatchPhase, _view.WaveIndex, _view.WaveCount, _view.IsBossWave);
        // With a hint the title moves up to y+6 so the hint fits at y+27; without one it sits at
        // y+14. Boss waves in the fighting phase colour the title as attention.
        Write(_strong, UiText.Ellipsize(_strong, title, titleLimit), rect.Left + edge,
            rect.Top + (hint.Length > 0 ? 6f : 14f), boss ? UiTheme.Attention : UiTheme.TextHeader);
        if (hint.Length > 0)
        {
            Write(_small, UiText.Ellipsize(_small, hint, titleLimit), rect.Left + edge, rect.Top + 27f, UiTheme.TextMuted);
        }

        if (clock.Length > 0)
        {
            Write(_strong, clock, rect.Left + rect.Width - edge - clockWidth, rect.Top + 14f,
                urgent ? UiTheme.Attention : UiTheme.Text);
        }

        // The bar value is clamped at zero so a negative remainder draws empty; no bar is drawn
        // when the total is not positive.
        if (_view.PhaseTotalTicks > 0)
        {
            _widgets.Bar(new SFML.Graphics.FloatRect(rect.Left + edge, rect.Top + rect.Height - 8f,
                    rect.Width - 2f * edge, 3f), Math.Max(0, remaining), _view.PhaseTotalTicks,
                urgent ? UiTheme.Attention : UiTheme.Accent);
        }

        // Hover information over the whole pill shows the elapsed match time.
        _widgets.Information("phase", rect, Loc.T("phase.detail", ("elapsed", HudText.Clock(_view.MatchElapsedTicks))));
    }

    /// <summary>
    /// Draws the left status panel as a column of lines, each ellipsized to the panel width minus
    /// 32 px padding.
    /// </summary>
    private void DrawStatus(ResponsiveHudLayout layout)
    {
        var rect = layout.Status;
        _widgets.Face(rect, UiTheme.Surface, null, null, 1.5f, false);
        var x = rect.Left + 16f;
        var y = rect.Top + 12f;
        var width = rect.Width - 32f;
        // Writes one line at the current y and advances y by 22 px; it captures x, y and width
        // from the enclosing method.
        void Line(TalvoVia.TextLabel label, string text, SFML.Graphics.Color color)
        {
            Write(label, UiText.Ellipsize(label, text, width), x, y, color);
            y += 22f;
        }

        Write(_title, UiText.Ellipsize(_title, Loc.Source(_view.ScenarioName), width), x, y, UiTheme.TextHeader);
        // The scenario title takes 30 px, taller than the 22 px body lines below it.
        y += 30f;
        // Master, fighter with a known class, or a generic fighter when the class id is empty.
        var role = _view.IsMasterSeat ? Loc.T("hud.role.master") : _view.SeatClassId.Length > 0 ? Loc.T("hud.role.fighterClass", ("class", HudText.ClassName(_view.SeatClassId))) : Loc.T("hud.role.fighter");
        Line(_body, role, UiTheme.Accent);
        Line(_body, Loc.T(_view.IsMasterSeat ? "hud.goal.master" : "hud.goal.fighter"), UiTheme.Text);
        Line(_muted, Loc.T("hud.count", ("enemies", _view.MasterUnits), ("fighters", _view.LiveChallengers)), UiTheme.TextMuted);
        if (_view.IsMasterSeat)
        {
            // The budget shows as current/max only when a positive maximum exists, otherwise the
            // bare current value in the locale's culture.
            var budget = _view.LiveBudgetMax > 0
                ? $"{_view.LiveBudget}/{_view.LiveBudgetMax}"
                : _view.LiveBudget.ToString(Loc.Culture);
            Line(_muted, Loc.T("hud.budget", ("budget", budget), ("traps", _view.Traps.Count), ("max", _view.MaxLiveTraps)),
                _view.LiveBudget <= 0 ? UiTheme.Attention : UiTheme.TextMuted);
            // Possession line colour: attention while something is possessed (non-zero id), dim
            // while cooling down, success when possession is ready.
            Line(_muted, HudText.Possession(_view.PossessedEntityId, _view.PossessionCooldownTicks),
                _view.PossessedEntityId != 0 ? UiTheme.Attention :
                _view.PossessionCooldownTicks > 0 ? UiTheme.TextDim : UiTheme.Success);
        }

        // Remote sessions add a link status line when they report one.
        if (_view is RemoteMatchDirector remote && remote.LinkStatusLine is { Length: > 0 } link)
        {
            Line(_muted, link, UiTheme.TextDim);
        }
    }

    /// <summary>
    /// Lists players inside the arena with name and health, one row each, up to the layout's row
    /// limit.
    /// </summary>
    private void DrawParty(ResponsiveHudLayout layout)
    {
        var rect = layout.Party;
        var snapshot = _view.Snapshot;
        // A zero height means the layout has no party panel at this size.
        if (rect.Height <= 0f || snapshot is null)
        {
            return;
        }

        _widgets.Face(rect, UiTheme.Surface, null, null, 1.5f, false);
        // Only remote sessions report piloted seats; local play uses an empty list.
        var piloted = _view is RemoteMatchDirector r
            ? r.PilotedSeats
            : Array.Empty<PilotedSeatView>();
        var left = rect.Left + 16f;
        var right = rect.Left + rect.Width - 16f;
        // The name column takes 42% of the width; the health bar fills the space up to 62 px
        // before the right edge, where the numeric readout goes, and is never narrower than 24 px.
        var nameWidth = rect.Width * 0.42f;
        var healthLeft = left + nameWidth + 8f;
        var healthWidth = Math.Max(24f, right - 62f - healthLeft);
        var shown = 0;
        foreach (var player in snapshot.Players)
        {
            // Players outside the arena bounds are skipped before the row limit check, so they
            // never use up a row.
            if (!_view.Arena.Contains(player.X, player.Y))
            {
                continue;
            }

            if (shown >= ResponsiveHudLayout.MaximumPartyRows)
            {
                break;
            }

            var rowY = rect.Top + 10f + shown * ResponsiveHudLayout.PartyRowHeight;
            // The local director never marks a row as the viewer; only other views tag their own
            // seat as you.
            var self = _view is not MatchDirector
                       && player.PlayerId == _view.SeatId;
            // A player counts as a bot if the local session marks its seat as a bot, a remote
            // session lists it as piloted, or its username starts with "Bot-".
            var bot = _view is MatchDirector d
                      && d.Session?.World.Seats.Any(seat => seat.Id == player.PlayerId && seat.IsBot) == true;
            bot |= piloted.Any(seat => seat.SeatId == player.PlayerId);
            bot |= player.Username?.StartsWith("Bot-", StringComparison.Ordinal) == true;
            var name = SeatName(player.Username, player.PlayerId, self, bot);
            Write(_muted, UiText.Ellipsize(_muted, name, nameWidth), left, rowY,
                !player.IsAlive ? UiTheme.TextDim : self ? UiTheme.Accent : UiTheme.Text);
            if (player.IsAlive)
            {
                // Fraction for the bar colour, clamped to 0..1 and zero when the maximum is not
                // positive; the bar itself gets the raw values.
                var fraction = player.MaxHealth > 0f ? Math.Clamp(player.Health / player.MaxHealth, 0f, 1f) : 0f;
                _widgets.Bar(new SFML.Graphics.FloatRect(healthLeft, rowY + 7f, healthWidth, 6f),
                    player.Health, player.MaxHealth, UiTheme.Health(fraction));
                // Right-aligned readout such as 45/120, rounded to whole numbers.
                var conditionText = $"{player.Health:0}/{player.MaxHealth:0}";
                Write(_small, conditionText, right - Measure(_small, conditionText), rowY + 2f,
                    UiTheme.TextMuted);
            }
            else
            {
                var down = Loc.T("hud.party.down");
                Write(_small, down, right - Measure(_small, down), rowY + 2f, UiTheme.Invalid);
            }

            // Only rows actually drawn advance the counter and thus the row position.
            shown++;
        }
    }

    /// <summary>
    /// Builds a row's display name. The viewer's own row always reads as you; otherwise a blank
    /// username becomes a seat label with the player id and a non-blank one is trimmed. For a bot
    /// named like "Bot-2 (ranger)", the text between the first '(' and the last ')' goes through
    /// HudText.ClassName before being wrapped in the bot label.
    /// </summary>
    internal static string SeatName(string? username, int playerId, bool self, bool bot)
    {
        if (self)
        {
            return Loc.T("hud.party.you");
        }

        var label = string.IsNullOrWhiteSpace(username)
            ? Loc.T("hud.party.seat", ("seat", playerId))
            : username.Trim();
        if (bot)
        {
            var open = label.IndexOf('(');
            var close = label.LastIndexOf(')');
            // open > 0 excludes a '(' at the very start and close > open needs a ')' after it; a
            // bot label failing either keeps its whole name.
            if (label.StartsWith("Bot-", StringComparison.Ordinal) && open > 0 && close > open)
            {
                label = HudText.ClassName(label[(open + 1)..close]);
            }

            return Loc.T("hud.party.bot", ("name", label));
        }

        return label;
    }

    /// <summary>
    /// Draws the round utility buttons at the right end of the utility strip: help always, pause
    /// only for an unfinished local match, and leave or close last.
    /// </summary>
    private void DrawUtility(ResponsiveHudLayout layout)
    {
        var buttons = new List<(string Id, string Label, string Tooltip)>(3)
        {
            ("help", "?", Loc.T("utility.help", ("key", ControlLegend.Help.Chord)))
        };
        if (_view is MatchDirector && !_view.IsFinished)
        {
            buttons.Add(("pause", "pause", Loc.T("utility.pause", ("key", ControlLegend.Pause.Chord))));
        }
        buttons.Add(("leave", "×", Loc.T(_battlefieldLaunched ? "utility.leave" : "utility.close", ("key", ControlLegend.ExitMatch.Chord))));

        // Right-aligns the row of n 36 px buttons with 8 px gaps; three buttons span 3 * 36 + 2 *
        // 8 = 124 px, and each next button starts 44 px further right.
        var x = layout.Utility.Left + layout.Utility.Width - buttons.Count * 36f - (buttons.Count - 1) * 8f;
        var mouse = _widgets.Mouse;
        foreach (var button in buttons)
        {
            var rect = new SFML.Graphics.FloatRect(x, layout.Utility.Top, 36f, 36f);
            // Hot under the mouse or when keyboard focus holds this id; the focused button also
            // gets an accent outline at alpha 140.
            var hot = rect.Contains(mouse.X, mouse.Y) || _widgets.FocusedId == button.Id;
            _widgets.Face(rect, hot ? UiTheme.ButtonHover : UiTheme.Surface, 18f,
                _widgets.FocusedId == button.Id
                    ? new SFML.Graphics.Color(UiTheme.Accent.R, UiTheme.Accent.G, UiTheme.Accent.B, 140)
                    : null);
            // Pause is drawn as two bars instead of text; the check compares the label, which for
            // pause is the same string as its id.
            if (button.Label == "pause")
            {
                _widgets.Panel(rect.Left + 13f, rect.Top + 11f, 3.5f, 14f, UiTheme.Text);
                _widgets.Panel(rect.Left + 19.5f, rect.Top + 11f, 3.5f, 14f, UiTheme.Text);
            }
            else
            {
                var w = Measure(_strong, button.Label);
                Write(_strong, button.Label, rect.Left + (36f - w) / 2f, rect.Top + 7f,
                    button.Id == "leave" ? UiTheme.Invalid : UiTheme.Text);
            }

            // Registered every frame so clicks and focus resolve against this frame's rects.
            _widgets.Hits.Add((button.Id, rect));
            if (hot)
            {
                _widgets.QueueTooltip(rect, button.Tooltip);
            }

            x += 44f;
        }
    }

    /// <summary>
    /// Clickable rects collected by the widgets during this frame, such as the utility buttons
    /// added above.
    /// </summary>
    internal IReadOnlyList<(string Id, SFML.Graphics.FloatRect Rect)> VerbHits => _widgets.Hits;

    internal string? FocusedAction => _widgets.FocusedAction;

    /// <summary>
    /// Centre of the first hit rect whose id matches the focused action; null when nothing is
    /// focused or that id has no rect this frame.
    /// </summary>
    internal SFML.System.Vector2f? FocusedPoint
    {
        get
        {
            var id = _widgets.FocusedAction;
            return id is null
                ? null
                : _widgets.Hits.Where(hit => hit.Id == id)
                    .Select(hit => (SFML.System.Vector2f?)new SFML.System.Vector2f(
                        hit.Bounds.Left + hit.Bounds.Width / 2f, hit.Bounds.Top + hit.Bounds.Height / 2f))
                    .FirstOrDefault();
        }
    }

    /// <summary>
    /// Hit test against the action bar cells from its last draw; the SFML point is converted to a
    /// System.Numerics vector for the cell bounds.
    /// </summary>
    internal bool IsActionBarUi(SFML.System.Vector2f point) =>
        _actionBar.Cells.Any(c => c.Bounds.Contains(new System.Numerics.Vector2(point.X, point.Y)));

    /// <summary>
    /// Fighter tray: a health bar on top and the action bar below it, with tooltips for skills that
    /// have a description or a shortened name.
    /// </summary>
    private void DrawFighterTray(ResponsiveHudLayout layout)
    {
        var rect = layout.Palette;
        _widgets.Face(rect, UiTheme.Surface, 16f, null, 1.5f, false);
        var healthRect = new SFML.Graphics.FloatRect(rect.Left + 12f, rect.Top + 12f, rect.Width - 24f, 20f);
        var own = OwnSeat();
        // A living own seat shows its real health; otherwise an empty red bar with a waiting label
        // when the seat is not in the snapshot yet, or a down label when it is dead.
        if (own is { IsAlive: true } ownAlive)
        {
            var fraction = ownAlive.MaxHealth > 0f ? Math.Clamp(ownAlive.Health / ownAlive.MaxHealth, 0f, 1f) : 0f;
            _widgets.Bar(healthRect, ownAlive.Health, ownAlive.MaxHealth, UiTheme.Health(fraction));
            var text = $"{ownAlive.Health:0} / {ownAlive.MaxHealth:0}";
            Write(_small, text, healthRect.Left + (healthRect.Width - Measure(_small, text)) / 2f,
                healthRect.Top + 1f, new SFML.Graphics.Color(20, 28, 28));
        }
        else
        {
            _widgets.Bar(healthRect, 0f, 1f, UiTheme.Invalid);
            var down = Loc.T(own is null ? "hud.vitals.waiting" : "hud.vitals.down");
            Write(_small, down, healthRect.Left + (healthRect.Width - Measure(_small, down)) / 2f,
                healthRect.Top + 1f, UiTheme.Invalid);
        }

        // Refreshes the slot actions for this seat and class from the current snapshot before
        // drawing.
        _slots.Read(_view.Snapshot, _view.SeatId, _view.SeatClassId, SlotBindings);
        // Maps each binding to its full localized name so the tooltip can show it after
        // FitSkillName shortens the cell label.
        Dictionary<string, string> fullNames = new Dictionary<string, string>(StringComparer.Ordinal);
        // ToArray forces the Select at once, so fullNames is filled before the cell loop reads it.
        // Each action is copied with a fitted name and a localized description; an empty or null
        // description passes through unchanged.
        var actions = _slots.Actions.Select(action =>
        {
            string full = Loc.Source(action.Name);
            fullNames[action.Binding] = full;
            return action with
            {
                Name = FitSkillName(full, ActionCellWidth - 12f),
                Description = action.Description is { Length: > 0 }
                    ? Loc.Source(action.Description)
                    : action.Description,
            };
        }).ToArray();
        // The action bar sits 8 px under the health bar, 96 px tall, with 96 px cells and 8 px
        // gaps.
        _actionBar.Draw(Engine, actions,
            new Talnodor.TopDown.UI.UiRect(rect.Left + 12f, healthRect.Top + healthRect.Height + 8f, rect.Width - 24f, 96f),
            ActionCellWidth,
            8f);
        foreach (var cell in _actionBar.Cells)
        {
            var b = cell.Bounds;
            // Falls back to the cell's own name when its binding was not among the actions just
            // built.
            var fullName = fullNames.GetValueOrDefault(cell.State.Binding, cell.State.Name);
            var description = cell.State.Description;
            // A description earns a two-line tooltip of full name and description; without one, a
            // tooltip appears only if the cell shows a shortened name.
            if (description is { Length: > 0 })
            {
                _widgets.Information($"skill-{cell.State.Binding}", new SFML.Graphics.FloatRect(b.X, b.Y, b.Width, b.Height),
                    fullName + "\n" + description);
            }
            else if (!string.Equals(fullName, cell.State.Name, StringComparison.Ordinal))
            {
                _widgets.Information($"skill-{cell.State.Binding}", new SFML.Graphics.FloatRect(b.X, b.Y, b.Width, b.Height), fullName);
            }
        }
    }

    /// <summary>
    /// Sizes and draws the master's tool tray: three main tools, then as many trigger buttons as
    /// fit.
    /// </summary>
    private void DrawMasterTray(ResponsiveHudLayout layout)
    {
        // Widest tray the layout allows, measured before any trigger buttons are sized.
        var fullWidth = ResponsiveHudLayout.For(Engine.UiSize, true, _view.ActiveTool, 2, 0, 0).Tray.Width;
        var active = !_view.IsFinished;
        MasterTool[] mainTools = [MasterTool.Possess, MasterTool.Spawn, MasterTool.Trap];
        var mainLabels = mainTools.Select(tool => Loc.T("tool." + tool.ToString().ToLowerInvariant())).ToArray();
        // Each main tool button is its label width plus 40 px, at least 84 px; the buttons are
        // separated by 8 px.
        var mainWidths = mainLabels.Select(label => Math.Max(84f, Measure(_strong, label) + 40f)).ToArray();
        var required = mainWidths.Sum() + (mainTools.Length - 1) * 8f;
        var available = fullWidth - 24f;
        // Only slots that have a bound trigger key are offered, capped at
        // MasterInput.BoundTriggerSlots.
        var slotCount = Math.Min(_view.CreatorSlots.Count, MasterInput.BoundTriggerSlots);
        var triggers = new List<(int Slot, string Label, float Width)>(slotCount);
        // Adds triggers greedily in slot order and stops at the first that does not fit, so a
        // later, shorter label is never tried. With 600 px available and main tools at 290 px, a
        // 200 px trigger after the 16 px gap brings the total to 506; a 150 px one after an 8 px
        // gap would reach 664 and ends the loop.
        for (var slot = 0; slot < slotCount; slot++)
        {
            var label = TriggerLabel(slot);
            // Trigger width is the label plus 78 px, capped at 280 px.
            var width = Math.Min(280f, Measure(_strong, label) + 78f);
            var gap = triggers.Count == 0 ? 16f : 8f;
            if (required + gap + width > available)
            {
                break;
            }

            triggers.Add((slot, label, width));
            required += gap + width;
        }

        // The tray shrinks to its content plus 12 px padding per side, never wider than the full
        // width.
        var trayWidth = Math.Min(fullWidth, required + 24f);
        // The chosen width is written back to the view, and the layout is then asked for the tray
        // rect at that width.
        _view.MasterTrayWidth = trayWidth;
        var rect = ResponsiveHudLayout.For(Engine.UiSize, true, _view.ActiveTool, 2, 0, trayWidth).Tray;
        // Kept for DrawFooter, which runs later in the same frame.
        _masterTray = rect;
        _widgets.Face(rect, UiTheme.Surface, 16f, null, 1.5f, false);
        var x = rect.Left + 12f;
        var y = rect.Top + (rect.Height - 34f) / 2f;
        for (var i = 0; i < mainTools.Length; i++)
        {
            var tool = mainTools[i];
            // Possess is always available; spawn and trap need a non-empty palette.
            var toolAvailable = tool switch
            {
                MasterTool.Possess => true,
                MasterTool.Spawn => _view.SpawnPalette.Count > 0,
                _ => _view.TrapPalette.Count > 0
            };
            // A finished match disables every tool with one reason; an empty palette gives a
            // separate reason.
            _widgets.Toggle(new UiButton
            {
                Id = "tool-" + tool.ToString().ToLowerInvariant(),
                Label = mainLabels[i],
                Selected = _view.ActiveTool == tool,
                DisabledReason = !active ? Loc.T("tool.matchOver") : toolAvailable ? null : Loc.T("tool.empty")
            }, x, y, mainWidths[i]);
            x += mainWidths[i] + 8f;
        }

        // Extra 8 px so the gap before the first trigger is 16 px, matching the measurement above.
        x += 8f;
        foreach (var trigger in triggers)
        {
            // The key cap shows the 1-based slot number; triggers are disabled only when the match
            // is over.
            _widgets.Toggle(new UiButton
            {
                Id = $"trigger-{trigger.Slot}",
                Label = trigger.Label,
                KeyCap = (trigger.Slot + 1).ToString(Loc.Culture),
                DisabledReason = active ? null : Loc.T("tool.matchOver")
            }, x, y, trigger.Width);
            x += trigger.Width + 8f;
        }
    }

    /// <summary>
    /// Labels a trigger button from the local scenario: the first trigger whose On equals
    /// "creatorFire:" plus the slot, ignoring case, and within it the first action that spawns
    /// units or places a trap. Remote views have no session here and always get the generic slot
    /// label, as does a trigger with neither action.
    /// </summary>
    private string TriggerLabel(int index)
    {
        var slot = _view.CreatorSlots[index];
        var trigger = (_view is MatchDirector d ? d.Session?.Scenario : null)?.Triggers
            .FirstOrDefault(t => string.Equals(t.On, "creatorFire:" + slot, StringComparison.OrdinalIgnoreCase));
        foreach (var action in trigger?.Do ?? Array.Empty<ScenarioAction>())
        {
            if (action.Spawn is { } spawn)
            {
                return Loc.N("trigger.spawn", spawn.Count, ("unit", HudText.PaletteName(spawn.Unit, false)));
            }

            if (action.Trap is { } trap)
            {
                return Loc.T("trigger.trap", ("trap", HudText.PaletteName(trap.Kind, true)));
            }
        }

        return Loc.T("trigger.slot", ("slot", slot));
    }

    /// <summary>
    /// Draws the master's palette cards for the active tool with cost and affordability, and the
    /// drag ghost on top while dragging.
    /// </summary>
    private void DrawPalette(ResponsiveHudLayout layout)
    {
        var rect = layout.Palette;
        // A zero width means no palette at this layout.
        if (rect.Width <= 0f)
        {
            return;
        }

        // The trap tool shows the trap list; every other tool, Possess included, shows the spawn
        // list.
        var trapMode = _view.ActiveTool == MasterTool.Trap;
        var names = trapMode ? _view.TrapPalette : _view.SpawnPalette;
        var costs = trapMode ? _view.TrapPaletteCosts : _view.SpawnPaletteCosts;
        _widgets.Face(rect, UiTheme.Surface, null, null, 1.5f, false);

        foreach (var card in layout.PaletteCards(names.Count, _view.SelectedPaletteIndex))
        {
            var name = names[card.Index];
            // A missing cost entry counts as zero, so that card shows as affordable.
            var needed = card.Index < costs.Count ? costs[card.Index] : 0;
            var selected = card.Index == _view.SelectedPaletteIndex;
            // Affordable when the cost does not exceed the live budget; unaffordable cards get
            // greyed art and a red cost.
            var affordable = needed <= _view.LiveBudget;
            _widgets.Face(card.Rect, selected ? WidgetTheme.Blend(UiTheme.SurfaceRaised, UiTheme.Accent, 0.16f) : UiTheme.SurfaceRaised, 10f,
                selected ? UiTheme.Accent : null);
            var artRect = new SFML.Graphics.FloatRect(card.Rect.Left + 8f, card.Rect.Top + 6f,
                card.Rect.Width - 16f, 66f);
            var drew = _paletteArt.Draw(Engine.Window, name, artRect,
                affordable ? SFML.Graphics.Color.White : new SFML.Graphics.Color(150, 156, 152, 180));
            // Without art, a monogram of the name is written at the art position.
            if (!drew)
            {
                Write(_monogram, PaletteArtCatalog.Monogram(name), card.Rect.Left + 14f, card.Rect.Top + 18f,
                    affordable ? UiTheme.Accent : UiTheme.TextMuted);
            }

            Write(_small, UiText.Ellipsize(_small, HudText.PaletteName(name, trapMode), card.Rect.Width - 20f),
                card.Rect.Left + 10f, card.Rect.Top + 76f, affordable ? UiTheme.Text : UiTheme.TextMuted);
            Write(_small, Loc.T("hud.cost", ("cost", needed)), card.Rect.Left + 10f, card.Rect.Top + 95f,
                affordable ? UiTheme.TextMuted : UiTheme.Invalid);
        }

        // Drawn after all cards so the ghost paints above them.
        if (_view.PaletteDragActive)
        {
            DrawDragGhost(names);
        }
    }

    /// <summary>
    /// Draws the selected palette entry at the mouse while dragging: a 78 px box centred on the
    /// cursor holding 68 px art or a monogram. An out-of-range selection draws nothing.
    /// </summary>
    private void DrawDragGhost(IReadOnlyList<string> names)
    {
        var index = _view.SelectedPaletteIndex;
        if (index < 0 || index >= names.Count)
        {
            return;
        }

        var mouse = Engine.MouseUiPosition;
        _widgets.Face(new SFML.Graphics.FloatRect(mouse.X - 39f, mouse.Y - 39f, 78f, 78f),
            new SFML.Graphics.Color(25, 38, 37, 220), 12f, UiTheme.Accent);
        var art = new SFML.Graphics.FloatRect(mouse.X - 34f, mouse.Y - 34f, 68f, 68f);
        if (!_paletteArt.Draw(Engine.Window, names[index], art, new SFML.Graphics.Color(255, 255, 255, 224)))
        {
            Write(_monogram, PaletteArtCatalog.Monogram(names[index]), mouse.X - 18f, mouse.Y - 22f, UiTheme.Accent);
        }
    }

    /// <summary>
    /// Draws the prompt chips in the prompts area, wrapped into rows and anchored to its bottom
    /// edge.
    /// </summary>
    private void DrawPrompts(ResponsiveHudLayout layout)
    {
        // Keeps clickable verbs that apply now: help and leave are left to the utility buttons,
        // release only while possessing, ready only in briefing or ready phases, palette stepping
        // only outside Possess, and trigger verbs never, since the tray carries them.
        var verbs = MatchVerbBar.For(_view.IsMasterSeat, _view.CreatorSlots, _view.ActiveTool, _battlefieldLaunched)
            .Where(verb => verb.Clickable && verb.Id switch
            {
                "help" or "leave" => false,
                "release" => _view.PossessedEntityId != 0,
                "ready" => _view.MatchPhase is MatchPhase.Briefing or MatchPhase.Ready,
                "pick-prev" or "pick-next" => _view.ActiveTool != MasterTool.Possess,
                _ => !verb.Id.StartsWith("trigger-", StringComparison.Ordinal)
            })
            .ToArray();
        if (verbs.Length == 0 || _view.IsFinished)
        {
            return;
        }

        var innerWidth = layout.Prompts.Width - 20f;
        var lines = new List<List<MatchVerb>> { new() };
        float lineWidth = 0f, longest = 0f;
        // Greedy wrap: lineWidth keeps a trailing 14 px gap after each chip, so the test includes
        // the gap before the next one. A row always takes its first chip even if that chip alone
        // is too wide, and longest drops the final gap.
        foreach (var verb in verbs)
        {
            var size = _widgets.MeasureVerbChip(verb.KeyCap, verb.Label);
            if (lines[^1].Count > 0 && lineWidth + size > innerWidth)
            {
                lines.Add([]);
                lineWidth = 0f;
            }

            lines[^1].Add(verb);
            lineWidth += size + 14f;
            longest = Math.Max(longest, lineWidth - 14f);
        }

        // Rows are 26 px with 6 px between and 10 px padding top and bottom, so two rows give 2 *
        // 26 + 6 + 20 = 78 px; the panel is as wide as the longest row plus padding.
        var height = lines.Count * 26f + (lines.Count - 1) * 6f + 20f;
        var top = layout.Prompts.Top + layout.Prompts.Height - height;
        _widgets.Face(new SFML.Graphics.FloatRect(layout.Prompts.Left, top, longest + 20f, height),
            UiTheme.Surface, null, null, 1.5f, false);
        var y = top + 10f;
        foreach (var line in lines)
        {
            var x = layout.Prompts.Left + 10f;
            foreach (var verb in line)
            {
                _widgets.VerbChip(verb.Id, x, y, verb.KeyCap, verb.Label, true);
                x += _widgets.MeasureVerbChip(verb.KeyCap, verb.Label) + 14f;
            }

            // 32 px steps match the 26 px row plus 6 px gap used in the height.
            y += 32f;
        }
    }

    /// <summary>
    /// Shows the view's banner for BannerSeconds after its text first changes, centred below the
    /// phase pill and fading in and out.
    /// </summary>
    private void DrawBanner(ResponsiveHudLayout layout)
    {
        var current = HudText.Banner(_view.Banner);
        // A null banner does not clear the old text, which simply runs out; the same text seen
        // again does not restart the timer.
        if (current is not null && current != _bannerText)
        {
            _bannerText = current;
            _bannerSince = Engine.ElapsedSeconds;
        }

        if (_bannerText is null || Engine.ElapsedSeconds - _bannerSince > BannerSeconds || _view.IsFinished)
        {
            return;
        }

        // At most 560 px and 24 px narrower than the safe area; the box then shrinks to the widest
        // wrapped line plus 40 px.
        var width = Math.Min(560f, layout.SafeArea.Width - 24f);
        var body = UiText.Wrap(_body, _bannerText, width - 40f);
        var lines = body.Split('\n').Length;
        var textWidth = body.Split('\n').Max(line => Measure(_body, line));
        var w = Math.Min(width, textWidth + 40f);
        var h = 20f + lines * 22f;
        // Alpha from Fade, applied to both the fill and the text.
        var alpha = Fade(Engine.ElapsedSeconds - _bannerSince, BannerSeconds);
        var rect = new SFML.Graphics.FloatRect((Engine.UiSize.X - w) / 2f, layout.Phase.Top + layout.Phase.Height + 8f, w, h);
        _widgets.Face(rect, WithAlpha(UiTheme.SurfaceRaised, alpha), Math.Min(18f, h / 2f), null, 1.5f, false);
        Write(_body, body, rect.Left + 20f, rect.Top + 9f, WithAlpha(UiTheme.Attention, alpha));
    }

    /// <summary>
    /// Shows the last rejected action as a toast near the top right, left of the palette when one
    /// is shown.
    /// </summary>
    private void DrawToast(ResponsiveHudLayout layout)
    {
        if (_view.LastRejection is not { Length: > 0 } rejection || _view.IsFinished)
        {
            return;
        }

        var wrapped = UiText.Wrap(_muted, rejection, ToastWidth - 36f);
        // 20 px per wrapped line plus 20 px padding; the tick bar spans the height minus that
        // padding.
        var height = 20f + wrapped.Split('\n').Length * 20f;
        var right = layout.Palette.Width > 0f ? layout.Palette.Left - 8f : Engine.UiSize.X - 12f;
        var top = layout.Utility.Top + layout.Utility.Height + 8f;
        if (Inspection.State.Selected.HasValue)
        {
            // The pinned card occupies 124 px from SafeArea.Top + 8
            top = MathF.Max(top, layout.SafeArea.Top + 8f + 124f + 8f);
        }

        var rect = new SFML.Graphics.FloatRect(right - ToastWidth, top, ToastWidth, height);
        _widgets.Face(rect, UiTheme.SurfaceRaised, 9f, null, 1.5f, true);
        _tick.Position = new SFML.System.Vector2f(rect.Left + 10f, rect.Top + 10f);
        _tick.Size = new SFML.System.Vector2f(3f, height - 20f);
        _tick.FillColor = UiTheme.Attention;
        Engine.Window.Draw(_tick);
        Write(_muted, wrapped, rect.Left + 22f, rect.Top + 9f, UiTheme.Text);
    }

    /// <summary>
    /// Guided lesson hint for a living fighter in a local plan with guided learning on; it feeds
    /// the tracker each frame, then shows the current step's key and text.
    /// </summary>
    private void DrawLesson(ResponsiveHudLayout layout)
    {
        if (_view.IsMasterSeat || _view.IsFinished || _rooms.ActiveLocalPlan?.GuidedLearning != true)
        {
            return;
        }

        var own = OwnSeat();
        if (own is not { IsAlive: true })
        {
            return;
        }

        // Observes position, an attack click not over the HUD, any cast key held, whether a boss
        // wave is being fought, and the time.
        _lesson.Observe(own.Value.X, own.Value.Y,
            Engine.IsMouseButtonPressed(ControlLegend.ChallengerPrimary.MouseButton!.Value)
            && !layout.IsOverUi(Engine.MouseUiPosition),
            ControlLegend.Cast.Keys.Any(Engine.IsKeyPressed),
            _view.IsBossWave && _view.MatchPhase == MatchPhase.Fighting,
            Engine.ElapsedSeconds);
        if (_lesson.Current is not { } step)
        {
            return;
        }

        // Move, attack and skill steps map to their controls; any other step shows the jump chord
        // with the boss text.
        var (chord, text) = step switch
        {
            LessonStep.Move => (ControlLegend.Move.Chord, Loc.T("lesson.move")),
            LessonStep.Attack => (ControlLegend.ChallengerPrimary.Chord, Loc.T("lesson.attack")),
            LessonStep.Skill => (ControlLegend.Cast.Chord, Loc.T("lesson.skill")),
            _ => (ControlLegend.Jump.Chord, Loc.T("lesson.boss"))
        };
        var chordWidth = _widgets.MeasureVerbChip(chord, string.Empty);
        // Width fits the chord chip and the text plus 44 px, limited to the safe area; the text is
        // ellipsized to what remains.
        var width = Math.Min(layout.SafeArea.Width, chordWidth + Measure(_body, text) + 44f);
        // Sits 8 px above the fighter's tray.
        var rect = new SFML.Graphics.FloatRect((Engine.UiSize.X - width) / 2f, layout.Palette.Top - 8f - 44f, width, 44f);
        _widgets.Face(rect, UiTheme.SurfaceRaised, 22f, null, 1.5f, true);
        _widgets.VerbChip(null, rect.Left + 16f, rect.Top + 9f, chord, string.Empty);
        Write(_body, UiText.Ellipsize(_body, text, rect.Width - chordWidth - 40f), rect.Left + 22f + chordWidth, rect.Top + 11f, UiTheme.Text);
    }

    /// <summary>
    /// Draws the mode and version at the bottom right in outlined text, trimming it to fit.
    /// </summary>
    private void DrawFooter(ResponsiveHudLayout layout)
    {
        // Mode + version doubles as the in-match build identity
        string version;
        // Local play, whether by local director or an active local plan, reads as solo; a public
        // remote match as public; anything else as LAN.
        if (_view is MatchDirector || _rooms.ActiveLocalPlan is not null)
        {
            version = Loc.T("footer.solo");
        }
        else if (_view is RemoteMatchDirector remote && remote.IsPublic)
        {
            version = Loc.T("footer.public");
        }
        else
        {
            version = Loc.T("footer.lan");
        }

        version += " · " + GameOptions.DisplayVersion;
        // The right edge sits left of the palette when one is shown; the left limit is the master
        // tray's right edge plus 8 px, or 0 for fighters.
        var right = layout.Palette.Width > 0f ? layout.Palette.Left - 8f : Engine.UiSize.X - 12f;
        var bottom = Engine.UiSize.Y - 12f - 16f;
        var left = _view.IsMasterSeat && _masterTray.Width > 0f
            ? _masterTray.Left + _masterTray.Width + 8f
            : 0f;
        // If mode plus version would overlap the tray, only the version is kept; if that still
        // overlaps, nothing is drawn.
        if (right - Measure(_small, version) < left)
        {
            version = GameOptions.DisplayVersion;
        }

        if (right - Measure(_small, version) < left)
        {
            return;
        }

        WriteOutlined(_small, version, right - Measure(_small, version), bottom, WithAlpha(UiTheme.TextHeader, 140));
    }

    /// <summary>
    /// Modal for a frozen local practice: briefing, waiting for the next wave, or paused, chosen
    /// from the practice state. It dismisses inspection, builds a title, label/value rows and an
    /// optional key grid, then draws them with a start, ready or resume button beside a leave
    /// button.
    /// </summary>
    private void DrawPractice(MatchDirector local)
    {
        Inspection.Dismiss();
        var state = local.Practice.State;
        var briefing = state == LocalPracticeState.Briefing;
        var ready = state == LocalPracticeState.WaitingForReady;
        var goal = Loc.T(_view.IsMasterSeat ? "hud.goal.master" : "hud.goal.fighter");
        var lines = new List<(string Label, string Text)>();
        string title;
        if (briefing)
        {
            // When slots fill with bots, a fighter's bot allies are the challenger slots less
            // their own; 4 slots give 3 bot allies.
            var allies = local.Session?.Scenario.Challengers.FillWithBots == true
                ? local.Session.Scenario.Challengers.Slots - (_view.IsMasterSeat ? 0 : 1)
                : 0;
            title = Loc.N("briefing.lead", _view.WaveCount, ("scenario", Loc.Source(_view.ScenarioName)));
            lines.Add((Loc.T("briefing.control"),
                _view.IsMasterSeat
                    ? Loc.T("briefing.control.master")
                    : Loc.T("briefing.control.fighter", ("class", HudText.ClassName(_view.SeatClassId)))));
            lines.Add((Loc.T("briefing.goal"), goal));
            lines.Add((Loc.T("briefing.allies"),
                _view.IsMasterSeat
                    ? Loc.T("briefing.allies.master")
                    : allies > 0 ? Loc.N("briefing.allies.bots", allies) : Loc.T("briefing.allies.none")));
        }
        else if (ready)
        {
            // The wave number shown is WaveIndex + 2, capped at the wave count; index 0 of 5 reads
            // as 2 of 5.
            var human = Math.Min(_view.WaveIndex + 2, _view.WaveCount);
            title = Loc.T("ready.lead", ("n", human), ("count", _view.WaveCount));
            lines.Add((Loc.T("briefing.goal"), goal));
        }
        else
        {
            title = Loc.T("pause.lead");
        }

        // Key hints appear only during briefing, four per role.
        var keys = briefing
            ? _view.IsMasterSeat
                ? new[]
                {
                    (Key: ControlLegend.MasterPrimary.Chord, Label: Loc.T("briefing.key.masterPrimary")),
                    (Key: ControlLegend.Tool.Chord, Label: Loc.T("briefing.key.tool")),
                    (Key: ControlLegend.Triggers.Chord, Label: Loc.T("briefing.key.triggers")),
                    (Key: ControlLegend.Help.Chord, Label: Loc.T("briefing.key.help"))
                }
                : new[]
                {
                    (Key: ControlLegend.Move.Chord, Label: Loc.T("briefing.key.move")),
                    (Key: ControlLegend.ChallengerPrimary.Chord, Label: Loc.T("briefing.key.attack")),
                    (Key: ControlLegend.Cast.Chord, Label: Loc.T("briefing.key.skills")),
                    (Key: ControlLegend.Help.Chord, Label: Loc.T("briefing.key.help"))
                }
            : Array.Empty<(string Key, string Label)>();

        var width = Math.Min(620f, Engine.UiSize.X - 48f);
        var body = UiText.Wrap(_body, title, width - 48f);
        var textHeight = body.Split('\n').Length * 22f;
        // Keys sit in two columns with rows rounded up, so four keys take two 32 px rows plus a 14
        // px gap: 78 px.
        var chipHeight = keys.Length == 0 ? 0f : 14f + ((keys.Length + 1) / 2) * 32f;
        // Height adds 68 px of header, the text, a 12 px gap, 26 px per row, the key grid and 76
        // px for the footer, limited to the screen height less 48 px.
        var height = Math.Min(Engine.UiSize.Y - 48f, 68f + textHeight + 12f + lines.Count * 26f + chipHeight + 76f);
        // Scrim first, then BeginModal, so the dimming sits under the window.
        Scrim();
        _widgets.BeginModal();
        var layout = Shell(Loc.T(briefing ? "briefing.title" : ready ? "ready.title" : "pause.title"), width, height, 44f);
        var left = layout.Body.X;
        var y = layout.Body.Y + 4f;
        Write(_body, body, left, y, UiTheme.Text);
        y += textHeight + 12f;
        // The label column is the widest label plus 18 px; values are ellipsized to the remaining
        // width.
        var keyColumn = lines.Count == 0 ? 0f : lines.Max(row => Measure(_muted, row.Label)) + 18f;
        foreach (var line in lines)
        {
            Write(_muted, line.Label, left, y, UiTheme.TextMuted);
            Write(_body, UiText.Ellipsize(_body, line.Text, layout.Body.Width - keyColumn), left + keyColumn, y - 1f, UiTheme.Text);
            y += 26f;
        }
        if (keys.Length > 0)
        {
            y += 14f;
            var slotWidth = layout.Body.Width / 2f;
            for (var i = 0; i < keys.Length; i++)
            {
                // Even indices go in the left column and odd ones in the right; i / 2 picks the
                // row.
                _widgets.VerbChip(null, left + (i % 2) * slotWidth, y + (i / 2) * 32f, keys[i].Key, keys[i].Label);
            }
        }
        var primary = briefing ? "practice-start" : ready ? "practice-ready" : "practice-resume";
        var footerY = layout.Footer.Y + (layout.Footer.Height - 44f) / 2f;
        // The two footer buttons split the width with an 8 px gap between them.
        var slot = (layout.Footer.Width - 8f) / 2f;
        _widgets.Button(new UiButton
        {
            Id = primary,
            Label = Loc.T(briefing ? "briefing.start" : ready ? "ready.go" : "pause.resume"),
            KeyCap = "Enter",
            Primary = true
        }, layout.Footer.X, footerY, slot);
        _widgets.Button(new UiButton { Id = "leave", Label = Loc.T(_battlefieldLaunched ? "action.home" : "action.close"), KeyCap = ControlLegend.ExitMatch.Chord },
            layout.Footer.X + slot + 8f, footerY, slot);
    }

    /// <summary>
    /// Panel shown while waiting to start: the status text and, in a remote lobby, the roster, open
    /// and bot seat counts, start countdown, the viewer's role and a start button when this client
    /// may start. No scrim or modal is set here.
    /// </summary>
    private void DrawWaiting(string status)
    {
        var rows = new List<string> { Loc.Template(status) };
        var canStart = false;
        if (_view is RemoteMatchDirector remote && remote.InLobby)
        {
            canStart = remote.CanStartMatch;
            foreach (var seat in remote.LobbyRoster)
            {
                string row;
                if (seat.IsMaster)
                {
                    row = Loc.T("lobby.seat.master", ("name", seat.Name));
                }
                else if (seat.IsBot)
                {
                    // Bot rows show their class, or a host-pick note when none is set.
                    row = Loc.T("lobby.seat.bot", ("class", seat.ClassId is { Length: > 0 } botClass ? HudText.ClassName(botClass) : Loc.T("lobby.class.hostPick")));
                }
                else
                {
                    row = Loc.T("lobby.seat.fighter", ("name", seat.Name), ("class", seat.ClassId is { Length: > 0 } playerClass ? HudText.ClassName(playerClass) : Loc.T("lobby.class.none")));
                }

                // Seats whose kind is aldeto, ignoring case, get a suffix on their row.
                if (string.Equals(seat.Kind, "aldeto", StringComparison.OrdinalIgnoreCase))
                {
                    row += " · Aldeto";
                }

                rows.Add("  " + row);
            }

            // Seat counts appear only when some seats are open or bot-filled; the note about
            // unclaimed seats needs open seats.
            if (remote.LobbyOpenSeats > 0 || remote.LobbyBotSeats > 0)
            {
                var fill = Loc.N("lobby.openSeats", remote.LobbyOpenSeats);
                if (remote.LobbyBotSeats > 0)
                {
                    fill += " · " + Loc.N("lobby.botSeats", remote.LobbyBotSeats);
                }

                rows.Add(fill);
                if (remote.LobbyOpenSeats > 0 && remote.LobbyUnclaimedBecomeBots)
                {
                    rows.Add(Loc.T("lobby.unclaimedBecomeBots"));
                }
            }
            // A negative tick count means no start countdown is running.
            if (_view.LobbyStartRemainingTicks >= 0)
            {
                rows.Add(Loc.T("lobby.startingIn", ("clock", HudText.Clock(_view.LobbyStartRemainingTicks))));
            }

            rows.Add(Loc.T(remote.IsMasterSeat ? "lobby.you.master" : "lobby.you.fighter"));
            if (!canStart)
            {
                rows.Add(Loc.T("lobby.waitingForHost"));
            }
        }

        var width = Math.Min(640f, Engine.UiSize.X - 48f);
        // Each row wraps on its own to the body width and the pieces are joined, so the wrapped
        // line count drives the height.
        var wrapped = string.Join('\n', rows.SelectMany(line => UiText.Wrap(_body, line, width - 48f).Split('\n')));
        var lines = wrapped.Split('\n').Length;
        // 96 px base without the button, 150 px with it, plus 22 px per line; the footer is only
        // 44 px tall when the start button is drawn.
        var height = (canStart ? 150f : 96f) + lines * 22f;
        var layout = Shell(Loc.Source(_view.ScenarioName), width, height, canStart ? 44f : 0f);
        Write(_body, wrapped, layout.Body.X, layout.Body.Y + 4f, UiTheme.Text);
        if (canStart)
        {
            _widgets.Button(new UiButton
            {
                Id = "start-match",
                Label = Loc.T("lobby.start"),
                KeyCap = ControlLegend.Start.Chord,
                Primary = true
            }, layout.Footer.X, layout.Footer.Y + (layout.Footer.Height - 44f) / 2f, layout.Footer.Width);
        }
    }

    /// <summary>
    /// Error modal over a scrim, with a red title and a single leave button.
    /// </summary>
    private void DrawFailure(string failure)
    {
        Inspection.Dismiss();
        var width = Math.Min(620f, Engine.UiSize.X - 48f);
        var body = UiText.Wrap(_body, failure, width - 48f);
        var height = 150f + body.Split('\n').Length * 22f;
        Scrim();
        _widgets.BeginModal();
        var layout = Shell(Loc.T("error.match.title"), width, height, 44f, UiTheme.Invalid);
        Write(_body, body, layout.Body.X, layout.Body.Y + 4f, UiTheme.Text);
        _widgets.Button(new UiButton
        {
            Id = "leave",
            Label = Loc.T(_battlefieldLaunched ? "error.match.back" : "action.close"),
            KeyCap = ControlLegend.ExitMatch.Chord,
            Primary = true
        }, layout.Footer.X, layout.Footer.Y + (layout.Footer.Height - 44f) / 2f, layout.Footer.Width);
    }

    /// <summary>
    /// Results modal: reason and waves cleared, economy rows for non-local matches, a note per
    /// piloted seat, and replay and leave buttons spread evenly.
    /// </summary>
    private void DrawResults(MatchEnded result)
    {
        // Solo play shows a practice note instead of payouts and pot.
        var localPlay = _view is MatchDirector || _rooms.ActiveLocalPlan is not null;
        var rows = new List<(string Text, SFML.Graphics.Color Color)>();
        rows.Add((MatchResultText.Reason(_view.Outcome, _view.IsMasterSeat, result.WavesCleared, _view.WaveCount), UiTheme.Text));
        rows.Add((Loc.N("result.wavesCleared", result.WavesCleared, ("total", _view.WaveCount)), UiTheme.TextMuted));
        if (localPlay)
        {
            rows.Add((Loc.T("result.practice.solo"), UiTheme.TextDim));
        }
        else
        {
            // Private remote matches add a LAN practice note before the payout rows.
            if (_view is RemoteMatchDirector remote && !remote.IsPublic)
            {
                rows.Add((Loc.T("result.practice.lan"), UiTheme.TextDim));
            }

            if (result.Awards.Count == 0)
            {
                rows.Add((Loc.T("result.noPayouts"), UiTheme.TextMuted));
            }
            else
            {
                foreach (var award in result.Awards)
                {
                    var name = string.IsNullOrWhiteSpace(award.DisplayName) ? Loc.T("hud.party.seat", ("seat", award.ChallengerId)) : award.DisplayName;
                    // The amount is capped at int.MaxValue before the int cast, so large values do
                    // not wrap.
                    rows.Add((Loc.T("result.award", ("name", name), ("gold", Loc.Number((int)Math.Min(int.MaxValue, award.Amount)))), UiTheme.Text));
                }
            }

            rows.Add((Loc.T("result.pot", ("pot", result.Pot), ("returned", result.ReturnedToMaster), ("burned", result.Burned)), UiTheme.TextMuted));
        }

        foreach (var piloted in result.PilotedSeats ?? Array.Empty<PilotedSeatView>())
        {
            rows.Add((Loc.T("result.piloted", ("name", piloted.Name)), UiTheme.TextDim));
        }
        var width = Math.Min(580f, Engine.UiSize.X - 48f);
        // Empty rows are dropped; each remaining row wraps and its pieces keep the row's colour.
        var wrapped = rows
            .Where(line => line.Text.Length > 0)
            .SelectMany(line =>
                UiText.Wrap(_body, line.Text, width - 48f).Split('\n')
                    .Select(part => (Text: part, line.Color)))
            .ToList();
        var height = 144f + wrapped.Count * 22f;
        Inspection.Dismiss();
        Scrim();
        _widgets.BeginModal();
        // Win from this seat's side: challengers winning is a win for fighters and a loss for the
        // master. A draw takes the header colour before this flag is used.
        var won = (_view.Outcome == MatchOutcome.ChallengersWin) != _view.IsMasterSeat;
        var modal = Shell(MatchResultText.Title(_view.Outcome, _view.IsMasterSeat), width, height, 44f,
            _view.Outcome == MatchOutcome.Draw ? UiTheme.TextHeader : won ? UiTheme.Success : UiTheme.Attention);
        var y = modal.Body.Y + 4f;
        foreach (var (line, color) in wrapped)
        {
            Write(_body, line, modal.Body.X, y, color);
            y += 22f;
        }

        var actions = new List<UiButton>();
        // Replay as master is offered only alongside replay, and only when the rooms allow it for
        // this outcome.
        if (_rooms.CanReplay)
        {
            actions.Add(new UiButton { Id = "replay", Label = Loc.T("result.replay"), KeyCap = "R", Primary = true });
            if (_rooms.CanReplayAsMaster(_view.Outcome))
            {
                actions.Add(new UiButton { Id = "replay-master", Label = Loc.T("result.tryMaster"), KeyCap = "M" });
            }
        }

        actions.Add(new UiButton { Id = "leave", Label = Loc.T(_battlefieldLaunched ? "action.home" : "action.close"), KeyCap = ControlLegend.ExitMatch.Chord });
        const float spacing = 8f;
        // Buttons share the footer equally with 8 px gaps; three buttons in 500 px get (500 - 16)
        // / 3, about 161 px each.
        var slotWidth = (modal.Footer.Width - spacing * (actions.Count - 1)) / actions.Count;
        var buttonY = modal.Footer.Y + (modal.Footer.Height - 44f) / 2f;
        for (var i = 0; i < actions.Count; i++)
        {
            _widgets.Button(actions[i], modal.Footer.X + i * (slotWidth + spacing), buttonY, slotWidth);
        }
    }

    /// <summary>
    /// Pill with the outcome title below the phase pill, for a finished match that has no result.
    /// </summary>
    private void DrawOutcome(ResponsiveHudLayout layout)
    {
        var title = MatchResultText.Title(_view.Outcome, _view.IsMasterSeat);
        var w = Measure(_display, title) + 56f;
        var rect = new SFML.Graphics.FloatRect((Engine.UiSize.X - w) / 2f, layout.Phase.Top + layout.Phase.Height + 24f, w, 60f);
        _widgets.Face(rect, UiTheme.SurfaceRaised, 30f, null, 1.5f, true);
        Write(_display, title, rect.Left + 28f, rect.Top + 12f, UiTheme.TextHeader);
    }

    /// <summary>
    /// Returns the first player in the snapshot with this seat's id, or null when there is no
    /// snapshot or no such player.
    /// </summary>
    private PlayerSnapshot? OwnSeat()
    {
        if (_view.Snapshot is null)
        {
            return null;
        }

        foreach (var player in _view.Snapshot.Players)
        {
            if (player.PlayerId == _view.SeatId)
            {
                return player;
            }
        }

        return null;
    }

    /// <summary>
    /// Opens a widget window with an empty title and writes the title itself, so it can be
    /// ellipsized and coloured.
    /// </summary>
    private UiWindowLayout Shell(string title, float width, float height, float footerHeight = 44f, SFML.Graphics.Color? titleColor = null)
    {
        var layout = _widgets.Window(string.Empty, width, height, footerHeight);
        Write(_title, UiText.Ellipsize(_title, title, layout.Header.Width), layout.Header.X, layout.Header.Y + 4f, titleColor ?? UiTheme.TextHeader);
        return layout;
    }

    private void Scrim() => _widgets.Panel(0, 0, Engine.UiSize.X, Engine.UiSize.Y, UiTheme.Scrim);

    /// <summary>
    /// Sets text, colour and position on the shared label and draws it; the outline is reset to
    /// zero so an earlier WriteOutlined does not carry over.
    /// </summary>
    private static void Write(TalvoVia.TextLabel label, string text, float x, float y, SFML.Graphics.Color color)
    {
        label.Value = text;
        label.Color = color;
        label.OutlineThickness = 0f;
        label.Position = new SFML.System.Vector2f(x, y);
        label.Draw();
    }

    private static void WriteOutlined(TalvoVia.TextLabel label, string text, float x, float y,
        SFML.Graphics.Color color)
    {
        label.Value = text;
        label.Color = color;
        // The outline is near-black with alpha no higher than 200 or the text's own alpha;
        // thickness goes back to zero after drawing.
        label.OutlineColor = new SFML.Graphics.Color(6, 9, 11, Math.Min((byte)200, color.A));
        label.OutlineThickness = 1f;
        label.Position = new SFML.System.Vector2f(x, y);
        label.Draw();
        label.OutlineThickness = 0f;
    }

    /// <summary>
    /// Wraps a skill name into at most two lines at size 14: words pack greedily, the first line is
    /// kept and all later words join a second line, each ellipsized to the width. A word wider than
    /// the width stands alone and is ellipsized; a name with no words comes back unchanged. If
    /// "Shield of" fits but "Shield of Dawn" does not, the result is "Shield of\nDawn".
    /// </summary>
    private string FitSkillName(string name, float width)
    {
        // _skillName is sized here on every call; SyncTypography does not touch it.
        Talnodor.TopDown.Talnodor.UI.UiText.Crisp(_skillName, 14, Engine.UiScale);
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var lines = new List<string>(2);
        var current = string.Empty;
        foreach (var word in words)
        {
            var candidate = current.Length == 0 ? word : current + " " + word;
            if (Measure(_skillName, candidate) <= width)
            {
                current = candidate;
                continue;
            }

            if (current.Length > 0)
            {
                lines.Add(current);
            }

            current = word;
        }

        if (current.Length > 0)
        {
            lines.Add(current);
        }

        if (lines.Count == 0)
        {
            return name;
        }

        var first = Talnodor.TopDown.Talnodor.UI.UiText.Ellipsize(_skillName, lines[0], width);
        return lines.Count == 1
            ? first
            : first + "\n" + Talnodor.TopDown.Talnodor.UI.UiText.Ellipsize(_skillName, string.Join(' ', lines.Skip(1)), width);
    }

    /// <summary>
    /// Width of the text at the label's current size; it overwrites Value and Position, so a draw
    /// must set both again afterwards.
    /// </summary>
    private static float Measure(TalvoVia.TextLabel label, string text)
    {
        label.Value = text;
        label.Position = default;
        return label.GlobalBounds.Width;
    }

    /// <summary>
    /// Scales the colour's own alpha by a 0..255 factor: alpha 255 with factor 140 gives 140, and
    /// 200 with 127 gives 99.
    /// </summary>
    private static SFML.Graphics.Color WithAlpha(SFML.Graphics.Color color, byte alpha)
        => new(color.R, color.G, color.B, (byte)(color.A * alpha / 255));

    /// <summary>
    /// Fades in over the first 0.16 s and out over the last 0.5 s, taking the lower of the two. At
    /// 0.08 s alpha is 127; at 5.75 s of a 6 s life it is also 127; at or past the lifetime it is
    /// 0.
    /// </summary>
    private static byte Fade(float age, float lifetime)
    {
        var enter = Math.Clamp(age / 0.16f, 0f, 1f);
        var leave = Math.Clamp((lifetime - age) / 0.5f, 0f, 1f);
        return (byte)(255 * Math.Min(enter, leave));
    }

    /// <summary>
    /// Re-applies each label's base size at the current UI scale every frame, so text stays sharp
    /// after a scale change.
    /// </summary>
    private void SyncTypography()
    {
        Talnodor.TopDown.Talnodor.UI.UiText.Crisp(_title, 20, Engine.UiScale);
        Talnodor.TopDown.Talnodor.UI.UiText.Crisp(_body, 16, Engine.UiScale);
        Talnodor.TopDown.Talnodor.UI.UiText.Crisp(_muted, 15, Engine.UiScale);
        Talnodor.TopDown.Talnodor.UI.UiText.Crisp(_strong, 17, Engine.UiScale);
        Talnodor.TopDown.Talnodor.UI.UiText.Crisp(_small, 13, Engine.UiScale);
        Talnodor.TopDown.Talnodor.UI.UiText.Crisp(_display, 28, Engine.UiScale);
        Talnodor.TopDown.Talnodor.UI.UiText.Crisp(_monogram, 30, Engine.UiScale);
    }

    /// <summary>
    /// New label in the theme's text colour with no outline.
    /// </summary>
    private static TalvoVia.TextLabel Label(TalvoVia.FontAsset font, uint size)
        => new(font, size) { Color = UiTheme.Text, OutlineThickness = 0f };
}
