/*
 * Draws the lobby and menu screen on every GUI frame. It shows either the home page (the main
 * menu, or a solo-setup or friends card in its place) or a room-browsing layout (room list, detail
 * brief, action panel). On top come an identity slip, a status note, a version footer, and at most
 * one mode overlay plus the login panel. All data is read from the BattlefieldDirector. The screen
 * only draws and records hit areas (RowHits, ButtonHits, RoomListRect) for input code to test. Six
 * shared TextLabel instances are reused by every drawing helper, so any measurement must be taken
 * before the next write overwrites that label's text.
 */
using TalvoVia;
using Talnodor.TopDown.ElvoLin;
using Talnodor.TopDown.Talnodor;
using Talnodor.TopDown.Talnodor.UI;
using Talnodor.TopDown.Aldeto;
using Talnodor.TopDown.UI;
using SFML.Graphics;
using SFML.System;
using Galtarex.Accounts;
using Galtarex.Net;
using Font = SFML.Graphics.Font;

namespace Galtarex.Game;

/// <summary>
/// A GUI-only game object: world Draw is empty and all output happens in DrawGUI, which lays
/// everything out again from scratch each frame.
/// </summary>
public sealed class BattlefieldScreen : GameObject
{
    /// <summary>
    /// Set by the "ui-options" action and forced on by DrawHome while UiReview.State is "expanded".
    /// In solo setup it reveals the bot and pacing rows and enlarges the card.
    /// </summary>
    private bool _moreOptions;
    /// <summary>
    /// Layout metrics in UI units. Edge is the outer screen margin and also the inner card padding.
    /// BrowseTop is the top of the browse columns. RowHeight is the vertical step between room
    /// rows, each drawn 50 tall so 6 units separate them.
    /// </summary>
    private const float Edge = 24f, Gap = 8f, RowHeight = 56f, BrowseTop = 84f, BrowseBottom = 56f;

    private readonly BattlefieldDirector _director;
    /// <summary>
    /// Each label keeps one font and base size. Write and Measure overwrite Value, Position and
    /// colour on every call, so no label keeps state from one use to the next.
    /// </summary>
    private readonly TextLabel _display, _heading, _body, _strong, _muted, _small;
    /// <summary>
    /// _firstRow is the room list's scroll offset and persists across frames. _frame counts DrawGUI
    /// calls and drives the caret blink and the animated dots.
    /// </summary>
    private int _firstRow, _frame;

    /// <summary>
    /// Handles only the "ui-options" id, flipping the extra-options state. It returns false for any
    /// other id so the caller can route that action elsewhere.
    /// </summary>
    internal bool HandleUiAction(string id)
    {
        if (id != "ui-options") return false;
        _moreOptions = !_moreOptions;
        return true;
    }

    internal void MoveUiFocus(int direction) => _widgets.MoveFocus(direction);

    internal string FocusedUiAction => _widgets.FocusedAction;

    /// <summary>
    /// Set to the room-list panel while browsing and reset to default on the home page. It is
    /// therefore empty whenever no list is on screen.
    /// </summary>
    internal FloatRect RoomListRect { get; private set; }

    /// <summary>
    /// Hit areas collected by the widget helper this frame. DrawSettings also appends its
    /// "settings-row-N" entries to this same list directly.
    /// </summary>
    internal List<(string, FloatRect)> ButtonHits => _widgets.Hits;

    private readonly RectangleShape _rect = new();
    private readonly UiWidgets _widgets = new();
    private readonly BrandProgress _loadingRibbon = new();
    /// <summary>
    /// Bounds of each room row drawn this frame, paired with its index into Client.Rooms. It is
    /// cleared every frame and filled only for visible rows, and only when no modal is open.
    /// </summary>
    internal readonly List<(FloatRect Bounds, int Index)> RowHits = [];

    /// <summary>
    /// Only stores the director and builds the six text styles: 30 and 22 point bold for display
    /// and heading, 16 point for body and strong, 15 for muted, 13 for small.
    /// </summary>
    public BattlefieldScreen(BattlefieldDirector director) : base(string.Empty, addToListFront: false)
    {
        _director = director;
        _display = Label(GameAssets.BoldFont, 30);
        _heading = Label(GameAssets.BoldFont, 22);
        _body = Label(GameAssets.MainFont, 16);
        _strong = Label(GameAssets.MediumFont, 16);
        _muted = Label(GameAssets.MainFont, 15);
        _small = Label(GameAssets.MediumFont, 13);
    }

    public override void Draw() { }

    /// <summary>
    /// Draws in back-to-front order: backdrop, page content, identity, status and footer, then the
    /// modal scrim and overlays last so they cover everything else.
    /// </summary>
    public override void DrawGUI()
    {
        // Advanced before anything is drawn, so caret and dot animations step once per frame.
        _frame++;
        // Cleared first so rows scrolled away or hidden behind a modal in the previous frame
        // cannot still be clicked.
        RowHits.Clear();
        _widgets.BeginFrame(Engine.MouseUiPosition, Engine.UiScale);
        var width = Engine.UiSize.X;
        var height = Engine.UiSize.Y;
        // Font sizes are updated to the current UI scale before any Measure call, because measured
        // widths depend on character size.
        SyncTypography();
        DrawBackdrop(width, height);

        // Worked out before the page is drawn, so the room list can be told not to register row
        // hits while an overlay covers it.
        var modal = _director.Mode is BattlefieldMode.Create or BattlefieldMode.Joining or BattlefieldMode.Settings or BattlefieldMode.Admission || _director.LoginOpen;
        if (_director.Browsing)
        {
            DrawBrowseHeader();
            DrawRoomList(width, height, !modal);
            DrawDetail(width, height);
            DrawActionPanel(width, height);
        }
        else DrawHome(width, height);
        DrawIdentity(width);
        DrawStatus(width, height);
        DrawFooter(width, height);

        // The full-screen scrim darkens the page already drawn; BeginModal is called after it and
        // before any overlay widget is added.
        if (modal)
        {
            _widgets.Panel(0, 0, width, height, UiTheme.Scrim);
            _widgets.BeginModal();
        }
        // Exactly one Mode overlay can appear, chosen by Mode. The login panel is checked
        // separately and can stack on top of any of them.
        if (_director.Mode == BattlefieldMode.Create) DrawCreateForm(width, height);
        else if (_director.Mode == BattlefieldMode.Joining) DrawJoiningOverlay();
        else if (_director.Mode == BattlefieldMode.Settings) DrawSettings();
        else if (_director.Mode == BattlefieldMode.Admission) DrawPublicConfirmation(height);
        if (_director.LoginOpen) DrawLoginPanel();

        // A review state that shows the home blurb as a tooltip anchored near the top right.
        if (UiReview.State == "help") _widgets.QueueTooltip(new FloatRect(width - Edge - 40, 96, 30, 30), Loc.T("home.blurb"));
        _widgets.EndFrame();
    }

    private void DrawBackdrop(float width, float height)
    {
        // Cover art fills the screen, then a dark tint is laid over it. Alpha is 170 while
        // browsing and 96 on the home page, so dense lists stay readable while the home art shows
        // through more.
        BrandArt.SceneCover(Engine.Window, new FloatRect(0, 0, width, height), 255);
        _widgets.Panel(0, 0, width, height, new Color(10, 16, 17, (byte)(_director.Browsing ? 170 : 96)));
    }

