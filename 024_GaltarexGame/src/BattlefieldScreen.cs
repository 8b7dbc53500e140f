/*
 * Draws the client's lobby on every GUI frame from state held by a BattlefieldDirector. The screen
 * itself keeps only a scroll offset, a frame counter and the more-options flag. DrawGUI opens a
 * widget frame and lays out the title bar and identity corner. It then draws either the
 * room-directory layout (list, detail, actions) or the offline home, then the status bar, and
 * finally at most one mode dialog plus an optional sign-in panel over a dimmed backdrop. Clickable
 * areas are recorded while drawing, room rows into RowHits and buttons and settings rows into the
 * widget helper's Hits, so input code reads exactly what the latest frame drew. All labels are
 * allocated once and reused, so their typography is re-synced to the UI scale at the start of each
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalvoVia;
using SFML.Graphics;
using SFML.System;
using Talnodor.TopDown.UI;
using Talnodor.TopDown.Talnodor.UI;
using Galtarex.Accounts;
using Galtarex.Net;

namespace Galtarex.Game;

/// <summary>
/// The client's hub: browse open battlefields, create one, or accept
/// admission — drawn over the plain background. Every frame's hit
/// targets are recorded so clicking and hovering work identically to
/// the keyboard.
/// </summary>
public sealed class BattlefieldScreen : GameObject
{
    /// <summary>
    /// Layout constants in UI coordinates, the space of Engine.UiSize. The title and status bars
    /// frame the content area. Each room card is RowHeight minus 6 units tall, so consecutive cards
    /// keep a 6-unit gap.
    /// </summary>
    private const float Margin = 12f;
    private const float TitleBarHeight = 64f;
    private const float StatusBarHeight = 44f;
    private const float RowHeight = 54f;

    private static readonly Color PanelOutline = UiTheme.Outline;
    /// <summary>
    /// Room card colours: the selected card is slightly lighter and more opaque than the rest, and
    /// its outline switches to the accent colour.
    /// </summary>
    private static readonly Color CardFill = new Color(15, 24, 38, 235);
    private static readonly Color CardSelectedFill = new Color(21, 35, 54, 244);
    private static readonly Color CardOutline = new Color(48, 66, 88, 180);
    /// <summary>
    /// Translucent black laid over the whole window by Dim before each dialog, so the lobby stays
    /// visible behind it but recedes.
    /// </summary>
    private static readonly Color DimFill = new Color(0, 0, 0, 150);
    private static readonly Color TitleColor = UiTheme.Text;
    private static readonly Color BodyColor = new Color(224, 234, 248);
    private static readonly Color DimColor = new Color(178, 198, 222);
    private static readonly Color ErrorColor = UiTheme.Attention;
    private static readonly Color AccentColor = UiTheme.Accent;

    /// <summary>
    /// Flipped by HandleUiAction and read only by the offline home, where it reveals the bot-seat
    /// and online-rooms rows. It lives on the screen rather than the director, so it keeps its
    /// value across mode changes.
    /// </summary>
    private bool _moreOptions;
    private readonly BattlefieldDirector _director;
    private readonly TextLabel _title;
    private readonly TextLabel _address;
    private readonly TextLabel _identity;
    private readonly TextLabel _listHeader;
    /// <summary>
    /// Three parallel pools of 16 labels, one triple per visible room slot, addressed by slot
    /// modulo 16. A window tall enough for more rows reuses a label after it has already been
    /// drawn. The first labels are also borrowed by the offline home and the create form for
    /// one-off lines.
    /// </summary>
    private readonly TextLabel[] _rowNames;
    private readonly TextLabel[] _rowMeta;
    private readonly TextLabel[] _rowPot;
    private readonly TextLabel _detail;
    private readonly TextLabel _hints;
    private readonly TextLabel _status;
    private readonly TextLabel _modalBody;
    /// <summary>
    /// Sized from the director's settings row names. DrawSettings indexes a four-entry values array
    /// by row, and the create form uses labels 0 to 3 and values 0 and 1, so these pools are
    /// expected to hold four entries.
    /// </summary>
    private readonly TextLabel[] _settingsLabels;
    private readonly TextLabel[] _settingsValues;
    /// <summary>
    /// Index of the first room shown in the list. It is kept across frames, so the list scrolls
    /// only when the selection moves outside the visible window.
    /// </summary>
    private int _firstRow;
    /// <summary>
    /// Counts GUI frames; Caret and Dots derive their animation phase from it in 25-frame steps.
    /// </summary>
    private int _frame;

    /// <summary>
    /// One shape shared by every plain rectangle drawn here. Each user sets size, position, fill
    /// and outline thickness first, because whatever the previous draw left behind would otherwise
    /// carry over.
    /// </summary>
    private readonly RectangleShape _rect = new RectangleShape();
    /// <summary>
    /// Collects this frame's widget hit areas, focus and tooltips between BeginFrame and EndFrame.
    /// </summary>
    private readonly UiWidgets _widgets = new UiWidgets();
    /// <summary>
    /// Used only by the joining overlay. Its stage label is re-sized there at 19 points rather than
    /// in SyncTypography.
    /// </summary>
    private readonly BrandProgress _loadingRibbon = new BrandProgress();
    private readonly TextLabel _loadingStage = new TextLabel(new FontAsset("Bitter-SemiBold.ttf"), 19);

    /// <summary>
    /// Rebuilt every frame. Each entry pairs a drawn room card's rectangle with that room's
    /// absolute index in the directory list, not its on-screen slot. It stays empty offline, while
    /// a dialog is up, or when there are no rooms.
    /// </summary>
    internal readonly List<(FloatRect, int)> RowHits = new List<(FloatRect, int)>();

    /// <summary>
    /// Builds every label once, so per-frame drawing only assigns text, colour and position. The
    /// sizes given here are the same base sizes SyncTypography reapplies at the current UI scale.
    /// </summary>
    public BattlefieldScreen(BattlefieldDirector director)
        : base(string.Empty, visible: false)
    {
        _director = director;
        _title = Label(28, TitleColor, GameAssets.BoldFont);
        _address = Label(15, DimColor);
        _identity = Label(16, BodyColor);
        _listHeader = Label(13, UiTheme.TextMuted, GameAssets.MediumFont);
        // Sixteen slots bound how many distinct row labels exist, not how many rows can show;
        // DrawRoomList wraps slot indices with a modulo.
        _rowNames = new TextLabel[16];
        _rowMeta = new TextLabel[16];
        _rowPot = new TextLabel[16];
        for (int i = 0; i < _rowNames.Length; i++)
        {
            _rowNames[i] = Label(16, BodyColor, GameAssets.MediumFont);
            _rowMeta[i] = Label(13, UiTheme.TextMuted);
            _rowPot[i] = Label(13, UiTheme.Attention, GameAssets.MediumFont);
        }
        _detail = Label(16, BodyColor, GameAssets.MediumFont);
        _hints = Label(15, DimColor, GameAssets.MediumFont);
        _status = Label(15, BodyColor, GameAssets.MediumFont);
        _modalBody = Label(17, BodyColor);
        _settingsLabels = new TextLabel[BattlefieldDirector.SettingsRowNames.Length];
        _settingsValues = new TextLabel[BattlefieldDirector.SettingsRowNames.Length];
        for (int i = 0; i < _settingsLabels.Length; i++)
        {
            _settingsLabels[i] = Label(15, UiTheme.TextMuted, GameAssets.MediumFont);
            _settingsValues[i] = Label(16, TitleColor, GameAssets.MediumFont);
        }
    }

    /// <summary>
    /// Consumes only the "ui-options" action, which flips the offline home's extra rows. Any other
    /// id returns false so the caller can route it elsewhere.
    /// </summary>
    internal bool HandleUiAction(string id)
    {
        if (id != "ui-options")
        {
            return false;
        }
        _moreOptions = !_moreOptions;
        return true;
    }

    /// <summary>
    /// Forwards keyboard focus movement to the widget helper. FocusedUiAction then reports the
    /// focused widget's id, the same id a click on it yields through ButtonHits.
    /// </summary>
    internal void MoveUiFocus(int direction)
    {
        _widgets.MoveFocus(direction);
    }

    internal string FocusedUiAction
    {
        get { return _widgets.FocusedAction; }
    }

    /// <summary>
    /// Set to the list panel's bounds by DrawRoomList on every browsing frame.
    /// </summary>
    internal FloatRect RoomListRect { get; private set; }

    /// <summary>
    /// The widget helper's own hit list, exposed directly; DrawSettings appends its settings-row
    /// entries to it as well.
    /// </summary>
    internal List<(string, FloatRect)> ButtonHits
    {
        get { return _widgets.Hits; }
    }

    public override void Draw()
    {
        // Everything is hub chrome, drawn in DrawGUI.
    }

    /// <summary>
    /// Order matters here. The widget frame must begin before any widget is registered, and labels
    /// are re-sized before any is drawn. The lobby is drawn before the dim and dialogs so they land
    /// on top, and EndFrame runs last, once every widget and tooltip is queued.
    /// </summary>
    public override void DrawGUI()
    {
        // Advanced once per GUI frame before anything reads it, so Caret and Dots agree for the
        // whole frame.
        _frame++;
        // Hit rows are registered during this same frame's draw, so the
        // list is rebuilt rather than accumulated.
        RowHits.Clear();
        // Hands the helper this frame's mouse position and UI scale before any button is
        // registered.
        _widgets.BeginFrame(Engine.MouseUiPosition, Engine.UiScale);

        float width = Engine.UiSize.X;
        float height = Engine.UiSize.Y;
        SyncTypography();
        DrawTitleBar(width);
        DrawIdentityCorner(width);

        // True whenever Mode is anything but Browse, or when the sign-in panel is open. For
        // example, Settings mode while offline still sets it, even though the lobby layout
        // underneath is the offline home.
        bool underModal = _director.Mode != BattlefieldMode.Browse || _director.LoginOpen;
        if (_director.Browsing)
        {
            // With hitTestable false no row rectangles are recorded, so a click meant for a dialog
            // cannot select a room card beneath it.
            DrawRoomList(width, height, hitTestable: !underModal);
            DrawDetail(width, height);
            DrawActionPanel(width, height);
        }
        else
        {
            DrawOfflineHome(width, height);
        }
        DrawStatusBar(width, height);

        // Exactly one modal layer; the lobby behind it does not respond
        // to the mouse while any of them is up.
        if (underModal)
        {
            // Called after every lobby widget and before any dialog widget, marking where the
            // modal layer starts for the helper.
            _widgets.BeginModal();
        }
        // Only one of these branches runs per frame; Admission mode shows the paid-room
        // confirmation.
        if (_director.Mode == BattlefieldMode.Create)
        {
            DrawCreateForm(width, height);
        }
        else if (_director.Mode == BattlefieldMode.Joining)
        {
            DrawJoiningOverlay(width, height);
        }
        else if (_director.Mode == BattlefieldMode.Settings)
        {
            DrawSettings(width, height);
        }
        else if (_director.Mode == BattlefieldMode.Admission)
        {
            DrawPublicConfirmation(width, height);
        }
        // The sign-in panel does not depend on Mode and is drawn last, so it sits above any mode
        // dialog that is also open.
        if (_director.LoginOpen)
        {
            DrawLoginPanel(width, height);
        }
        // In the "help" review state, the roles tooltip is queued at a fixed spot near the
        // top-right corner.
        if (UiReview.State == "help")
        {
            _widgets.QueueTooltip(
                new FloatRect(width - 64, 94, 30, 30),
                "The Master shapes the battle through possession, creatures, traps and triggers. A challenger controls one fighter. Offline play needs no account or connection.");
        }

        _widgets.EndFrame();
    }

    // One main offline decision with visible options — deliberately not
    // a settings dashboard. Co-op hosting/joining is reachable too, but
    // labelled opt-in so nobody believes a service must be running.
    private void DrawOfflineHome(float width, float height)
    {
        // While the review state is "expanded", the flag is forced back to true every frame, so
        // the Fewer options toggle cannot hide the extra rows in that state.
        if (UiReview.State == "expanded")
        {
            _moreOptions = true;
        }
        // The left 44 % of the width holds art and tagline; the controls start at 51 % and stop 36
        // units short of the right edge. At width 1280 the controls start at 652.8 and are 591.2
        // wide.
        float panelWidth = width * 0.51f;
        float left = panelWidth;
        float controls = width - panelWidth - 36;
        BrandArt.Logo(Engine.Window, new FloatRect(36, 110, width * 0.43f, 100));
        // The scene art fills the height left below the logo and is never less than 120 units
        // tall.
        BrandArt.Scene(Engine.Window, new FloatRect(28, 242, width * 0.44f, MathF.Max(120, height - 420)), 235);
        _title.Value = "Shape the next wave";
        _title.Position = new Vector2f(36, height - 125);
        _title.Draw();
        // Borrows the first row-name label for the tagline, wrapped to the art column so it cannot
        // run under the controls.
        _rowNames[0].Value = UiText.Wrap(_rowNames[0], "Shape the battle as Master. Fight it as Challenger.", width * 0.43f);
        _rowNames[0].Position = new Vector2f(36, height - 82);
        _rowNames[0].Draw();

        // Just below the 64-unit title bar.
        const float sectionTop = 94f;
        _widgets.Help(
            "roles",
            left + controls - 30,
            sectionTop,
            "The Master shapes the battle with possession, creatures, traps and authored triggers. A challenger controls one fighter. Offline play needs no account or connection.");
        _widgets.Caption(left, sectionTop + 4, "YOUR BATTLEFIELD", UiTheme.Accent);
        // Each control advances the cursor by its height plus spacing: 48 after toggles, 66 after
        // the primary play button and 60 after the co-op pair.
        float buttonY = sectionTop + 44;
        _widgets.Toggle(
            new UiButton { Id = "cycle-scenario", Label = "Scenario: " + (_director.LocalScenarioName ?? "none"), KeyCap = "[ ]" },
            left, buttonY, controls);
        buttonY += 48;
        _widgets.Toggle(
            new UiButton { Id = "toggle-role", Label = _director.LocalRole == "master" ? "Role: Master" : "Role: Challenger", KeyCap = "Y" },
            left, buttonY, controls);
        buttonY += 48;
        // The fighter choice applies only to a challenger. For the master this row is omitted and
        // everything below moves up 48 units.
        if (_director.LocalRole != "master")
        {
            _widgets.Toggle(
                new UiButton { Id = "toggle-class", Label = "Fighter: " + (string.IsNullOrWhiteSpace(_director.ChosenClass) ? "Scenario default" : _director.ChosenClass), KeyCap = "T" },
                left, buttonY, controls);
            buttonY += 48;
        }
        // The disabled reason comes from LocalPlayBlock for the current scenario name; the host
        // button below sets one only while a server is starting.
        _widgets.Button(
            new UiButton
            {
                Id = "play-local",
                Label = "Play offline",
                KeyCap = "P",
                Primary = true,
                DisabledReason = BattlefieldActions.LocalPlayBlock(_director.LocalScenarioName),
            },
            left, buttonY, controls);
        buttonY += 66;

        _widgets.Button(
            new UiButton
            {
                Id = "host-coop",
                Label = "Host co-op",
                KeyCap = "H",
                DisabledReason = _director.Hosting ? "Starting server" : null,
            },
            left, buttonY, (controls - Margin) / 2);
        // Two half-width buttons share one row. Each is (controls − Margin) / 2 wide, and the
        // second starts at (controls + Margin) / 2, leaving exactly Margin between them. With
        // controls 591.2, each is 289.6 wide and the gap is 12.
        _widgets.Button(
            new UiButton { Id = "join-coop", Label = "Join co-op", KeyCap = "J" },
            left + (controls + Margin) / 2, buttonY, (controls - Margin) / 2);

        buttonY += 60;
        _widgets.Toggle(
            new UiButton { Id = "ui-options", Label = _moreOptions ? "Fewer options" : "More options" },
            left, buttonY, (controls - Margin) / 2);
        _widgets.Toggle(
            new UiButton { Id = "settings", Label = "Settings", KeyCap = "S" },
            left + (controls + Margin) / 2, buttonY, (controls - Margin) / 2);
        buttonY += 48;

        // These extra rows appear only when the more-options flag is on.
        if (_moreOptions)
        {
            _widgets.Toggle(
                new UiButton { Id = "toggle-bots", Label = "Bot seats: " + _director.LocalBotLabel },
                left, buttonY, controls);
            buttonY += 44;
            _widgets.Toggle(
                new UiButton { Id = "public-rooms", Label = "Online rooms" },
                left, buttonY, controls);
        }
    }

    // Font size changes must rebuild the laid-out glyphs at the render
    // scale; resizing only one label leaves the others at the old
    // screen scale and smears the whole interface.
    private void SyncTypography()
    {
        // Every label this screen owns is listed here with the same base size it was created with.
        // A label added elsewhere but left out of this list would keep its old glyph scale. The
        // joining overlay's stage label is handled where it is drawn.
        float scale = Engine.UiScale;
        UiText.Crisp(_title, 28, scale);
        UiText.Crisp(_address, 15, scale);
        UiText.Crisp(_identity, 16, scale);
        UiText.Crisp(_listHeader, 13, scale);
        foreach (TextLabel label in _rowNames)
        {
            UiText.Crisp(label, 16, scale);
        }
        foreach (TextLabel label in _rowMeta)
        {
            UiText.Crisp(label, 13, scale);
        }
        foreach (TextLabel label in _rowPot)
        {
            UiText.Crisp(label, 13, scale);
        }
        UiText.Crisp(_detail, 16, scale);
        UiText.Crisp(_hints, 15, scale);
        UiText.Crisp(_status, 15, scale);
        UiText.Crisp(_modalBody, 17, scale);
        foreach (TextLabel label in _settingsLabels)
        {
            UiText.Crisp(label, 15, scale);
        }
        foreach (TextLabel label in _settingsValues)
        {
            UiText.Crisp(label, 16, scale);
        }
    }

    private static float DetailWidth(float width)
    {
        // Width shared by the room detail and action panels, and subtracted from the room list: 34
        // % of the window, clamped to 420–560. Width 1000 gives 420, 1280 gives 435.2 and 2000
        // gives 560.
        return Math.Clamp(width * 0.34f, 420, 560);
    }

    private void DrawWelcome(float width, float height)
    {
        float left = width - DetailWidth(width) - 36;
        Panel(Margin, TitleBarHeight + 12, left, height - TitleBarHeight - StatusBarHeight - 24);
        _title.Value = "Your arena. Your challenge.";
        _title.Position = new Vector2f(36, 106);
        _title.Draw();

        _rowNames[0].Value = "Play a challenger, or become the Master and command the waves.";
        _rowNames[0].Position = new Vector2f(36, 156);
        _rowNames[0].Draw();
        _rowNames[1].Value = "1. Choose your scenario, role and class.\n"
            + "\n"
            + "2. Play Offline immediately, with scenario bots.\n"
            + "\n"
            + "3. For friends: Host Co-op, create a room, then share your LAN address.\n"
            + "\n"
            + "Aldeto rules power combat locally. A Aldeto server is not required.";
        _rowNames[1].Position = new Vector2f(36, 220);
        _rowNames[1].Draw();

        RoomListRect = default;
    }

    private void DrawTitleBar(float width)
    {
        // A full-width bar with a 3-unit accent strip along its bottom edge at reduced opacity.
        Panel(0, 0, width, TitleBarHeight);
        _rect.Size = new Vector2f(width, 3);
        _rect.Position = new Vector2f(0, TitleBarHeight - 3);
        _rect.FillColor = new Color(AccentColor.R, AccentColor.G, AccentColor.B, 110);
        _rect.OutlineThickness = 0;
        Engine.Window.Draw(_rect);
        if (_director.Browsing)
        {
            BrandArt.Logo(Engine.Window, new FloatRect(16, 6, 208, 48));
        }
        IRoomDirectory client = _director.Client;
        // The address label carries the directory address and the current room count while
        // browsing; offline it is set to an empty string.
        _address.Value = _director.Browsing
            ? $"directory {_director.DirectoryAddress} — {client.Rooms.Count} room(s) listed"
            : string.Empty;
        _address.Position = new Vector2f(240, 26);
        _address.Draw();

        // A live/offline pill instead of a dot: the difference between a
        // browsing misconfiguration and a live server is otherwise
        // invisible at a glance.
        Color pill;
        Color pillText;
        string label;
        if (!_director.Browsing)
        {
            pill = new Color(18, 46, 34, 240);
            pillText = UiTheme.Success;
            label = "READY";
        }
        else
        {
            // Only Ready and Failed get their own pill; every other phase reads as connecting.
            switch (client.Phase)
            {
                case ConnectionPhase.Ready:
                    pill = new Color(18, 46, 34, 240);
                    pillText = UiTheme.Success;
                    label = "● LIVE";
                    break;
                case ConnectionPhase.Failed:
                    pill = new Color(52, 20, 24, 240);
                    pillText = UiTheme.Invalid;
                    label = "● OFFLINE";
                    break;
                default:
                    pill = new Color(48, 38, 16, 240);
                    pillText = UiTheme.Attention;
                    label = "● CONNECTING";
                    break;
            }
        }
        if (_director.Browsing)
        {
            // The pill is placed 14 units after the address text's measured width, so the label's
            // value must be set before this line. The pill is drawn only while browsing.
            _widgets.Pill(240 + _address.GlobalBounds.Width + 14, 22, label, pill, pillText);
        }
    }

    // Guests hang on the same corner as an account's call sign,
    // indistinguishable at a glance; the word must say which one you are.
    private void DrawIdentityCorner(float width)
    {
        // Precedence below: renaming the guest beats a one-shot identity, which in turn beats the
        // account phase.
        AccountSnapshot account = _director.Account;
        string line;
        string hint;
        if (_director.EditingGuestName)
        {
            // The rename line shows the live edit buffer followed by the blinking caret.
            line = "rename: " + _director.TextBuffer + Caret();
            hint = "[Enter] save   [Esc] cancel";
        }
        else if (_director.OneShot is { } oneShot)
        {
            line = "one-off: " + oneShot.DisplayName;
            hint = "next join only — [G] cancel";
        }
        else
        {
            switch (account.Phase)
            {
                case AccountPhase.SignedIn:
                    // A signed-in account shows its display name with a verified or unverified
                    // badge.
                    line = account.Identity.DisplayName + "  " + VerifiedBadge();
                    hint = "talnodor account   [L] sign out";
                    break;
                case AccountPhase.SigningIn:
                    line = "signing in" + Dots();
                    hint = "[Esc] cancel";
                    break;
                case AccountPhase.Failed:
                    line = "sign-in failed";
                    hint = "[L] retry";
                    break;
                default:
                    // On public play a signed-out player is shown as not signed in rather than as
                    // a guest, and the hint states that a verified account is required.
                    if (_director.PublicPlay)
                    {
                        line = "Not signed in";
                        hint = "Verified Talnodor account required · [L] sign in";
                        break;
                    }
                    line = "guest: " + account.Identity.DisplayName;
                    // A null failure message makes the comparison false, so only a non-empty
                    // message switches to the unavailable hint.
                    hint = (account.FailureMessage?.Length > 0)
                        ? "Account unavailable — [L] details"
                        : "[L] sign in   [N] rename   [G] play once";
                    break;
            }
        }
        // The second line shows the contextual hint only while browsing; offline it always points
        // to Settings.
        _identity.Value = line + "\n" + (_director.Browsing ? hint : "Account and connection details in Settings");
        // A right-aligned block at most 420 units wide: at width 1280 it starts at x 860, and at
        // width 1000 at x 660.
        _identity.Position = new Vector2f(width - MathF.Min(420, width * 0.34f), Margin);
        _identity.Draw();
    }

    // One line, always true: plain offline language by default, the
    // directory connection only when co-op is relevant or broken.
    private void DrawStatusBar(float width, float height)
    {
        // The message is chosen by precedence: a browse error, then the offline or hosting
        // message, then the directory's failure, then its status line, and finally a hosting hint
        // or the default live text.
        Panel(0, height - StatusBarHeight, width, StatusBarHeight);
        IRoomDirectory client = _director.Client;
        string line;
        Color tint;
        string browseError = _director.BrowseError;
        if (browseError is not null)
        {
            line = browseError;
            tint = ErrorColor;
        }
        else if (!_director.Browsing)
        {
            line = _director.Hosting ? "Starting your co-op server…" : "Offline play · no account needed";
            tint = BodyColor;
        }
        else if (client.Failure is { } error)
        {
            string wrapped = UiText.Wrap(_status, "Online rooms unavailable: " + error + " Local play is ready; [R] retries online connectivity.", width - 60);
            // The wrapped failure text is cut to its first two lines so it fits the 44-unit bar.
            line = string.Join('\n', wrapped.Split('\n').Take(2));
            tint = ErrorColor;
        }
        else if (client.StatusLine is { } net)
        {
            line = net;
            tint = BodyColor;
        }
        else
        {
            line = _director.HostingHint ?? "battlefield live — the list refreshes itself; [R] refreshes it now";
            tint = DimColor;
        }
        // The dot keeps its own colour; only the text is muted.
        Color status;
        // The dot follows the connection phase independently of the message. A phase that is
        // neither ready nor failed uses the attention colour while browsing and the muted colour
        // offline.
        switch (client.Phase)
        {
            case ConnectionPhase.Ready:
                status = UiTheme.Success;
                break;
            case ConnectionPhase.Failed:
                status = UiTheme.Invalid;
                break;
            default:
                status = _director.Browsing ? UiTheme.Attention : UiTheme.TextMuted;
                break;
        }
        // A 10-unit square placed 12 units below the bar's top edge; the text starts beside it at
        // x 40.
        _rect.Size = new Vector2f(10, 10);
        _rect.Position = new Vector2f(20, height - StatusBarHeight + Margin);
        _rect.FillColor = status;
        _rect.OutlineThickness = 0;
        Engine.Window.Draw(_rect);
        _status.Value = line;
        _status.Color = tint;
        _status.Position = new Vector2f(40, height - StatusBarHeight + 6);
        _status.Draw();
    }

    private void DrawRoomList(float width, float height, bool hitTestable)
    {
        // The list runs from Margin to a point 36 units plus the detail width short of the right
        // edge; x is the panel width, not its right edge. At width 1280 the list is 808.8 wide and
        // ends at 820.8, 12 units before the detail panel at 832.8.
        float left = Margin;
        const float top = TitleBarHeight + 12;
        float listWidth = DetailWidth(width);
        float x = width - listWidth - 36;
        float roomListHeight = height - top - StatusBarHeight - Margin;
        RoomListRect = new FloatRect(left, top, x, roomListHeight);
        Panel(left, top, x, roomListHeight);
        _listHeader.Value = "ROOMS";
        _listHeader.Position = new Vector2f(left + 14, top + 9);
        _listHeader.Draw();

        // Rooms are read straight from the directory client each frame, so the list follows its
        // updates without any copy held here.
        IReadOnlyList<RoomDescriptor> rooms = _director.Client.Rooms;
        float rowTop = top + 36;
        // Counts the rows that fit below the header band, never fewer than one. At height 720 the
        // panel is 588 tall, and (588 − 42) / 54 floors to 10 rows.
        int visibleRows = Math.Max(1, (int)((roomListHeight - 42) / RowHeight));
        // With no rooms, the method returns before scrolling or recording hits, so nothing is
        // clickable; "…" is shown until the directory is ready.
        if (rooms.Count == 0)
        {
            _rowNames[0].Value = _director.Client.Phase == ConnectionPhase.Ready
                ? "no rooms yet — create one on the right, or play locally"
                : "…";
            _rowNames[0].Position = new Vector2f(left + 14, rowTop + 6);
            _rowNames[0].Draw();
            return;
        }
        int selected = _director.SelectedIndex;
        // Scrolls just enough to keep the selection visible, then clamps so the window never
        // starts before 0 or past the last full page. Example: with 10 visible rows, first row 0
        // and selection 12, the first row becomes 3 and rooms 3 to 12 show. If the list then
        // shrinks to 8 rooms, the clamp resets it to 0.
        if (selected < _firstRow) _firstRow = selected;
        if (selected >= _firstRow + visibleRows) _firstRow = selected - visibleRows + 1;
        _firstRow = Math.Clamp(_firstRow, 0, Math.Max(0, rooms.Count - visibleRows));
        // Stops at whichever runs out first, the visible slots or the rooms.
        for (int slot = 0; slot < visibleRows && _firstRow + slot < rooms.Count; slot++)
        {
            int index = _firstRow + slot;
            RoomDescriptor room = rooms[index];
            float y = rowTop + slot * RowHeight;
            bool isSelected = index == selected;
            _rect.Size = new Vector2f(x - 8, RowHeight - 6);
            _rect.Position = new Vector2f(left + 4, y);
            _rect.FillColor = isSelected ? CardSelectedFill : CardFill;
            _rect.OutlineColor = isSelected ? AccentColor : CardOutline;
            _rect.OutlineThickness = isSelected ? 1.5f : 1f;
            Engine.Window.Draw(_rect);

            TextLabel name = _rowNames[slot % _rowNames.Length];
            name.Value = room.RoomName;
            name.Color = isSelected ? TitleColor : BodyColor;
            name.Position = new Vector2f(left + 16, y + 5);
            name.Draw();
            (Color pillColor, Color pillText) = UiTheme.StatePill(room.State);
            // The state pill is right-aligned 18 units inside the card's right end, with its text
            // uppercased culture-invariantly.
            _widgets.PillRight(left + x - 18, y + 4, room.State.ToUpperInvariant(), pillColor, pillText);

            int taken = room.HumansSeated;
            TextLabel meta = _rowMeta[slot % _rowMeta.Length];
            meta.Value = $"{room.ScenarioName} · {room.OpenSeats} open / {room.BotSeats} bot / {taken} taken";
            meta.Position = new Vector2f(left + 16, y + 29);
            meta.Draw();

            TextLabel pot = _rowPot[slot % _rowPot.Length];
            pot.Value = $"pot {room.Pot}";
            // Right-aligned by measuring the label after its text is set, which is why Value is
            // assigned before Position.
            pot.Position = new Vector2f(left + x - 26 - pot.GlobalBounds.Width, y + 29);
            pot.Draw();

            // Cards are still drawn under a dialog; only their hit areas are withheld.
            if (!hitTestable)
            {
                continue;
            }
            // The hit rectangle matches the card exactly and carries the absolute index, so a
            // click maps straight to a room.
            RowHits.Add((new FloatRect(left + 4, y, x - 8, RowHeight - 6), index));
        }
    }

    private void DrawDetail(float width, float height)
    {
        float panelWidth = DetailWidth(width);
        float left = width - panelWidth - Margin;
        const float top = TitleBarHeight + 12;
        // The panel is 28 % of the window height, clamped to 220–300; at height 720 this gives
        // 220. DrawActionPanel repeats this formula to start right below it, so the two must
        // change together.
        float panelHeight = Math.Clamp(height * 0.28f, 220, 300);
        Panel(left, top, panelWidth, panelHeight);
        IReadOnlyList<RoomDescriptor> rooms = _director.Client.Rooms;
        var lines = new List<string>();
        // An empty list, or a selection past its end, shows the scene art and a prompt instead of
        // room facts.
        if (rooms.Count == 0 || _director.SelectedIndex >= rooms.Count)
        {
            BrandArt.Scene(Engine.Window, new FloatRect(left + 16, top + 46, panelWidth - 32, panelHeight - 60), 255);
            lines.Add("Choose a battlefield");
        }
        else
        {
            RoomDescriptor room = rooms[_director.SelectedIndex];
            lines.Add(room.RoomName);
            lines.Add(string.Empty);
            // Difficulty and wave count appear only when the room reports waves; one wave reads "1
            // wave", three read "3 waves".
            string detailsAvailable = room.WaveCount > 0
                ? $" · {room.ScenarioDifficulty} · {room.WaveCount} wave{(room.WaveCount == 1 ? string.Empty : "s")}"
                : string.Empty;
            lines.Add($"scenario  {room.ScenarioName} (rev {room.ScenarioRevision}){detailsAvailable}");
            lines.Add("state     " + room.State + (room.MasterSeated ? " · master seated" : " · master seat open"));
            lines.Add($"seats     {room.SeatCount} — {room.OpenSeats} open / {room.BotSeats} bot / {room.HumansSeated} taken");
            // Server-owned rooms show the master's stake and entry fee; other rooms show only the
            // pot.
            if (room.ServerOwned)
            {
                lines.Add($"Master stake {room.Pot} gold · entry {room.EntryFee} gold · fee 0%");
            }
            else
            {
                lines.Add($"pot       {room.Pot}");
            }
            lines.Add(string.Empty);
            string players = room.Players.Count == 0 ? "nobody yet" : string.Join(", ", room.Players);
            // The player list is wrapped to the panel's inner width and split into separate lines,
            // so it joins the rest of the detail in one label.
            lines.AddRange(UiText.Wrap(_detail, "players   " + players, panelWidth - 32).Split('\n'));
        }
        _detail.Value = string.Join('\n', lines);
        _detail.Position = new Vector2f(left + 16, top + Margin);
        _detail.Draw();
    }

    private void DrawActionPanel(float width, float height)
    {
        float detailWidth = DetailWidth(width);
        float left = width - detailWidth - Margin;
        // Starts one Margin below the detail panel by repeating its height formula. At height 720
        // this is 64 + 12 + 220 + 12 = 308, leaving 356 units down to the status bar.
        float top = TitleBarHeight + 12 + Math.Clamp(height * 0.28f, 220, 300) + Margin;
        float panelHeight = height - top - StatusBarHeight - Margin;
        Panel(left, top, detailWidth, panelHeight);
        IRoomDirectory client = _director.Client;
        IReadOnlyList<RoomDescriptor> rooms = client.Rooms;
        // Null when nothing valid is selected; the join checks below receive that null and derive
        // their disabled reasons from it.
        RoomDescriptor selected = rooms.Count > 0 && _director.SelectedIndex < rooms.Count ? rooms[_director.SelectedIndex] : null;
        string classLabel = _director.ChosenClass.Length > 0 ? _director.ChosenClass : "scenario default";
        string roleLabel = _director.LocalRole == "master" ? "master" : "challenger · " + classLabel;
        string scenarioLabel = _director.LocalScenarioName ?? "none";
        float panelX = left + Margin;
        // Two buttons plus an 8-unit gap fill the panel's inner width of detailWidth − 24; at
        // 435.2 each half is 201.6.
        float halfWidth = (detailWidth - 24 - 8) * 0.5f;
        float y = top + Margin;

        _widgets.Button(
            new UiButton
            {
                Id = "play-local",
                Label = "Play Offline",
                KeyCap = "P",
                Primary = true,
                SubLabel = roleLabel + " · " + scenarioLabel,
                DisabledReason = BattlefieldActions.LocalPlayBlock(_director.LocalScenarioName),
            },
            panelX, y, detailWidth - 24);
        y += 52;
        _widgets.Button(
            new UiButton
            {
                Id = "host-coop",
                Label = "Host Co-op",
                KeyCap = "H",
                DisabledReason = _director.Hosting ? "starting server" : null,
            },
            panelX, y, halfWidth);
        _widgets.Button(
            new UiButton { Id = "join-coop", Label = "Join Co-op", KeyCap = "J" },
            panelX + halfWidth + 8, y, halfWidth);
        y += 52;

        if (_director.Browsing)
        {
            // While browsing, the panel offers joining the selected room in either role, creating
            // a room, and returning to offline play.
            _widgets.Button(
                new UiButton
                {
                    Id = "join-challenger",
                    Label = "Join Challenger",
                    KeyCap = "Enter",
                    DisabledReason = BattlefieldActions.ChallengerJoinBlock(selected),
                },
                panelX, y, halfWidth);
            _widgets.Button(
                new UiButton
                {
                    Id = "join-master",
                    Label = "Join Master",
                    KeyCap = "M",
                    DisabledReason = BattlefieldActions.MasterJoinBlock(selected),
                },
                panelX + halfWidth + 8, y, halfWidth);
            y += 52;
            // Uses the same phase check as the create form's submit button, so both agree on
            // whether a room can be created.
            _widgets.Button(
                new UiButton
                {
                    Id = "create",
                    Label = "Create Room",
                    KeyCap = "C",
                    DisabledReason = BattlefieldActions.CreateBlock(client.Phase),
                },
                panelX, y, halfWidth);
            _widgets.Button(
                new UiButton { Id = "home", Label = "Back to Offline" },
                panelX + halfWidth + 8, y, halfWidth);
            y += 52;
        }
        else
        {
            _widgets.Button(
                new UiButton
                {
                    Id = "public-rooms",
                    Label = "Talnodor Online Rooms",
                    SubLabel = "Optional · requires a platform connection",
                },
                panelX, y, detailWidth - 24);
            y += 52;
        }
        _widgets.Button(
            new UiButton { Id = "settings", Label = "Settings", KeyCap = "S" },
            panelX, y, halfWidth);
        _widgets.Button(new UiButton { Id = "quit", Label = "Quit", KeyCap = "Q" }, panelX + halfWidth + 8, y, halfWidth);
        y += 44;

        if (_director.Browsing)
        {
            return;
        }

        // Offline setup sits at the bottom of the panel, below the actions.
        const float setupBlockHeight = 174;
        float setupTop = Math.Max(y + 8 + 4, top + panelHeight - Margin - setupBlockHeight);
        _listHeader.Value = "PLAY SETUP";
        _listHeader.Position = new Vector2f(panelX, setupTop);
        _listHeader.Draw();
        setupTop += 20;
        _widgets.Toggle(
            new UiButton { Id = "toggle-class", Label = "Class: " + classLabel, KeyCap = "T" },
            panelX, setupTop, detailWidth - 24);
        setupTop += 40;
        _widgets.Toggle(
            new UiButton { Id = "toggle-role", Label = "Play as: " + roleLabel, KeyCap = "Y" },
            panelX, setupTop, detailWidth - 24);
        setupTop += 40;
        _widgets.Toggle(
            new UiButton
            {
                Id = "cycle-scenario",
                Label = "Scenario: " + scenarioLabel,
                KeyCap = "[ ]",
                DisabledReason = _director.LocalScenarioName is null ? "no local scenarios found" : null,
            },
            panelX, setupTop, detailWidth - 24);
        setupTop += 40;
        _widgets.Toggle(
            new UiButton { Id = "toggle-bots", Label = "Bot seats: " + _director.LocalBotLabel },
            panelX, setupTop, detailWidth - 24);
    }

    private void DrawCreateForm(float width, float height)
    {
        Dim(width, height);
        float dialogWidth = Math.Min(720, width - 48);
        // Public play needs 50 more units for the entry-fee row; both heights are capped to the
        // window minus 48, and every row below is placed from the centred left and top.
        float dialogHeight = Math.Min(_director.PublicPlay ? 550 : 500, height - 48);
        float left = (width - dialogWidth) * 0.5f;
        float top = (height - dialogHeight) * 0.5f;

        _widgets.Window("Create room", dialogWidth, dialogHeight, 44);
        float contentX = left + 24;
        float valueX = left + 140;
        float rowTop = top + 66;

        _settingsLabels[0].Value = "scenario";
        _settingsLabels[0].Position = new Vector2f(contentX, rowTop + 9);
        _settingsLabels[0].Draw();
        _settingsValues[0].Value = UiText.Ellipsize(_settingsValues[0], _director.CreateScenarioName, dialogWidth - 260);
        _settingsValues[0].Color = TitleColor;
        _settingsValues[0].Position = new Vector2f(valueX, rowTop + 8);
        _settingsValues[0].Draw();
        // Paired mini buttons sit 80 and 38 units in from the right edge and are 36 wide, leaving
        // a 6-unit gap; the pot row below uses the same spacing.
        _widgets.MiniButton("create-scenario-prev", left + dialogWidth - 24 - 80, rowTop, 36, 34, "‹", true);
        _widgets.MiniButton("create-scenario-next", left + dialogWidth - 24 - 38, rowTop, 36, 34, "›", true);

        _settingsLabels[1].Value = "seats";
        _settingsLabels[1].Position = new Vector2f(contentX, rowTop + 52);
        _settingsLabels[1].Draw();
        _rowMeta[0].Value = "Choose who fills each seat";
        _widgets.Help(
            "seats",
            left + dialogWidth - 56,
            rowTop + 48,
            _director.PublicPlay
                ? "Click a seat or press 1–4 to cycle open, bot, and absent. Scenario characters and equipment apply."
                : "Click a seat or press 1–4 to cycle open, bot, and absent. B changes the bot class; V changes its difficulty.");
        _rowMeta[0].Position = new Vector2f(valueX, rowTop + RowHeight);
        _rowMeta[0].Draw();
        DrawSeatChips(valueX, rowTop + 76, dialogWidth - 164);
        _rowMeta[1].Value = "Open seats accept players. Bot seats are filled automatically.";
        _rowMeta[1].Position = new Vector2f(valueX, rowTop + 116);
        _rowMeta[1].Draw();

        // The same CreatePot value is labelled stake in public play and pot otherwise.
        _settingsLabels[2].Value = _director.PublicPlay ? "stake" : "pot";
        _settingsLabels[2].Position = new Vector2f(contentX, rowTop + 150);
        _settingsLabels[2].Draw();
        _rowPot[0].Value = $"{_director.CreatePot} gold";
        _rowPot[0].Position = new Vector2f(valueX, rowTop + 152);
        _rowPot[0].Draw();
        _widgets.MiniButton("create-pot-minus", left + dialogWidth - 24 - 80, rowTop + 142, 36, 34, "−", true);
        _widgets.MiniButton("create-pot-plus", left + dialogWidth - 24 - 38, rowTop + 142, 36, 34, "+", true);

        _settingsLabels[3].Value = "name";
        _settingsLabels[3].Position = new Vector2f(contentX, rowTop + 192);
        _settingsLabels[3].Draw();
        string roomName = RoomNameFieldText();
        _settingsValues[1].Value = UiText.Ellipsize(_settingsValues[1], roomName, dialogWidth - 284);
        // The accent colour marks the name while it is being typed.
        _settingsValues[1].Color = _director.EditingRoomName ? AccentColor : BodyColor;
        _settingsValues[1].Position = new Vector2f(valueX, rowTop + 192);
        _settingsValues[1].Draw();
        _widgets.Toggle(
            new UiButton { Id = "create-name-edit", Label = "Edit", KeyCap = "N" },
            left + dialogWidth - 124, rowTop + 184, 100);

        if (_director.PublicPlay)
        {
            _widgets.MiniButton(
                "create-entry",
                contentX,
                rowTop + 232,
                dialogWidth - 48,
                34,
                $"Entry: {_director.CreateEntryFee} gold [E] · platform fee 0%",
                true);
        }

        // The host's own refusal and any join refusal are shown in the form.
        var errors = new List<string>();
        string createError = _director.CreateError;
        if (createError is not null)
        {
            errors.AddRange(UiText.Wrap(_modalBody, createError, dialogWidth - 48).Split('\n'));
        }
        // Each refusal contributes its message and a fix hint, each wrapped on its own.
        foreach (JoinIssue issue in _director.Client.LastRefusal)
        {
            errors.AddRange(UiText.Wrap(_modalBody, "refused — " + issue.Message, dialogWidth - 48).Split('\n'));
            errors.AddRange(UiText.Wrap(_modalBody, "   fix: " + issue.FixHint, dialogWidth - 48).Split('\n'));
        }
        if (errors.Count > 0)
        {
            // Only the first four wrapped lines are shown, so a long create error can push
            // refusals out of view.
            _modalBody.Value = string.Join('\n', errors.Take(4));
            _modalBody.Color = ErrorColor;
            // Placed below the entry-fee row in public play, otherwise where that row would be.
            _modalBody.Position = new Vector2f(contentX, rowTop + (_director.PublicPlay ? 278 : 236));
            _modalBody.Draw();
        }

        _widgets.Button(
            new UiButton
            {
                Id = "create-submit",
                Label = "Create Room",
                KeyCap = "Enter",
                Primary = true,
                DisabledReason = BattlefieldActions.CreateBlock(_director.Client.Phase),
            },
            contentX, top + dialogHeight - 58, 220);
        _widgets.Button(
            new UiButton { Id = "create-cancel", Label = "Back", KeyCap = "Esc" },
            contentX + 232, top + dialogHeight - 58, 140);
    }

    private void DrawSeatChips(float x, float y, float availableWidth)
    {
        IReadOnlyList<SeatPlanChip> chips = _director.Chips;
        const float gap = 8f;
        // The available width is split evenly between chips with 8-unit gaps; Math.Max keeps the
        // division defined when there are no chips. For 556 units and four chips, each chip is 133
        // wide.
        float chipWidth = (availableWidth - gap * (chips.Count - 1)) / Math.Max(1, chips.Count);
        for (int slot = 0; slot < chips.Count; slot++)
        {
            // Any value other than Open or Bot reads as Absent.
            string state = chips[slot] switch
            {
                SeatPlanChip.Open => "Open",
                SeatPlanChip.Bot => BotChipText(slot),
                _ => "Absent",
            };
            // Ids are zero-based while labels are one-based, matching the 1–4 keys named in the
            // seat help; a chip is drawn selected unless its seat is absent.
            _widgets.Toggle(
                new UiButton { Id = $"chip-{slot}", Label = $"{slot + 1}: {state}", Selected = chips[slot] != SeatPlanChip.Absent },
                x + slot * (chipWidth + gap), y, chipWidth);
        }
    }

    // The bot's class and the first letter of its difficulty, so the
    // seat list shows what will sit at the table before the room is
    // created.
    private string BotChipText(int slot)
    {
        string botClass = _director.ChipClass(slot);
        string difficulty = _director.ChipDifficulty(slot);
        // Examples: no class and no difficulty give "bot"; no class with difficulty "Hard" gives
        // "any/H"; a class with no difficulty gives just the class name.
        if (botClass.Length == 0 && difficulty.Length == 0)
        {
            return "bot";
        }
        string head = botClass.Length == 0 ? "any" : botClass;
        return difficulty.Length == 0 ? head : head + "/" + difficulty[..1];
    }

    private void DrawJoiningOverlay(float width, float height)
    {
        Dim(width, height);
        float dialogWidth = Math.Min(620, width - 48);
        // A fixed 190-unit dialog: the status text at 58, the progress ribbon at 94, and the Esc
        // hint 42 units above the bottom.
        const float dialogHeight = 190;
        float left = (width - dialogWidth) * 0.5f;
        float top = (height - dialogHeight) * 0.5f;
        _widgets.Window("Joining room", dialogWidth, dialogHeight, 44);
        UiText.Crisp(_loadingStage, 19, Engine.UiScale);
        _loadingStage.Value = UiText.Wrap(_loadingStage, _director.JoiningStatus, dialogWidth - 48);
        _loadingStage.Position = new Vector2f(left + 24, top + 58);
        _loadingStage.Color = BodyColor;
        _loadingStage.Draw();
        // The ribbon is advanced by this frame's elapsed seconds.
        _loadingRibbon.Draw(
            Engine.Window,
            (float)Engine.DeltaSeconds,
            new FloatRect(left + 28, top + 94, dialogWidth - 56, 20));
        _modalBody.Value = "[Esc] stop waiting";
        _modalBody.Color = DimColor;
        _modalBody.Position = new Vector2f(left + 24, top + dialogHeight - 42);
        _modalBody.Draw();
    }

    // A second consent step, deliberately a separate modal: nobody
    // confirms a paid room by pressing Enter on the list behind it.
    private void DrawPublicConfirmation(float width, float height)
    {
        Dim(width, height);
        float dialogWidth = Math.Min(760, width - 48);
        // Each line of the confirmation is wrapped on its own, so the text's own line breaks
        // survive wrapping.
        _modalBody.Value = string.Join('\n', _director.PublicConfirmation.Split('\n').Select(
            line => UiText.Wrap(_modalBody, line, dialogWidth - 48)));
        // The height follows the wrapped text, measured after Value is set: at least 340,
        // otherwise text height plus 110, capped to the window minus 48. Text 300 units tall gives
        // 410.
        float dialogHeight = Math.Min(Math.Max(340, _modalBody.GlobalBounds.Height + 110), height - 48);
        float left = (width - dialogWidth) * 0.5f;
        float top = (height - dialogHeight) * 0.5f;
        // Drawn with Chrome and a fully opaque surface instead of a titled Window.
        _widgets.Chrome(
            new FloatRect(left, top, dialogWidth, dialogHeight),
            UiTheme.Surface.WithAlpha(255),
            Color.Transparent,
            true);
        _modalBody.Color = BodyColor;
        _modalBody.Position = new Vector2f(left + 24, top + 24);
        _modalBody.Draw();
        _widgets.Button(
            new UiButton
            {
                Id = "public-confirm",
                Label = "Accept price and rules",
                KeyCap = "Enter",
                Primary = true,
            },
            left + 24, top + dialogHeight - 58, 280);
        _widgets.Button(
            new UiButton { Id = "public-cancel", Label = "Cancel", KeyCap = "Esc" },
            left + 316, top + dialogHeight - 58, 150);
    }

    // Device-code sign-in: open the pairing page, generate a code there,
    // then type it here.
    private void DrawLoginPanel(float width, float height)
    {
        Dim(width, height);
        float dialogWidth = Math.Min(660, width - 48);
        const float dialogHeight = 280;
        float left = (width - dialogWidth) * 0.5f;
        float top = (height - dialogHeight) * 0.5f;
        _widgets.Window("Sign in with Talnodor", dialogWidth, dialogHeight, 44);

        AccountSnapshot account = _director.Account;
        var lines = new List<string>();
        // The instruction line is wrapped to the dialog's inner width, like the failure text below
        // it.
        lines.AddRange(UiText.Wrap(_modalBody, "1. open " + _director.DeviceCodeUrl + " and generate a pairing code", dialogWidth - 48).Split('\n'));
        lines.Add("2. type the code here:");
        lines.Add(string.Empty);
        // Shows the typed code with a caret only while text entry is active.
        lines.Add(_director.TextEntryActive ? "code: " + _director.TextBuffer + Caret() : "code: (press [L] to type a new code)");
        lines.Add(string.Empty);
        Color message = BodyColor;
        switch (account.Phase)
        {
            case AccountPhase.SigningIn:
                lines.Add("signing in" + Dots());
                break;
            case AccountPhase.Failed:
            case AccountPhase.SignedOut:
                // Only Failed and SignedOut show a failure message, and only when one exists.
                if (account.FailureMessage is { } failure)
                {
                    lines.AddRange(UiText.Wrap(_modalBody, failure, dialogWidth - 48).Split('\n'));
                    message = ErrorColor;
                }
                break;
        }
        _modalBody.Value = string.Join('\n', lines);
        // The body is a single label, so a failure message turns every line of it, instructions
        // included, to the error colour.
        _modalBody.Color = message;
        _modalBody.Position = new Vector2f(left + 24, top + 60);
        _modalBody.Draw();
        // The hints follow the phase first, then whether a code is being typed.
        _hints.Value = account.Phase == AccountPhase.SigningIn
            ? "[Esc] cancel"
            : _director.TextEntryActive ? "[Enter] sign in   [Esc] close" : "[L] type a new code   [Esc] close";
        _hints.Position = new Vector2f(left + 24, top + dialogHeight - 36);
        _hints.Draw();
    }

    private void DrawSettings(float width, float height)
    {
        Dim(width, height);
        float dialogWidth = Math.Min(620, width - 48);
        const float dialogHeight = 380;
        float left = (width - dialogWidth) * 0.5f;
        float top = (height - dialogHeight) * 0.5f;
        // The returned layout's footer places the controls help and the Back button.
        UiWindowLayout window = _widgets.Window("Settings", dialogWidth, dialogHeight, 44);
        _widgets.Help(
            "settings",
            left + dialogWidth - 56,
            top + 18,
            "Display changes apply on the next launch. Your display name identifies your guest seat. The battlefield address is used only when browsing or hosting co-op rooms.");
        ClientSettings settings = _director.Settings;
        AccountSnapshot account = _director.Account;
        // A guest's name is shown plainly, and any other identity kind gets the "managed by
        // sign-in" suffix; while renaming, the edit buffer and caret replace both.
        string name = _director.EditingGuestName
            ? _director.TextBuffer + Caret()
            : account.Identity.Kind == "guest"
                ? account.Identity.DisplayName
                : account.Identity.DisplayName + " (managed by sign-in)";
        string address = _director.EditingDirectory
            ? _director.TextBuffer + Caret()
            : _director.DirectoryAddress;
        // Values are resolution, fullscreen, name and address; row i pairs SettingsRowNames[i]
        // with values[i].
        string[] values = new[]
        {
            settings.ResolutionLabel + "    [<] [>]",
            (settings.Fullscreen ? "on" : "off") + "    [<] [>]",
            name,
            address,
        };
        for (int row = 0; row < BattlefieldDirector.SettingsRowNames.Length; row++)
        {
            // Rows are 48 units apart starting 66 below the top, and each is 42 tall.
            float y = top + 66 + row * 48;
            bool selected = row == _director.SettingsRowIndex;
            // Only the selected row gets the hover-coloured band behind it.
            if (selected)
            {
                _rect.Size = new Vector2f(dialogWidth - 48, 42);
                _rect.Position = new Vector2f(left + 24, y);
                _rect.FillColor = UiTheme.ButtonHover;
                _rect.OutlineColor = AccentColor;
                _rect.OutlineThickness = 0;
                Engine.Window.Draw(_rect);
            }
            TextLabel title = _settingsLabels[row % _settingsLabels.Length];
            title.Value = $"{BattlefieldDirector.SettingsRowNames[row]}";
            title.Position = new Vector2f(left + 40, y + 12);
            title.Draw();
            TextLabel value = _settingsValues[row % _settingsValues.Length];
            value.Value = UiText.Ellipsize(value, values[row], dialogWidth - 254);
            value.Color = selected ? TitleColor : BodyColor;
            value.Position = new Vector2f(left + 220, y + 11);
            value.Draw();
            // Row hits go straight into the widget helper's list with ids settings-row-0 onward,
            // so they are reported like buttons.
            _widgets.Hits.Add(($"settings-row-{row}", new FloatRect(left + 24, y, dialogWidth - 48, 42)));
        }
        string? notice = _director.SettingsNotice;
        if (notice is not null)
        {
            _status.Value = notice;
            // The prefix test is ordinal and case-sensitive. A notice starting with "saved" or
            // "connecting" uses the success colour; anything else uses the error colour.
            _status.Color = notice.StartsWith("saved", StringComparison.Ordinal) || notice.StartsWith("connecting", StringComparison.Ordinal)
                ? UiTheme.Success
                : ErrorColor;
            _status.Position = new Vector2f(left + 24, top + dialogHeight - 66);
            _status.Draw();
        }
        _widgets.Help(
            "settings-controls",
            window.Footer.X,
            window.Footer.Y,
            "Up/Down chooses a setting. Left/Right changes a display option. Enter edits a name or address. Escape cancels editing before closing this window.");
        _widgets.Button(
            new UiButton { Id = "settings-back", Label = "Back", KeyCap = "Esc" },
            window.Footer.Right - 180, window.Footer.Y, 180);
    }

    private string RoomNameFieldText()
    {
        if (_director.EditingRoomName)
        {
            return _director.TextBuffer + Caret();
        }
        // An empty room name shows a placeholder instead of blank space.
        return _director.CreateRoomName.Length > 0 ? _director.CreateRoomName : "(scenario name)";
    }

    private string VerifiedBadge()
    {
        return _director.IdentityVerified ? "[verified]" : "[unverified]";
    }

    // A blinking typing mark; it also shows the client is still drawing.
    private string Caret()
    {
        // The caret is "_" for 25 frames, then blank for the next 25.
        return (_frame / 25) % 2 != 0 ? " " : "_";
    }

    private string Dots()
    {
        // Zero to three dots, one more every 25 frames, repeating every 100 frames.
        return new string('.', (_frame / 25) % 4);
    }

    private void Panel(float x, float y, float w, float h)
    {
        _widgets.Surface(new FloatRect(x, y, w, h), false);
    }

    private void Dim(float width, float height)
    {
        // Covers the whole UI area with the dim colour, over everything drawn so far.
        _rect.Size = new Vector2f(width, height);
        _rect.Position = new Vector2f(0, 0);
        _rect.FillColor = DimFill;
        _rect.OutlineThickness = 0;
        Engine.Window.Draw(_rect);
    }

    /// <summary>
    /// Fonts default to the main font; an outline colour is preset while the outline thickness
    /// stays 0.
    /// </summary>
    private static TextLabel Label(uint size, Color color, FontAsset? font = null)
    {
        return new TextLabel(font ?? GameAssets.MainFont, size)
        {
            Color = color,
            OutlineColor = new Color(0, 0, 0, 190),
            OutlineThickness = 0,
        };
    }
}