    private void DrawIdentity(float width)
    {
        var account = _director.Account;
        string text;
        string? detail;
        // Rename mode shows the typing buffer with a blinking caret. It is skipped in Settings,
        // whose display-name row already shows the buffer.
        if (_director.EditingGuestName && _director.Mode != BattlefieldMode.Settings)
        {
            text = Loc.T("identity.rename", ("name", _director.TextBuffer + Caret()));
            detail = Loc.T("identity.hint.rename");
        }
        else if (_director.OneShot is { } oneShot)
        {
            text = Loc.T("identity.oneOff", ("name", oneShot.DisplayName));
            detail = Loc.T("identity.hint.oneOff", ("key", ControlLegend.OneShot.Chord));
        }
        else (text, detail) = account.Phase switch
        {
            AccountPhase.SignedIn => (account.Identity.DisplayName + " · " + Loc.T(_director.IdentityVerified ? "identity.verified" : "identity.unverified"), Loc.T("identity.hint.signedIn", ("key", ControlLegend.SignIn.Chord))),
            AccountPhase.Signing => (Loc.T("identity.signingIn") + Dots(), Loc.T("identity.hint.cancel")),
            AccountPhase.Failed => (Loc.T("identity.failed"), Loc.T("identity.hint.retry", ("key", ControlLegend.SignIn.Chord))),
            _ => _director.PublicPlay
                ? (Loc.T("identity.notSignedIn"), Loc.T("identity.hint.required", ("key", ControlLegend.SignIn.Chord)))
                : account.FailureMessage is { Length: > 0 }
                    ? (Loc.T("identity.guest", ("name", account.Identity.DisplayName)), Loc.T("identity.hint.unavailable", ("key", ControlLegend.SignIn.Chord)))
                    : (Loc.T("identity.guest", ("name", account.Identity.DisplayName)), Loc.T("identity.hint.guest", ("signIn", ControlLegend.SignIn.Chord), ("rename", ControlLegend.RenameGuest.Chord), ("once", ControlLegend.OneShot.Chord))),
        };

        // Hints are only useful while browsing, so the home page shows a single-line slip.
        if (!_director.Browsing) detail = null;
        // Caps the slip width. At width 1280 this gives min(460, 460.8) = 460, and at 1000 it
        // gives 360. Text is ellipsized to 32 less, leaving 16 units of padding on each side.
        var maxWidth = Math.Min(460, width * 0.36f);
        text = UiText.Ellipsize(_strong, text, maxWidth - 32);
        if (detail is not null) detail = UiText.Ellipsize(_small, detail, maxWidth - 32);
        // The slip shrinks to the wider of its two lines plus padding. It is 40 tall for one line
        // or 58 for two, and a one-line slip uses half its height as corner radius so it draws as
        // a pill.
        var slipWidth = Math.Max(Measure(_strong, text), detail is null ? 0 : Measure(_small, detail)) + 32;
        var slipHeight = detail is null ? 40f : 58f;
        var slip = new FloatRect(width - Edge - slipWidth, 20, slipWidth, slipHeight);
        _widgets.Face(slip, UiTheme.Surface, detail is null ? slipHeight / 2f : 14f);
        Write(_strong, text, slip.Left + 16, slip.Top + 9, UiTheme.Text);
        if (detail is not null) Write(_small, detail, slip.Left + 16, slip.Top + 33, UiTheme.TextMuted);
    }

    /// <summary>
    /// Picks one status message by priority: browse error first, then the home-page connection
    /// state, then a client failure, then the client status line, and otherwise the live hint.
    /// </summary>
    private void DrawStatus(float width, float height)
    {
        var client = _director.Client;
        string? status;
        var color = UiTheme.Text;
        Color dot;
        if (_director.BrowseError is { } browseError)
        {
            status = browseError;
            color = UiTheme.Attention;
            dot = UiTheme.Attention;
        }
        else if (!_director.Browsing)
        {
            // On the home page, hosting wins. When not connecting to friends, status stays null
            // and nothing is drawn. Otherwise the templated failure or status line is shown if it
            // is non-empty, else a generic connecting text.
            status = _director.Hosting ? Loc.T("status.hosting") : !_director.FriendsConnecting ? null : Loc.Template(client.Failure ?? client.StatusLine) is { Length: > 0 } failure ? failure : Loc.T("status.connecting");
            // The dot turns invalid-coloured only when a friends connection has failed; the text
            // then takes the attention colour too.
            dot = client.Phase == ConnectionPhase.Failed && _director.FriendsConnecting ? UiTheme.Invalid : UiTheme.Attention;
            if (client.Phase == ConnectionPhase.Failed && _director.FriendsConnecting) color = UiTheme.Attention;
        }
        else if (client.Failure is { } failure)
        {
            status = Loc.T("status.failureRetry", ("failure", Loc.Template(failure)), ("key", ControlLegend.Refresh.Chord));
            color = UiTheme.Attention;
            dot = UiTheme.Invalid;
        }
        else if (client.StatusLine is { } statusLine)
        {
            status = Loc.Template(statusLine);
            dot = UiTheme.Attention;
        }
        else
        {
            // A hosting hint from the director replaces the generic live text when present.
            status = _director.HostingHint ?? Loc.T("status.live", ("key", ControlLegend.Refresh.Chord));
            color = UiTheme.TextMuted;
            dot = UiTheme.Success;
        }

        if (string.IsNullOrEmpty(status)) return;
        // Limits the note width. At width 1280, 1280 − 48 − 200 = 1032, so the 760 cap applies.
        var maxWidth = Math.Min(760, width - 2 * Edge - 200);
        // Newlines are flattened before wrapping so the note is at most two wrapped lines. The 44
        // units reserve space for the status dot and padding.
        var lines = UiText.Wrap(_muted, status.Replace('\n', ' '), maxWidth - 44).Split('\n').Take(2).ToArray();
        var noteWidth = lines.Max(line => Measure(_muted, line)) + 44;
        // 16 units of padding plus 20 per line: one line makes a 36-tall note, two lines make 56.
        // The note sits 14 units above the bottom edge.
        var noteHeight = 16 + lines.Length * 20f;
        var note = new FloatRect(Edge, height - 14 - noteHeight, noteWidth, noteHeight);
        _widgets.Face(note, UiTheme.Surface, Math.Min(18f, noteHeight / 2f));
        // The dot is a radius-4 circle placed 14 units in from the note's corner. The using block
        // disposes the shape right after drawing.
        using (var circle = new CircleShape(4) { Position = new Vector2f(note.Left + 14, note.Top + 14), FillColor = dot })
            Engine.Window.Draw(circle);
        Write(_muted, string.Join('\n', lines), note.Left + 30, note.Top + 7, color);
    }

    /// <summary>
    /// Right-aligns the version text with a thin dark outline, at 150 alpha in the header colour.
    /// </summary>
    private void DrawFooter(float width, float height)
    {
        var version = GameOptions.DisplayVersion;
        _small.Value = version;
        _small.Position = default;
        // Measured before the outline is set, so the right alignment uses the plain glyph width.
        var right = _small.GlobalBounds.Width;
        _small.OutlineColor = new Color(6, 9, 11, 150);
        _small.OutlineThickness = 1;
        // keepOutline is passed so Write does not clear the outline set just above.
        Write(_small, version, width - Edge - right, height - 30, new Color(UiTheme.TextHeader.R, UiTheme.TextHeader.G, UiTheme.TextHeader.B, 150), true);
        // Cleared afterwards because _small is shared and later uses must not inherit the outline.
        _small.OutlineThickness = 0;
    }

    private void DrawHome(float width, float height)
    {
        if (UiReview.State == "expanded") _moreOptions = true;
        // No list exists on the home page, so its rectangle is reset to keep input code from
        // hit-testing a stale area.
        RoomListRect = default;
        BrandArt.Logo(Engine.Window, new FloatRect(28, 22, Math.Min(420, width * 0.3f), 92));

        var left = 36f;
        var y = 142f;
        // Friends and Solo replace the main menu column with their own card and skip the blurb
        // box.
        if (_director.Mode == BattlefieldMode.Friends)
        {
            DrawFriends(left, y, Math.Clamp(width * 0.34f, 480, 560));
            return;
        }

        if (_director.Mode == BattlefieldMode.Solo)
        {
            DrawSoloSetup(left, y, Math.Clamp(width * 0.34f, 480, 560));
            return;
        }

        // Menu column width: 1280 wide gives 345.6, and 1920 wide gives 518.4, clamped to 440.
        var leagueW = Math.Clamp(width * 0.27f, 340, 440);
        // One block reason is shared by the "learn" and "solo" buttons, since both start the local
        // scenario.
        var learnBlock = BattlefieldActions.LocalPlayBlock(_director.LocalScenarioName);
        _widgets.Sized(new UiButton { Id = "learn", Label = Loc.T("home.learn"), SubLabel = Loc.T("home.learn.sub"), KeyCap = "L", Primary = true, DisabledReason = learnBlock }, left, y, leagueW, 58);
        // Buttons are 58 tall and step 66. A wider 78 step separates the big buttons from the
        // 42-step toggle rows below.
        y += 66;
        _widgets.Sized(new UiButton { Id = "solo", Label = Loc.T("home.solo"), SubLabel = Loc.T("home.solo.sub"), KeyCap = "P", DisabledReason = learnBlock }, left, y, leagueW, 58);
        y += 66;
        _widgets.Sized(new UiButton { Id = "friends", Label = Loc.T("home.friends"), SubLabel = Loc.T("home.friends.sub"), KeyCap = "F" }, left, y, leagueW, 58);
        y += 78;
        _widgets.Toggle(new UiButton { Id = "public-rooms", Label = Loc.T("home.online") }, left, y, leagueW);
        y += 42;
        _widgets.Toggle(new UiButton { Id = "account", Label = Loc.T(_director.Account.Phase == AccountPhase.SignedIn ? "home.account.signOut" : "home.account.signIn") }, left, y, leagueW);
        y += 42;
        _widgets.Toggle(new UiButton { Id = "settings", Label = Loc.T("home.settings"), KeyCap = "S" }, left, y, leagueW);
        // Quit is anchored to the bottom (height − 96) rather than following the column, and is at
        // most 200 wide.
        _widgets.Toggle(new UiButton { Id = "quit", Label = Loc.T("action.quit"), KeyCap = "Q", Danger = true }, left, height - 62 - 34, Math.Min(leagueW, 200));

        // The blurb box's height comes from its wrapped text: 36 + tagline lines × 38 + 8 + blurb
        // lines × 22. One tagline line and three blurb lines give 36 + 38 + 8 + 66 = 148. The box
        // is bottom-aligned 62 above the screen edge.
        var briefW = Math.Clamp(width * 0.36f, 420, 560);
        // Text is wrapped to the box width minus 48 because it is drawn Edge (24) in from each
        // side.
        var briefText = UiText.Wrap(_body, Loc.T("home.blurb"), briefW - 48);
        var tagline = UiText.Wrap(_display, Loc.T("home.tagline"), briefW - 48);
        var tagHeight = tagline.Split('\n').Length * 38f;
        var briefHeight = 36 + tagHeight + 8 + briefText.Split('\n').Length * 22f;
        var blurbBox = new FloatRect(width - Edge - briefW, height - 62 - briefHeight, briefW, briefHeight);
        _widgets.Face(blurbBox, UiTheme.Surface, 18f);
        Write(_display, tagline, blurbBox.Left + Edge, blurbBox.Top + 16, UiTheme.TextHeader);
        Write(_body, briefText, blurbBox.Left + Edge, blurbBox.Top + 20 + tagHeight + 6, UiTheme.TextMuted);
    }

    private void DrawSoloSetup(float x, float y, float w)
    {
        // The role is compared as a string. Any value other than "master" is treated as the
        // fighter role.
        var master = _director.LocalRole == "master";
        var inner = w - 48;
        var noteLines = UiText.Wrap(_body, Loc.T(master ? "solo.note.master" : "solo.note.fighter"), inner);
        // The scenario summary is cut to its first two wrapped lines so the card height stays
        // bounded.
        var summary = string.Join('\n', UiText.Wrap(_body, _director.LocalScenarioSummary, inner).Split('\n').Take(2));

        // The card height adds up the same steps the rows below advance y0 by, so the two must
        // change together. When extra options are shown, BrowseTop (84) is added as the space for
        // the two extra 42-unit rows.
        var height = 110f + noteLines.Split('\n').Length * 22f + 12 + 34 + 8 + summary.Split('\n').Length * 22f
            + 26 + (master ? 0 : 42) + 44 + 12 + 34 + (_moreOptions ? BrowseTop : 0) + Edge;
        Card(x, y, w, height, Loc.T("solo.title"));

        var left = x + Edge;
        var y0 = y + 62;
        // Two controls share a row with an 8-unit gap between them.
        var halfW = (inner - 8) * 0.5f;
        _widgets.Toggle(new UiButton { Id = "role-challenger", Label = Loc.T("solo.role.fighter"), Selected = !master }, left, y0, halfW);
        _widgets.Toggle(new UiButton { Id = "role-master", Label = Loc.T("solo.role.master"), Selected = master }, left + halfW + 8, y0, halfW);
        y0 += 44;

        Write(_body, noteLines, left, y0, UiTheme.TextMuted);
        y0 += noteLines.Split('\n').Length * 22f + 12;

        _widgets.Toggle(new UiButton { Id = "cycle-scenario", Label = Loc.T("solo.arena", ("name", _director.LocalScenarioDisplayName)), KeyCap = "→" }, left, y0, inner);
        y0 += 42;
        Write(_body, summary, left, y0, UiTheme.Text);
        y0 += summary.Split('\n').Length * 22f + 2;
        Write(_small, UiText.Ellipsize(_small, _director.LocalScenarioFacts, inner), left, y0, UiTheme.TextMuted);
        // Only the fighter role gets a class picker. An empty ChosenClass is shown as the default
        // class.
        y0 += Edge;

        if (!master)
        {
            _widgets.Toggle(new UiButton { Id = "toggle-class", Label = Loc.T("solo.class", ("class", _director.ChosenClass.Length == 0 ? Loc.T("solo.class.default") : HudText.ClassName(_director.ChosenClass))), KeyCap = ControlLegend.CycleClass.Chord }, left, y0, inner);
            y0 += 42;
        }

        // Uses the same block reason as the home-page buttons, so a scenario that cannot be played
        // locally disables start here too.
        _widgets.Button(new UiButton { Id = "play-local", Label = Loc.T("solo.start"), SubLabel = Loc.T("solo.start.sub"), KeyCap = "Enter", Primary = true, DisabledReason = BattlefieldActions.LocalPlayBlock(_director.LocalScenarioName) }, left, y0, inner);
        y0 += 56;
        _widgets.Toggle(new UiButton { Id = "ui-options", Label = Loc.T(_moreOptions ? "solo.fewer" : "solo.more") }, left, y0, halfW);
        _widgets.Toggle(new UiButton { Id = "home", Label = Loc.T("action.back"), KeyCap = "Esc" }, left + halfW + 8, y0, halfW);
        // Without extra options the card ends at the options/back row, matching the height
        // computed above.
        if (!_moreOptions) return;

        y0 += 42;
        _widgets.Toggle(new UiButton { Id = "toggle-bots", Label = Loc.T(master ? "solo.bots.opponents" : "solo.bots.allies", ("count", _director.LocalBotLabel)) }, left, y0, inner);
        y0 += 42;
        _widgets.Toggle(new UiButton { Id = "toggle-pacing", Label = Loc.T(_director.SoloPacing == LocalPacingMode.ReadyBetweenWaves ? "solo.pacing.ready" : "solo.pacing.auto") }, left, y0, inner);
    }

    private void DrawFriends(float x, float y, float w)
    {
        // "Busy" means hosting, or a friends connection still in progress that has not failed.
        // While busy, host, address and connect are disabled and the back button turns into a
        // cancel.
        var hosting = _director.Hosting || _director.FriendsConnecting && _director.Client.Phase != ConnectionPhase.Failed;
        var inner = w - 48;
        // The note is wrapped 44 units narrower than the card so the help button at its right edge
        // never overlaps it.
        var ticketNote = UiText.Wrap(_muted, Loc.T(_director.EditingFriendsAddress ? "friends.note.editing" : "friends.note.idle"), inner - 44);
        // Fixed rows total 238, plus the note area (at least 34 tall, 20 per line), then gap,
        // button row and bottom padding. This mirrors the y0 steps below.
        var height = 238f + Math.Max(34, ticketNote.Split('\n').Length * 20f) + 12 + 44 + Edge;
        Card(x, y, w, height, Loc.T("friends.title"));

        var left = x + Edge;
        var y0 = y + 62;
        _widgets.Toggle(new UiButton { Id = "host-role", Label = Loc.T(_director.HostRole == "challenger" ? "friends.hostAs.fighter" : "friends.hostAs.master") }, left, y0, inner);
        y0 += 42;

        var host = new UiButton { Id = "host-coop", Label = Loc.T("friends.host"), SubLabel = Loc.T("friends.host.sub"), KeyCap = "H", DisabledReason = hosting ? Loc.T("friends.busy") : null };
        _widgets.Button(host, left, y0, inner);
        y0 += 66;

        Write(_small, Loc.T("friends.join"), left, y0, UiTheme.TextMuted);
        y0 += 26;
        // The address is ellipsized 60 units short of the row to leave room for the "J" key cap.
        // The caret shows only while editing.
        var addressButton = new UiButton { Id = "friends-address", Label = UiText.Ellipsize(_strong, _director.FriendsAddress + (_director.EditingFriendsAddress ? Caret() : ""), inner - 60), KeyCap = "J", Selected = _director.EditingFriendsAddress, DisabledReason = hosting ? Loc.T("friends.cancelFirst") : null };
        _widgets.Toggle(addressButton, left, y0, inner);
        y0 += 42;

        Write(_muted, ticketNote, left, y0 + 4, UiTheme.TextMuted);
        _widgets.Help("friends-address-help", left + inner - 34, y0, Loc.T("friends.help"));
        y0 += Math.Max(34, ticketNote.Split('\n').Length * 20f) + 12;

        var halfW = (inner - 8) * 0.5f;
        _widgets.Button(new UiButton { Id = "friends-connect", Label = Loc.T(_director.Client.Phase == ConnectionPhase.Failed ? "friends.retry" : "friends.connect"), KeyCap = "Enter", Primary = true, DisabledReason = hosting ? Loc.T("friends.busy") : null }, left, y0, halfW);
        // The same slot issues "friends-cancel" while busy and "home" otherwise, so one key cap
        // acts as cancel or back.
        _widgets.Button(new UiButton { Id = hosting ? "friends-cancel" : "home", Label = Loc.T(hosting ? "action.cancel" : "action.back"), KeyCap = "Esc" }, left + halfW + 8, y0, halfW);
    }

    /// <summary>
    /// Shared by the list, detail and action panels so the columns line up. Width 1280 gives 435.2,
    /// and 1920 clamps to 560.
    /// </summary>
    private static float DetailWidth(float width) => Math.Clamp(width * 0.34f, 420, 560);

    private void DrawBrowseHeader()
    {
        BrandArt.Logo(Engine.Window, new FloatRect(Edge, 16, 208, 48));
        var client = _director.Client;
        // The header shows which directory is being browsed, joined to its address.
        var title = Loc.T(_director.PublicPlay ? "rooms.title.online" : "rooms.title.friends") + " · " + _director.DirectoryAddress;
        var titleWidth = Measure(_strong, title);
        // Maps the connection phase to pill colours and a label: connected, failed, and every
        // other phase shown as connecting.
        var (fill, stroke, state) = client.Phase switch
        {
            ConnectionPhase.Connected => (new Color(40, 62, 46, 240), UiTheme.Success, Loc.T("rooms.state.live")),
            ConnectionPhase.Failed => (new Color(78, 46, 46, 240), UiTheme.Invalid, Loc.T("rooms.state.offline")),
            _ => (new Color(72, 62, 40, 240), UiTheme.Attention, Loc.T("rooms.state.connecting")),
        };
        var pillWidth = Measure(_small, state) + 18;
        // The band starts at x 250, right of the 208-wide logo, and is sized to the title plus
        // pill plus padding.
        var band = new FloatRect(250, 22, titleWidth + pillWidth + 44, 40);
        _widgets.Face(band, UiTheme.Surface, 20f);
        Write(_strong, title, band.Left + 16, band.Top + 9, UiTheme.Text);
        _widgets.Pill(band.Left + 16 + titleWidth + 12, band.Top + 9, state, fill, stroke);
    }

    private void DrawRoomList(float width, float height, bool hitTestable)
    {
        var left = Edge;
        var top = BrowseTop;
        // The list fills what the detail column leaves, minus two Edge margins (48) and a 12-unit
        // gap. At width 1280: 1280 − 435.2 − 60 = 784.8.
        var columnWidth = width - DetailWidth(width) - 48 - 12;
        var columnHeight = height - top - 56;
        RoomListRect = new FloatRect(left, top, columnWidth, columnHeight);
        _widgets.Face(RoomListRect, UiTheme.Surface, 16f);
        Write(_small, Loc.T("rooms.header"), left + 18, top + 12, UiTheme.TextMuted);

        var rows = _director.Client.Rooms;
        var listTop = top + 40;
        // Counts rows that fit below the 40-unit header, with at least one. At height 720: column
        // 580, (580 − 48) / 56 = 9.5, so 9 rows.
        var visible = Math.Max(1, (int)((columnHeight - 48) / RowHeight));
        // An empty list shows an empty message once connected, or an ellipsis while waiting, and
        // returns before the scroll offset is touched.
        if (rows.Count == 0)
        {
            Write(_body, _director.Client.Phase == ConnectionPhase.Connected ? Loc.T("rooms.empty") : "…", left + 18, listTop + 6, UiTheme.TextMuted);
            return;
        }

        var selected = _director.SelectedIndex;
        // Scrolls just enough to keep the selection visible, then clamps to [0, count − visible].
        // Example: 9 visible, 20 rooms, offset 0 and selection 12 give offset 12 − 9 + 1 = 4,
        // showing rows 4–12.
        if (selected < _firstRow) _firstRow = selected;
        if (selected >= _firstRow + visible) _firstRow = selected - visible + 1;
        _firstRow = Math.Clamp(_firstRow, 0, Math.Max(0, rows.Count - visible));
        // Stops at whichever comes first, the visible slot count or the end of the list.
        for (var slot = 0; slot < visible && _firstRow + slot < rows.Count; slot++)
        {
            var index = _firstRow + slot;
            var row = rows[index];
            var rowY = listTop + slot * RowHeight;
            var isSelected = index == selected;
            var bounds = new FloatRect(left + 8, rowY, columnWidth - 16, 50);
            _widgets.Face(bounds, isSelected ? WidgetTheme.Blend(UiTheme.SurfaceRaised, UiTheme.Accent, 0.14f) : UiTheme.SurfaceRaised, 10f, isSelected ? UiTheme.Accent : null);
            var (pillFill, pillText) = UiTheme.StatePill(row.State);
            // The state pill is right-aligned first because its returned width decides how far the
            // room name may run before being ellipsized.
            var pillWidth = _widgets.PillRight(bounds.Left + bounds.Width - 12, rowY + 6, BattlefieldActions.StateName(row.State), pillFill, pillText);
            Write(_strong, UiText.Ellipsize(_strong, row.RoomName, bounds.Width - pillWidth - 44), bounds.Left + 14, rowY + 5, isSelected ? UiTheme.TextHeader : UiTheme.Text);
            var pot = Loc.T("rooms.row.pot", ("pot", row.Pot));
            // The pot is right-aligned on the second line, and the scenario summary to its left is
            // ellipsized against the pot's measured width.
            var potWidth = Measure(_small, pot);
            Write(_small, pot, bounds.Left + bounds.Width - 14 - potWidth, rowY + 30, UiTheme.Attention);
            var scenario = Loc.T("rooms.row.meta", ("scenario", Loc.Source(row.ScenarioName)), ("open", row.OpenSeats), ("bots", row.BotSeats), ("taken", row.HumansSeated));
            Write(_small, UiText.Ellipsize(_small, scenario, bounds.Width - potWidth - 44), bounds.Left + 14, rowY + 30, UiTheme.TextMuted);
            // Rows are registered for clicking only when no modal covers the list.
            if (hitTestable) RowHits.Add((bounds, index));
        }
    }

    private void DrawDetail(float width, float height)
    {
        var actionsW = DetailWidth(width);
        var briefX = width - actionsW - Edge;
        var briefY = BrowseTop;
        // Brief height is 30 % of screen height within 230–300: 720 gives 216, raised to 230; 1080
        // gives 324, cut to 300. DrawActionPanel repeats this formula to start below the brief.
        var briefHeight = Math.Clamp(height * 0.3f, 230f, 300f);
        _widgets.Face(new FloatRect(briefX, briefY, actionsW, briefHeight), UiTheme.Surface, 16f);
        var rows = _director.Client.Rooms;
        // A missing or out-of-range selection shows a prompt and scene art instead of room facts.
        if (rows.Count == 0 || _director.SelectedIndex >= rows.Count)
        {
            Write(_heading, Loc.T("rooms.detail.choose"), briefX + 20, briefY + 14, UiTheme.TextHeader);
            BrandArt.Scene(Engine.Window, new FloatRect(briefX + 16, briefY + 54, actionsW - 32, briefHeight - 70), 220);
            return;
        }

        var room = rows[_director.SelectedIndex];
        Write(_heading, UiText.Ellipsize(_heading, room.RoomName, actionsW - 40), briefX + 20, briefY + 14, UiTheme.TextHeader);

        List<(string Label, string Value)> rowsText =
        [
            (Loc.T("rooms.detail.arena"), room.WaveCount > 0 ? $"{Loc.Source(room.ScenarioName)} · {HudText.Difficulty(room.ScenarioDifficulty)} · {Loc.N("solo.facts.waves", room.WaveCount)}" : Loc.Source(room.ScenarioName)),
            (Loc.T("rooms.detail.state"), BattlefieldActions.StateName(room.State) + " · " + Loc.T(room.MasterSeated ? "rooms.detail.masterSeated" : "rooms.detail.masterOpen")),
            (Loc.T("rooms.detail.seats"), Loc.T("rooms.detail.seatsValue", ("total", room.SeatCount), ("open", room.OpenSeats), ("bots", room.BotSeats), ("taken", room.HumansSeated))),
            (Loc.T("rooms.detail.pot"), room.ServerOwned ? Loc.T("rooms.detail.stake", ("pot", room.Pot), ("fee", room.EntryFee)) : room.Pot.ToString(Loc.Culture)),
            (Loc.T("rooms.detail.players"), room.Players.Count == 0 ? Loc.T("rooms.detail.nobody") : string.Join(", ", room.Players)),
        ];
        // Labels share one column, sized to the widest label plus 16, so every value starts at the
        // same x.
        var labelWidth = rowsText.Max(row => Measure(_muted, row.Label)) + 16;
        var y = briefY + 54;
        foreach (var (label, value) in rowsText)
        {
            Write(_muted, label, briefX + 20, y, UiTheme.TextMuted);
            // Each value is wrapped to two lines at most. Rows advance by 22 per line plus 4.
            var lines = UiText.Wrap(_body, value, actionsW - 40 - labelWidth).Split('\n').Take(2).ToArray();
            Write(_body, string.Join('\n', lines), briefX + 20 + labelWidth, y - 1, UiTheme.Text);
            y += lines.Length * 22 + 4;
            // Once y passes the brief's bottom padding, the remaining rows are skipped. The row
            // that crossed the line has already been drawn.
            if (y > briefY + briefHeight - Edge) return;
        }
    }

    private void DrawActionPanel(float width, float height)
    {
        var actionsW = DetailWidth(width);
        var stripX = width - actionsW - Edge;
        // Recomputes the brief height exactly as DrawDetail does and adds a 12-unit gap, so the
        // panel starts just below the brief.
        var stripY = BrowseTop + Math.Clamp(height * 0.3f, 230f, 300f) + 12f;
        var stripH = height - stripY - 56;
        _widgets.Face(new FloatRect(stripX, stripY, actionsW, stripH), UiTheme.Surface, 16f);

        var client = _director.Client;
        var rows = client.Rooms;
        // null when nothing valid is selected. The join block functions receive it as is and
        // decide the disabled reason.
        var selected = rows.Count > 0 && _director.SelectedIndex < rows.Count ? rows[_director.SelectedIndex] : null;
        var x = stripX + 16;
        var fullW = actionsW - 32;
        var halfW = (fullW - 8) * 0.5f;
        var y = stripY + 16;

        _widgets.Button(new UiButton { Id = "join-challenger", Label = Loc.T("rooms.fight"), SubLabel = Loc.T("rooms.fight.sub"), KeyCap = "Enter", Primary = true, DisabledReason = BattlefieldActions.ChallengerJoinBlock(selected) }, x, y, halfW);
        _widgets.Button(new UiButton { Id = "join-master", Label = Loc.T("rooms.direct"), SubLabel = Loc.T("rooms.direct.sub"), KeyCap = "M", DisabledReason = BattlefieldActions.MasterJoinBlock(selected) }, x + halfW + 8, y, halfW);
        y += 52;
        // The class picker sits between the join buttons and the room-management toggles, shown as
        // the class name or the default label.
        _widgets.Toggle(new UiButton { Id = "toggle-class", Label = Loc.T("rooms.class", ("class", _director.ChosenClass.Length > 0 ? HudText.ClassName(_director.ChosenClass) : Loc.T("solo.class.default"))), KeyCap = ControlLegend.CycleClass.Chord }, x, y, fullW);
        y += 52;
        _widgets.Toggle(new UiButton { Id = "create", Label = Loc.T("rooms.create"), KeyCap = "C", DisabledReason = BattlefieldActions.CreateBlock(client.Phase) }, x, y, halfW);
        _widgets.Toggle(new UiButton { Id = "refresh", Label = Loc.T(client.Phase == ConnectionPhase.Failed ? "rooms.retry" : "rooms.refresh"), KeyCap = ControlLegend.Refresh.Chord }, x + halfW + 8, y, halfW);
        y += 42;
        _widgets.Toggle(new UiButton { Id = "join-coop", Label = Loc.T("rooms.changeAddress"), KeyCap = "J" }, x, y, halfW);
        _widgets.Toggle(new UiButton { Id = "home", Label = Loc.T("action.home"), KeyCap = "Esc" }, x + halfW + 8, y, halfW);
    }

    private void DrawCreateForm(float width, float height)
    {
        var w = Math.Min(720f, width - 48);
        // Public play needs a taller form for the entry-fee row. The height is clamped to leave a
        // 24-unit margin on each side.
        var h = Math.Min(_director.PublicPlay ? 540f : 500f, height - 48);
        var layout = Shell(Loc.T("create.title"), w, h, 44);
        var x = layout.Body.X;
        // The label column fits the widest of the four row labels plus 20, so all fields start at
        // one x.
        var labelWidth = new[] { "create.arena", "create.seats", _director.PublicPlay ? "create.pot.stake" : "create.pot.practice", "create.name" }.Max(key => Measure(_muted, Loc.T(key))) + 20;
        var fieldX = x + labelWidth;
        var stakeRight = layout.Body.X + layout.Body.Width;
        // Rows use fixed offsets from here: arena 0, seats 46–114, pot 144, name 188, entry or
        // role 234, notices 280.
        var top = layout.Body.Y + 2;

        Write(_muted, Loc.T("create.arena"), x, top + 8, UiTheme.TextMuted);
        Write(_strong, UiText.Ellipsize(_strong, ScenarioTitle(_director.CreateScenarioName), stakeRight - fieldX - 90), fieldX, top + 7, UiTheme.TextHeader);
        // Previous and next controls are 36 wide with a 6-unit gap, right-aligned, which is why
        // the scenario title is ellipsized 90 short of the edge.
        _widgets.MiniButton("create-scenario-prev", stakeRight - 80, top, 36, 34, "‹", true);
        _widgets.MiniButton("create-scenario-next", stakeRight - 38, top, 36, 34, "›", true);

        Write(_muted, Loc.T("create.seats"), x, top + 52, UiTheme.TextMuted);
        Write(_small, Loc.T("create.seats.hint"), fieldX, top + 54, UiTheme.TextMuted);
        _widgets.Help("seats", stakeRight - 32, top + 46, Loc.T(_director.PublicPlay ? "create.seats.help.public" : "create.seats.help.lan"));
        DrawSeatChips(fieldX, top + 76, stakeRight - fieldX);
        var seatNote = UiText.Wrap(_small, Loc.T("create.seats.note"), stakeRight - fieldX).Split('\n');
        // A seat note longer than two lines keeps its first line and squeezes the rest into one
        // ellipsized second line.
        var noteLines = seatNote.Length <= 2 ? string.Join('\n', seatNote) : seatNote[0] + "\n" + UiText.Ellipsize(_small, string.Join(' ', seatNote.Skip(1)), stakeRight - fieldX);
        Write(_small, noteLines, fieldX, top + 114, UiTheme.TextMuted);

        Write(_muted, Loc.T(_director.PublicPlay ? "create.pot.stake" : "create.pot.practice"), x, top + 152, UiTheme.TextMuted);
        Write(_strong, Loc.T("create.pot.value", ("pot", _director.CreatePot)), fieldX, top + 151, UiTheme.Attention);
        _widgets.MiniButton("create-pot-minus", stakeRight - 80, top + 144, 36, 34, "−", true);
        _widgets.MiniButton("create-pot-plus", stakeRight - 38, top + 144, 36, 34, "+", true);

        Write(_muted, Loc.T("create.name"), x, top + 196, UiTheme.TextMuted);
        // The room name is ellipsized to leave room for the 156-wide edit toggle plus a 10-unit
        // gap. It turns accent-coloured while being edited.
        Write(_strong, UiText.Ellipsize(_strong, RoomNameFieldText(), stakeRight - fieldX - 156 - 10), fieldX, top + 195, _director.EditingRoomName ? UiTheme.Accent : UiTheme.Text);
        _widgets.Toggle(new UiButton { Id = "create-name-edit", Label = Loc.T("create.edit"), KeyCap = "N" }, stakeRight - 156, top + 188, 156);

        // The same row is an entry-fee control in public play and a host-role choice otherwise.
        if (_director.PublicPlay) _widgets.MiniButton("create-entry", x, top + 234, layout.Body.Width, 34, Loc.T("create.entry", ("fee", _director.CreateEntryFee)), true);
        else _widgets.MiniButton("host-role", x, top + 234, layout.Body.Width, 34, Loc.T(_director.HostRole == "challenger" ? "create.you.fighter" : "create.you.master"), true);

        var notice = new List<string>();
        // Collects the director's create error, then each refusal's message and any non-empty fix
        // line, and draws only the first four wrapped lines.
        if (_director.CreateError is { } mistake) notice.AddRange(UiText.Wrap(_body, mistake, layout.Body.Width).Split('\n'));
        foreach (var issue in _director.Client.LastRefusal)
        {
            notice.AddRange(UiText.Wrap(_body, JoinText.Message(issue), layout.Body.Width).Split('\n'));
            var fixLine = JoinText.Fix(issue);
            if (fixLine is { Length: > 0 }) notice.AddRange(UiText.Wrap(_body, fixLine, layout.Body.Width).Split('\n'));
        }
        if (notice.Count > 0)
            Write(_body, string.Join('\n', notice.Take(4)), x, top + 280, UiTheme.Attention);

        // Vertically centres the 44-tall buttons in the footer strip.
        var buttonY = layout.Footer.Y + (layout.Footer.Height - 44) / 2;
        var submitWidth = Math.Min(280, layout.Footer.Width * 0.5f);
        _widgets.Button(new UiButton { Id = "create-submit", Label = Loc.T("create.submit"), KeyCap = "Enter", Primary = true, DisabledReason = BattlefieldActions.CreateBlock(_director.Client.Phase) }, x, buttonY, submitWidth);
        _widgets.Button(new UiButton { Id = "create-cancel", Label = Loc.T("action.back"), KeyCap = "Esc" }, x + submitWidth + 8, buttonY, 160);
    }

    private void DrawSeatChips(float x, float y, float availableWidth)
    {
        var chips = _director.Chips;
        // Splits the width evenly after 8-unit gaps. For 400 units and four chips: (400 − 24) / 4
        // = 94. With no chips the loop does not run.
        var chipWidth = (availableWidth - 8 * (chips.Count - 1)) / Math.Max(1, chips.Count);
        for (var slot = 0; slot < chips.Count; slot++)
        {
            var state = chips[slot] switch { SeatPlanChip.Open => Loc.T("chip.open"), SeatPlanChip.Bot => BotChipText(slot), _ => Loc.T("chip.absent") };
            // Chips are numbered from 1 on screen, but their ids use the 0-based slot. Every chip
            // except Absent is drawn as selected.
            _widgets.Toggle(new UiButton { Id = $"chip-{slot}", Label = $"{slot + 1} · {state}", Selected = chips[slot] != SeatPlanChip.Absent }, x + slot * (chipWidth + 8), y, chipWidth);
        }
    }

    /// <summary>
    /// With neither class nor difficulty set, shows the plain bot label. Otherwise shows the class
    /// (or "any") and appends " · difficulty" when set. Empty class with difficulty "hard" gives
    /// botAny · Difficulty("hard").
    /// </summary>
    private string BotChipText(int slot) { var botClass = _director.ChipClass(slot); var difficulty = _director.ChipDifficulty(slot); return botClass.Length == 0 && difficulty.Length == 0 ? Loc.T("chip.bot") : (botClass.Length == 0 ? Loc.T("chip.botAny") : HudText.ClassName(botClass)) + (difficulty.Length == 0 ? "" : " · " + HudText.Difficulty(difficulty)); }

    private void DrawJoiningOverlay()
    {
        var width = Math.Min(600f, Engine.UiSize.X - 48);
        var lines = UiText.Wrap(_body, _director.JoiningStatus, width - 48);
        // The window grows 22 per wrapped status line, leaving room for the ribbon beneath the
        // text.
        var layout = Shell(Loc.T("joining.title"), width, 150 + lines.Split('\n').Length * 22, 30);
        Write(_body, lines, layout.Body.X, layout.Body.Y + 2, UiTheme.Text);
        var ribbon = new FloatRect(layout.Body.X, layout.Body.Y + 10 + lines.Split('\n').Length * 22, layout.Body.Width, 18);
        // The ribbon animates from frame delta time, so its motion does not depend on _frame.
        _loadingRibbon.Draw(Engine.Window, Engine.DeltaSeconds, ribbon);
        _widgets.Caption(layout.Footer.X, layout.Footer.Y + 6, Loc.T("joining.stop"), UiTheme.TextMuted);
    }

    private void DrawPublicConfirmation(float height)
    {
        var width = Math.Min(720f, Engine.UiSize.X - 48);
        // Each source line is wrapped on its own so explicit paragraph breaks survive.
        var text = string.Join('\n', _director.PublicConfirmation.Split('\n').Select(line => UiText.Wrap(_body, line, width - 48)));
        // Height is 140 + 22 per line, at least 300 and at most screen height minus 48. Ten lines
        // give 360.
        var boxHeight = Math.Min(Math.Max(300f, 140 + text.Split('\n').Length * 22f), height - 48);
        var layout = Shell(Loc.T("admission.title"), width, boxHeight, 44);
        Write(_body, text, layout.Body.X, layout.Body.Y + 2, UiTheme.Text);
        var buttonY = layout.Footer.Y + (layout.Footer.Height - 44) / 2;
        var acceptWidth = Math.Min(340, layout.Footer.Width * 0.6f);
        _widgets.Button(new UiButton { Id = "public-confirm", Label = Loc.T("admission.accept"), KeyCap = "Enter", Primary = true }, layout.Footer.X, buttonY, acceptWidth);
        _widgets.Button(new UiButton { Id = "public-cancel", Label = Loc.T("action.cancel"), KeyCap = "Esc" }, layout.Footer.X + acceptWidth + 8, buttonY, 160);
    }

    private void DrawLoginPanel()
    {
        var width = Math.Min(640f, Engine.UiSize.X - 48);
        var account = _director.Account;
        // Lines and colours are collected first so the panel height (130 + 22 per line) is known
        // before the window is drawn.
        var lines = new List<(string Text, Color Color)>();
        foreach (var line in UiText.Wrap(_body, Loc.T("login.step1", ("url", _director.DeviceCodeUrl)), width - 48).Split('\n')) lines.Add((line, UiTheme.Text));
        lines.Add((Loc.T("login.step2"), UiTheme.Text));
        lines.Add(("", UiTheme.Text));
        // While text entry is active, this row shows the typed code with a caret; otherwise it
        // shows how to start entering one.
        lines.Add((_director.TextEntryActive ? Loc.T("login.code", ("code", _director.TextBuffer + Caret())) : Loc.T("login.codePrompt", ("key", ControlLegend.SignIn.Chord)), UiTheme.TextHeader));
        lines.Add(("", UiTheme.Text));
        switch (account.Phase)
        {
            case AccountPhase.Signing: lines.Add((Loc.T("identity.signingIn") + Dots(), UiTheme.TextMuted)); break;
            // The when clause applies to both phases: failure text appears only if a message
            // exists.
            case AccountPhase.SignedOut or AccountPhase.Failed when account.FailureMessage is { } failure:
                foreach (var line in UiText.Wrap(_body, Loc.Template(failure), width - 48).Split('\n')) lines.Add((line, UiTheme.Attention));
                break;
        }
        var layout = Shell(Loc.T("login.title"), width, 130 + lines.Count * 22, 30);
        var lineY = layout.Body.Y + 2;
        foreach (var (text, color) in lines)
        {
            // Empty entries are spacers. They still advance y by 22 but draw nothing.
            if (text.Length > 0) Write(_body, text, layout.Body.X, lineY, color);
            lineY += 22;
        }
        _widgets.Caption(layout.Footer.X, layout.Footer.Y + 6, account.Phase == AccountPhase.Signing ? Loc.T("login.hint.cancel") : _director.TextEntryActive ? Loc.T("login.hint.typing") : Loc.T("login.hint.idle", ("key", ControlLegend.SignIn.Chord)), UiTheme.TextMuted);
    }

    private void DrawSettings()
    {
        var rows = BattlefieldDirector.SettingsRows;
        var width = Math.Min(640f, Engine.UiSize.X - 48);
        // Rows step 48 and draw 42 tall. The window holds every row plus 150 for header, footer
        // and padding.
        var layout = Shell(Loc.T("settings.title"), width, 150 + rows.Length * 48, 44);
        _widgets.Help("settings", layout.Header.X + layout.Header.Width - 30, layout.Header.Y, Loc.T("settings.help"));
        var settings = _director.Settings;
        var account = _director.Account;
        // The label column fits the widest row name plus 28, so values line up in one column.
        var labelWidth = rows.Max(row => Measure(_muted, BattlefieldDirector.SettingsRowName(row))) + 28;
        for (var index = 0; index < rows.Length; index++)
        {
            var rowY = layout.Body.Y + index * 48;
            var selected = index == _director.SettingsRowIndex;
            var bounds = new FloatRect(layout.Body.X, rowY, layout.Body.Width, 42);
            _widgets.Face(bounds, selected ? UiTheme.ButtonHover : UiTheme.Well, 10f, selected ? new Color(UiTheme.Accent.R, UiTheme.Accent.G, UiTheme.Accent.B, 170) : null);
            var row = rows[index];
            // These rows cycle through fixed choices, so the selected one gets ‹ › arrows to show
            // left and right change it.
            var cycles = row is BattlefieldDirector.SettingsRow.WindowSize or BattlefieldDirector.SettingsRow.Fullscreen or BattlefieldDirector.SettingsRow.Language or BattlefieldDirector.SettingsRow.MovementKeys;
            var value = row switch
            {
                BattlefieldDirector.SettingsRow.WindowSize => settings.WindowWidth <= 0 ? Loc.T("settings.value.desktop") : $"{settings.WindowWidth} × {settings.WindowHeight}",
                BattlefieldDirector.SettingsRow.Fullscreen => Loc.T(settings.Fullscreen ? "settings.value.on" : "settings.value.off"),
                BattlefieldDirector.SettingsRow.Language => _director.LanguageLabel,
                BattlefieldDirector.SettingsRow.MovementKeys => _director.MovementKeysLabel,
                BattlefieldDirector.SettingsRow.DisplayName => _director.EditingGuestName ? _director.TextBuffer + Caret() : account.Identity.Kind == "guest" ? account.Identity.DisplayName : Loc.T("settings.value.managed", ("name", account.Identity.DisplayName)),
                _ => _director.EditingDirectory ? _director.TextBuffer + Caret() : _director.DirectoryAddress,
            };
            if (cycles && selected) value = "‹  " + value + "  ›";
            Write(_muted, BattlefieldDirector.SettingsRowName(row), bounds.Left + 16, rowY + 11, UiTheme.TextMuted);
            Write(_strong, UiText.Ellipsize(_strong, value, bounds.Width - labelWidth - 32), bounds.Left + 16 + labelWidth, rowY + 10, selected ? UiTheme.TextHeader : UiTheme.Text);
            // Row hits go straight into the shared hit list so input code can select rows by
            // pointer.
            _widgets.Hits.Add(($"settings-row-{index}", bounds));
        }
        // A notice is flattened to one ellipsized line in the footer, coloured by its error flag.
        if (_director.SettingsNotice is { } notice)
            Write(_muted, UiText.Ellipsize(_muted, notice.Replace('\n', ' '), layout.Footer.Width - 220), layout.Footer.X + 40, layout.Footer.Y + 12, _director.SettingsNoticeIsError ? UiTheme.Attention : UiTheme.Success);
        _widgets.Help("settings-controls", layout.Footer.X, layout.Footer.Y + 6, Loc.T("settings.controls"));
        _widgets.Button(new UiButton { Id = "settings-back", Label = Loc.T("action.back"), KeyCap = "Esc" }, layout.Footer.Right - 170, layout.Footer.Y + (layout.Footer.Height - 44) / 2, 170);
    }

    /// <summary>
    /// Looks up a translated name under a key built from the trimmed, lower-cased file name. If no
    /// translation exists, the file name is shown unchanged.
    /// </summary>
    private static string ScenarioTitle(string fileName) { var key = "scenario." + fileName.Trim().ToLowerInvariant() + ".name"; return Loc.Has(key) ? Loc.T(key) : fileName; }

    private string RoomNameFieldText()
    {
        if (_director.EditingRoomName) return _director.TextBuffer + Caret();
        // An empty name shows a default placeholder, not a blank field.
        return _director.CreateRoomName.Length <= 0 ? Loc.T("create.name.default") : _director.CreateRoomName;
    }

    /// <summary>
    /// Alternates every 25 frames: frames 0–24 show "_", 25–49 a space.
    /// </summary>
    private string Caret() => _frame / 25 % 2 == 0 ? "_" : " ";
    /// <summary>
    /// Cycles 0 to 3 dots, one step per 25 frames. Frame 60 gives 60 / 25 = 2, so "..".
    /// </summary>
    private string Dots() => new('.', (_frame / 25) % 4);

    private void Card(float x, float y, float w, float h, string title)
    {
        _widgets.Face(new FloatRect(x, y, w, h), UiTheme.Window, 18f, null, 1.5f, true);
        Write(_heading, UiText.Ellipsize(_heading, title, w - 48), x + Edge, y + 18, UiTheme.TextHeader);
    }

    /// <summary>
    /// The widget window is created untitled. The title is drawn here with the heading label,
    /// ellipsized 40 short of the header width.
    /// </summary>
    private Talnodor.TopDown.UI.UiWindowLayout Shell(string title, float width, float height, float footerHeight = 44)
    {
        var layout = _widgets.Window(string.Empty, width, height, footerHeight);
        Write(_heading, UiText.Ellipsize(_heading, title, layout.Header.Width - 40), layout.Header.X, layout.Header.Y + 2, UiTheme.TextHeader);
        return layout;
    }

    /// <summary>
    /// Clears any outline unless keepOutline is set, so a shared label cannot carry an outline from
    /// another caller.
    /// </summary>
    private static void Write(TextLabel label, string text, float x, float y, Color color, bool keepOutline = false)
    {
        label.Value = text;
        label.Color = color;
        if (!keepOutline) label.OutlineThickness = 0;
        label.Position = new Vector2f(x, y);
        label.Draw();
    }

    /// <summary>
    /// Overwrites the label's text and returns its width at the current character size. Call it
    /// before the Write that uses the same label.
    /// </summary>
    private static float Measure(TextLabel label, string text)
    {
        label.Value = text;
        label.Position = default;
        return label.GlobalBounds.Width;
    }

    private void SyncTypography()
    {
        // Reapplies each label's base size, matching the constructor's sizes, at the current UI
        // scale.
        var scale = Engine.UiScale;
        UiText.Crisp(_display, 30, scale); UiText.Crisp(_heading, 22, scale);
        UiText.Crisp(_body, 16, scale); UiText.Crisp(_strong, 16, scale); UiText.Crisp(_muted, 15, scale); UiText.Crisp(_small, 13, scale);
    }

    private static TextLabel Label(FontAsset font, uint size) => new(font, size) { Color = UiTheme.Text, OutlineThickness = 0 };
}
