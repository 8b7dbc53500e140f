/*
 * Runs the battlefield home screen as a per-frame state machine. Each Loop pumps a room-directory
 * client (a host:port RoomDirectoryClient or an account-backed PublicRoomDirectory), reads
 * keyboard and pointer input, and routes it by Mode: browse, create, settings, joining or the
 * admission prompt. A chosen room, a granted new room or a local scenario becomes a
 * MatchLaunchPlan written to MatchRooms.Pending, and is always followed by Shutdown and then
 * loading the "match" room. The client is swapped in several places, and each swap disposes the
 * old one first. Public admission runs asynchronously and posts its outcome back through a
 * dispatcher drained in Loop, where a generation counter discards stale results.
 */
using TalvoVia;
using BrileTec.Simulation;
using Galtarex.Accounts;
using Galtarex.Contracts;
using Galtarex.Match;
using Galtarex.Net;
using SFML.Graphics;
using SFML.System;
using SFML.Window;

namespace Galtarex.Game;

/// <summary>
/// The battlefield home: it lists the rooms of the directory, presents choices, and hands a
/// completed plan to <see cref="MatchRooms"/> before loading the match room.
/// </summary>
public sealed class BattlefieldDirector : GameObject
{
    /// <summary>
    /// Amount each pot press adds or removes. In public play the pot is capped at 1000, so ten
    /// presses reach the cap; minus presses floor it at 0.
    /// </summary>
    private const long PotStep = 100L;

    private readonly MatchRooms _rooms;
    private readonly AccountService _accounts;
    private readonly IReadOnlyList<string> _scenarios;
    private readonly string _settingsPath;
    /// <summary>
    /// Replaced by ConnectDirectory, ReconnectDirectory and the "home" button, each of which
    /// disposes the previous client before assigning a new one.
    /// </summary>
    private Galtarex.Net.IRoomDirectory _client;
    /// <summary>
    /// Deferred action shown in Admission mode; ConfirmPublic runs it, while Escape or the cancel
    /// button drops it.
    /// </summary>
    private Action? _confirmPublic;
    /// <summary>
    /// Challenger entry fee, cycled in steps of 10 from 0 to 100 and back to 0.
    /// </summary>
    private int _createEntryFee;
    /// <summary>
    /// Bumped by each new admission, by Escape while joining and by Shutdown; an admission callback
    /// carrying an older value is ignored.
    /// </summary>
    private int _publicGeneration;
    /// <summary>
    /// Room whose public admission is in flight; Escape while joining calls LeaveAsync for it.
    /// </summary>
    private Guid? _admittingPublicRoom;
    private string? _directoryHost;
    private int _directoryPort;
    /// <summary>
    /// Index into _client.Rooms; Loop re-clamps it whenever the listing version changes.
    /// </summary>
    private int _selected;
    private int _classIndex;
    private int _localScenarioIndex;
    /// <summary>
    /// Set once the local role or scenario is changed; it feeds LocalActionLabel.
    /// </summary>
    private bool _localSetupChanged;
    /// <summary>
    /// Holds "create" until Loop sees the client reach Ready, then opens the create form once.
    /// </summary>
    private string? _pendingSmokePanel;
    private int _createScenarioIndex;
    /// <summary>
    /// Room granted by the directory before it had a port; StepJoining watches the listing for it.
    /// </summary>
    private string? _pendingRoomId;
    /// <summary>
    /// Identity used for the next non-public join only; JoinRoom clears it after reading it.
    /// </summary>
    private PlayerIdentity? _oneShot;
    private TextTarget _textTarget;
    /// <summary>
    /// Guards the TextEntered subscription, so the handler is attached at most once.
    /// </summary>
    private bool _textSubscribed;
    /// <summary>
    /// Makes Shutdown run once and stops late admission callbacks from acting.
    /// </summary>
    private bool _shutDown;
    /// <summary>
    /// Local host start-up task; a null result means the host is ready, any other string is the
    /// error to show.
    /// </summary>
    private Task<string?>? _hosting;
    private Vector2f _lastMouse;
    private ClientSettings _settings;
    private int _settingsRow;
    private string? _settingsNotice;

    /// <summary>
    /// Four seat chips: the first is open and the rest are absent. Each press cycles a chip through
    /// three values by modulo 3.
    /// </summary>
    private readonly SeatPlanChip[] _chips =
        { SeatPlanChip.Open, SeatPlanChip.Absent, SeatPlanChip.Absent, SeatPlanChip.Absent };
    /// <summary>
    /// Per-slot indexes into ClassChoices and DifficultyChoices; index 0 maps to the empty string.
    /// </summary>
    private readonly int[] _chipClass = new int[4];
    private readonly int[] _chipDifficulty = new int[4];
    /// <summary>
    /// Queues callbacks posted by AdmitPublicAsync so they run inside Loop rather than on the await
    /// continuation.
    /// </summary>
    private readonly MainThreadDispatcher _publicDispatcher = new();
    /// <summary>
    /// Cancelled by Shutdown to abort any AdmitAsync still awaiting.
    /// </summary>
    private readonly CancellationTokenSource _publicStop = new();
    /// <summary>
    /// MinValue makes the next Ready frame request a listing immediately.
    /// </summary>
    private DateTime _nextListingUtc = DateTime.MinValue;
    /// <summary>
    /// Starts at -1 so the first Loop that sees a different listing version re-clamps the
    /// selection.
    /// </summary>
    private int _seenListingVersion = -1;
    /// <summary>
    /// Default master pot; the constructor zeroes it when the account service reports public
    /// matches.
    /// </summary>
    private long _createPot = 1000L;
    private string _createName = string.Empty;
    private string _textBuffer = string.Empty;

    /// <summary>
    /// Loads settings (falling back to "host:port"), creates an initial client, then either starts
    /// a local host or connects the directory. A client must already exist here because both of
    /// those paths dispose _client.
    /// </summary>
    public BattlefieldDirector(
        MatchRooms rooms,
        string directoryHost,
        int directoryPort,
        AccountService accounts,
        IReadOnlyList<string> localScenarios,
        GaltarexClientConfig? clientConfig = null,
        string? settingsPath = null)
        : base("", false)
    {
        Depth = -1000;
        _rooms = rooms;
        _accounts = accounts;
        _scenarios = localScenarios;
        // The create form starts on the same scenario as local play; after this the two indexes
        // move independently.
        _localScenarioIndex = BattlefieldDefaults.ScenarioIndex(localScenarios);
        _createScenarioIndex = _localScenarioIndex;
        _directoryHost = directoryHost;
        _directoryPort = directoryPort;
        _settingsPath = settingsPath ?? ClientSettingsStore.DefaultPath;
        _settings = ClientSettingsStore.Load(
            _settingsPath,
            clientConfig ?? new GaltarexClientConfig(),
            $"{directoryHost}:{directoryPort}");
        _client = new RoomDirectoryClient(directoryHost, directoryPort);
        if (accounts.PublicMatches)
            _createPot = 0L;

        if (_rooms.HostRequested)
        {
            // The request flag is consumed before dispatching, so a later construction of the
            // director does not start hosting again.
            _rooms.HostRequested = false;
            DispatchButton("host-coop");
        }
        else if (Browsing)
            ConnectDirectory(_rooms.BrowsePublic);

        // Taken last, after any hosting or connect step; Loop refreshes it every frame.
        Account = accounts.Snapshot;
        TalvoVia.Log.Info(Browsing
            ? $"Browsing the battlefield at {directoryHost}:{directoryPort}."
            : "Offline-first home ready.");
    }

    internal BattlefieldScreen? Screen { get; set; }
    internal ControlLegendOverlay? Legend { get; set; }

    internal Galtarex.Net.IRoomDirectory Client => _client;
    public BattlefieldMode Mode { get; private set; }
    public int SelectedIndex => _selected;
    /// <summary>
    /// Returns "" while _classIndex is 0, the first entry of ClassChoices.
    /// </summary>
    public string ChosenClass => ClassChoices[_classIndex];
    public string LocalRole { get; private set; } = "challenger";
    public int? LocalBotCount { get; private set; }
    public string LocalBotLabel => LocalBotCount?.ToString() ?? "scenario default";
    /// <summary>
    /// Null when no local scenarios exist; PlayLocally then does nothing.
    /// </summary>
    public string? LocalScenarioName => _scenarios.Count > 0 ? _scenarios[_localScenarioIndex] : null;
    public string LocalActionLabel =>
        BattlefieldDefaults.LocalActionLabel(LocalScenarioName, LocalRole, _localSetupChanged);
    public string? BrowseError { get; private set; }
    public string JoiningStatus { get; private set; } = string.Empty;
    public string CreateScenarioName => _scenarios.Count > 0 ? _scenarios[_createScenarioIndex] : string.Empty;
    public IReadOnlyList<SeatPlanChip> Chips => _chips;
    public long CreatePot => _createPot;
    public string CreateRoomName => _createName;
    public string? CreateError { get; private set; }
    /// <summary>
    /// Null rather than "" when every chip is absent, because BuildSeats then joins no parts.
    /// </summary>
    public string? SeatsPreview =>
        BuildSeats() is { Length: > 0 } seats ? seats : null;

    /// <summary>The sign-in drawer is open.</summary>
    public bool LoginOpen { get; private set; }
    /// <summary>The current session has proved platform membership in a game instance.</summary>
    public bool IdentityVerified => _client is PublicRoomDirectory { IdentityVerified: true };

    public string? DeviceCodeUrl => _accounts.DeviceCodeUrl;
    public AccountSnapshot Account { get; private set; }
    public PlayerIdentity? OneShot => _oneShot;
    public bool TextEntryActive => _textTarget != TextTarget.None;
    public bool EditingRoomName => _textTarget == TextTarget.RoomName;
    public bool EditingGuestName => _textTarget == TextTarget.GuestName;
    public bool EditingDirectory => _textTarget == TextTarget.DirectoryAddress;
    public string TextBuffer => _textBuffer;
    /// <summary>
    /// True only while the current client is a PublicRoomDirectory. Create and join paths branch on
    /// this to add confirmations and caps.
    /// </summary>
    public bool PublicPlay => _client is PublicRoomDirectory;
    public int CreateEntryFee => _createEntryFee;
    public string PublicConfirmation { get; private set; } = "";

    public bool Browsing => _rooms.BrowseRequested;

    /// <summary>Our own local host is still starting up.</summary>
    public bool Hosting => _hosting != null;
    public string? HostingHint { get; private set; }

    /// <summary>Persisted preferences and their working copy, shown by the Settings drawer.</summary>
    public ClientSettings Settings => _settings;
    public int SettingsRowIndex => _settingsRow;
    public string? SettingsNotice => _settingsNotice;
    /// <summary>
    /// Public play shows the client's host and the account environment; otherwise it shows
    /// host:port, which ReconnectDirectory also saves into settings.
    /// </summary>
    public string DirectoryAddress =>
        PublicPlay
            ? _client.Host + "/" + _accounts.Environment
            : $"{_directoryHost}:{_directoryPort}";

    /// <summary>
    /// Draws nothing; this object only holds state and handles input.
    /// </summary>
    public override void Draw()
    {
    }

    /// <summary>
    /// Frame order: finish hosting, pump the client, drain posted callbacks, refresh the account,
    /// fire a deferred panel, poll the listing and clamp the selection. Input then goes to exactly
    /// one handler: a successful joining step, text entry, the login drawer, or the current mode.
    /// </summary>
    public override void Loop()
    {
        if (_hosting is { IsCompleted: true } child)
        {
            _hosting = null;
            // GetResult rethrows any exception the start-up task ended with.
            BrowseError = child.GetAwaiter().GetResult();
            if (BrowseError is null)
            {
                HostingHint = LocalBattlefieldHost.JoinHint(_directoryPort);
                ConnectDirectory(false);
            }
        }
        // Pump runs before Drain, so posted callbacks see the client state of this frame.
        _client.Pump();
        _publicDispatcher.Drain();
        Account = _accounts.Snapshot;
        if (_pendingSmokePanel == "create" && _client.Phase == ConnectionPhase.Ready)
        {
            _pendingSmokePanel = null;
            OpenCreateForm();
        }

        var now = DateTime.UtcNow;
        // The listing is polled every 2 s, or every 500 ms while joining, so a granted room shows
        // up sooner.
        if (_client.Phase == ConnectionPhase.Ready && now >= _nextListingUtc)
        {
            _nextListingUtc = now + (Mode == BattlefieldMode.Joining
                ? JoiningListingInterval
                : ListingInterval);
            _client.RequestListing();
        }

        if (_seenListingVersion != _client.ListingVersion)
        {
            _seenListingVersion = _client.ListingVersion;
            // Example: with 5 rooms and index 4 selected, a listing shrinking to 2 rooms moves the
            // selection to 1; an empty listing gives 0.
            _selected = Math.Clamp(_selected, 0, Math.Max(0, _client.Rooms.Count - 1));
        }

        // Sign-in completing on its own (the account service polls the device code) closes
        // the drawer; Verifying keeps it open so the verdict is read before it disappears.
        if (LoginOpen && Account.Phase == AccountPhase.Online)
        {
            LoginOpen = false;
            EndTextEntry();
        }

        // True means JoinRoom already shut the director down and loaded the match, so nothing else
        // may run this frame.
        if (Mode == BattlefieldMode.Joining && StepJoining())
        {
            return;
        }

        // An active text field swallows all other input until Enter or Escape.
        if (TextEntryActive)
        {
            StepTextEntry();
            return;
        }

        if (LoginOpen)
        {
            StepLoginPanel();
            return;
        }

        switch (Mode)
        {
            // The confirmation prompt: Escape or the cancel button discards the deferred action;
            // Enter or the confirm button runs it through ConfirmPublic.
            case BattlefieldMode.Admission:
                if (Engine.IsKeyPressed(Keyboard.Key.Escape))
                {
                    _confirmPublic = null;
                    Mode = BattlefieldMode.Browse;
                }
                else if (Engine.IsKeyPressed(Keyboard.Key.Enter))
                    ConfirmPublic();
                else if (Engine.IsMouseButtonPressed(Mouse.Button.Left) && Screen is not null)
                    foreach (var (id, action) in Screen.ButtonHits)
                        if (action.Contains(Engine.MouseUiPosition.X, Engine.MouseUiPosition.Y))
                        {
                            if (id == "public-confirm") ConfirmPublic();
                            else if (id == "public-cancel")
                            {
                                _confirmPublic = null;
                                Mode = BattlefieldMode.Browse;
                            }
                            break;
                        }
                break;
            case BattlefieldMode.Browse:
                StepBrowse();
                break;
            case BattlefieldMode.Create:
                StepCreate();
                break;
            case BattlefieldMode.Settings:
                StepSettings();
                break;
            // Escape while joining bumps the generation so a late admission result is ignored,
            // cancels any pending creation, and fires LeaveAsync with a fresh id without awaiting
            // it.
            case BattlefieldMode.Joining:
                if (Engine.IsKeyPressed(Keyboard.Key.Escape))
                {
                    _pendingRoomId = null;
                    if (_client is PublicRoomDirectory publicAdmission)
                    {
                        _publicGeneration++;
                        publicAdmission.CancelPendingCreation();
                        if (_admittingPublicRoom is { } admittedRoom)
                            _ = _accounts.Matches.LeaveAsync(admittedRoom, Guid.NewGuid());
                        _admittingPublicRoom = null;
                    }
                    Mode = BattlefieldMode.Browse;
                }
                break;
        }
    }

    /// <summary>
    /// Screen gets the first chance at an id; a true result means it handled the action and the
    /// switch is skipped.
    /// </summary>
    internal void DispatchButton(string id)
    {
        if (Screen?.HandleUiAction(id) == true)
            return;

        switch (id)
        {
            case "host-coop":
                // A second host request while start-up is still running is ignored.
                if (_hosting is not null)
                    break;
                // Host and join the same room on this machine: the local host starts here and
                // the directory at 127.0.0.1 is dialled once it reports ready (see Loop).
                _directoryHost = "127.0.0.1";
                BrowseError = null;
                // Loop watches this task and connects to the local host once it finishes.
                _hosting = _rooms.LocalHost.StartAsync(_directoryPort, MatchSimulation.SimCoreToken);
                break;
            case "join-coop":
                HostingHint = null;
                CancelPendingHost();
                ConnectDirectory(false);
                break;
            case "public-rooms":
                HostingHint = null;
                CancelPendingHost();
                ConnectDirectory(true);
                break;
            // Returns home: stops any local host, replaces the client with a fresh unconnected one
            // and clears the browse request.
            case "home":
                CancelPendingHost();
                _rooms.LocalHost.Stop();
                _client.Dispose();
                _client = new RoomDirectoryClient(_directoryHost!, _directoryPort);
                _rooms.BrowseRequested = false;
                BrowseError = null;
                break;
            case "join-challenger": JoinSelected("challenger"); break;
            case "join-master": JoinSelected("master"); break;
            case "create": OpenCreateForm(); break;
            // Without scenarios the guard fails and the id matches nothing.
            case "play-local" when _scenarios.Count > 0: PlayLocally(); break;
            case "settings": OpenSettings(); break;
            // Shutdown runs before the window closes, so the client is disposed and pending work
            // is cancelled.
            case "quit": Shutdown(); Engine.Close(); break;
            case "toggle-class":
                _classIndex = (_classIndex + 1) % ClassChoices.Length;
                break;
            case "toggle-bots":
                // Challenger cycles null, 0, 1, 2, 3, null; master cycles null, 1, 2, 3, 4, null.
                // Example: a master at 4 reaches the cap and goes back to null.
                var maximumBots = LocalRole == "master" ? 4 : 3;
                LocalBotCount = LocalBotCount is null
                    ? (LocalRole == "master" ? 1 : 0)
                    : LocalBotCount >= maximumBots ? null : LocalBotCount + 1;
                break;
            case "toggle-role":
                ToggleLocalRole();
                break;
            case "cycle-scenario":
                CycleLocalScenario(1);
                break;
        }
    }

    private void OpenCreateForm()
    {
        // CreateBlock returns a reason when the connection phase does not allow creating a room;
        // the form then stays closed.
        if (BattlefieldActions.CreateBlock(_client.Phase) is { } blocked)
        {
            BrowseError = $"{blocked}. Local play is ready; press R to retry online connectivity.";
            return;
        }
        CreateError = null;
        _client.ClearRefusal();
        Mode = BattlefieldMode.Create;
    }

    /// <summary>
    /// Only acts while browsing. It resets the poll time so the next Ready frame fetches a fresh
    /// listing.
    /// </summary>
    private void RefreshListing()
    {
        if (!Browsing)
            return;
        // A dropped directory link is reconnected, not papered over (§11.2 remedy 2).
        if (_client.Phase == ConnectionPhase.Lost)
            _client.Connect();
        _nextListingUtc = DateTime.MinValue;
        BrowseError = null;
    }

    private void ToggleLocalRole()
    {
        LocalRole = LocalRole == "master" ? "challenger" : "master";
        // Clears the bot count because the allowed range depends on the role.
        LocalBotCount = null;
        _localSetupChanged = true;
    }

    private void CycleLocalScenario(int direction)
    {
        if (_scenarios.Count <= 0) return;
        _localScenarioIndex =
            (_localScenarioIndex + direction + _scenarios.Count) % _scenarios.Count;
        _localSetupChanged = true;
    }

    /// <summary>Open the settings drawer. It overlays the listing it returns to
    /// and never reconnects the directory.</summary>
    private void OpenSettings()
    {
        // Every opening starts at the first row with no notice.
        _settingsRow = 0;
        _settingsNotice = null;
        Mode = BattlefieldMode.Settings;
    }

    /// <summary>The host-side hook behind QUICKSTART §2 remedy 5: pre-fill a panel without
    /// a human, so the smoke driver can prove each panel against the live .NET host.</summary>
    internal void OpenPanelForSmoke(string panel)
    {
        // With pot 100 and fee 10, SendCreate takes its confirmation branch, storing a deferred
        // create and entering Admission mode; the next line then clears that deferred action.
        if (panel == "admission" && PublicPlay)
        {
            _createPot = PotStep;
            _createEntryFee = 10;
            SendCreate();
            _confirmPublic = null; // retain the gesture, bypass only the human confirmation
            return;
        }
        if (panel == "settings")
            OpenSettings();
        else if (panel == "create")
        {
            // Public play enters the form directly, without the CreateBlock check; otherwise the
            // form opens now if Ready or is deferred to Loop.
            if (PublicPlay)
            {
                Mode = BattlefieldMode.Create;
                return;
            }
            if (_client.Phase == ConnectionPhase.Ready)
                OpenCreateForm();
            else
                _pendingSmokePanel = panel; // fires once the listing connection is up
        }
    }

    /// <summary>
    /// Each handler that opens a panel, dispatches or shuts down returns at once, so no later key
    /// acts in the same frame.
    /// </summary>
    private void StepBrowse()
    {
        // Keyboard focus: Tab moves it (Shift+Tab backwards), Space activates.
        if (Engine.IsKeyPressed(Keyboard.Key.Tab))
            Screen?.MoveUiFocus(Engine.IsKeyDown(Keyboard.Key.LShift) ? -1 : 1);
        if (Engine.IsKeyPressed(Keyboard.Key.Space))
        {
            if (Screen?.FocusedUiAction is { } focused)
            {
                DispatchButton(focused);
                return;
            }
        }

        if (Engine.IsKeyPressed(Keyboard.Key.H))
            DispatchButton("host-coop");
        if (Engine.IsKeyPressed(Keyboard.Key.J))
            DispatchButton("join-coop");

        var rooms = _client.Rooms;
        if (Engine.IsKeyPressed(Keyboard.Key.Up) && _selected > 0)
            _selected--;
        if (Engine.IsKeyPressed(Keyboard.Key.Down) && _selected < rooms.Count - 1)
            _selected++;

        // RULES §10.8 — the list scrolls and hit-tests through the cursor.
        if (Screen is { } mouseScreen && Engine.WheelDelta != 0f)
        {
            var ui = Engine.MouseUiPosition;
            if (mouseScreen.RoomListRect.Contains(ui.X, ui.Y))
            {
                // A positive wheel delta moves the selection up three rows. Example: index 1
                // becomes -2, which the clamp turns into 0.
                var step = Engine.WheelDelta > 0f ? -3 : 3;
                _selected = Math.Clamp(_selected + step, 0, Math.Max(0, rooms.Count - 1));
            }
        }

        if (Screen is { } pointed)
        {
            var ui = Engine.MouseUiPosition;
            // Rows are reselected only when the pointer moves or clicks, so a resting cursor does
            // not undo keyboard selection.
            var moved = ui != _lastMouse;
            var pressed = Engine.IsMouseButtonPressed(Mouse.Button.Left);
            _lastMouse = ui;
            if (moved || pressed)
                foreach (var (rect, index) in pointed.RowHits)
                    if (rect.Contains(ui.X, ui.Y))
                    {
                        _selected = index;
                        break;
                    }
            if (pressed)
                foreach (var (id, action) in pointed.ButtonHits)
                    if (action.Contains(ui.X, ui.Y))
                    {
                        DispatchButton(id);
                        return;
                    }
        }

        if (Engine.IsKeyPressed(ControlLegend.Refresh.Keys[0]))
            RefreshListing();
        // The master shortcut is only checked when the challenger shortcut was not pressed.
        if (Engine.IsKeyPressed(ControlLegend.JoinChallenger.Keys[0]))
            JoinSelected("challenger");
        else if (Engine.IsKeyPressed(ControlLegend.JoinMaster.Keys[0]))
            JoinSelected("master");
        if (Engine.IsKeyPressed(ControlLegend.Create.Keys[0]))
        {
            OpenCreateForm();
            return;
        }
        if (Engine.IsKeyPressed(ControlLegend.CycleClass.Keys[0]))
            _classIndex = (_classIndex + 1) % ClassChoices.Length;
        if (Engine.IsKeyPressed(ControlLegend.LocalRole.Keys[0]))
            ToggleLocalRole();
        if (Engine.IsKeyPressed(ControlLegend.Settings.Keys[0]))
        {
            OpenSettings();
            return;
        }

        if (Engine.IsKeyPressed(ControlLegend.SignIn.Keys[0]))
        {
            // The sign-in key toggles: an online account signs out, anything else opens the drawer
            // with an empty code field.
            if (Account.Phase == AccountPhase.Online)
                _accounts.SignOut();
            else
            {
                LoginOpen = true;
                StartTextEntry(TextTarget.LoginCode, string.Empty);
            }
            return;
        }
        if (!PublicPlay && Engine.IsKeyPressed(ControlLegend.OneShot.Keys[0]))
            _oneShot = _oneShot is null ? _accounts.StartSimpleSession() : null;

        // Only guest identities may be renamed; the field starts with the current name.
        if (Engine.IsKeyPressed(ControlLegend.RenameGuest.Keys[0])
            && Account.Identity.Kind == "guest")
        {
            StartTextEntry(TextTarget.GuestName, Account.Identity.DisplayName);
            return;
        }

        // An open legend takes the first exit press; only a second press shuts down and closes the
        // window.
        if (ControlLegend.ExitBattlefield.Keys.Any(Engine.IsKeyPressed))
        {
            if (Legend is { IsOpen: true })
                Legend.Toggle();
            else
            {
                Shutdown();
                Engine.Close();
            }
            return;
        }
        if (_scenarios.Count > 0)
        {
            // The first Scenario key steps backwards and the second steps forwards.
            if (Engine.IsKeyPressed(ControlLegend.Scenario.Keys[0])) CycleLocalScenario(-1);
            if (Engine.IsKeyPressed(ControlLegend.Scenario.Keys[1])) CycleLocalScenario(1);
            if (Engine.IsKeyPressed(ControlLegend.Local.Keys[0])) PlayLocally();
        }
    }

    // ------------------------------------------------------------------
    // CREATE / JOIN
    // ------------------------------------------------------------------

    private void StepCreate()
    {
        // The fee steps by 10; from 100, (100 + 10) % 110 wraps it to 0.
        if (PublicPlay && Engine.IsKeyPressed(Keyboard.Key.E))
            _createEntryFee = (_createEntryFee + 10) % 110;
        if (Engine.IsKeyPressed(Keyboard.Key.Escape))
        {
            Mode = BattlefieldMode.Browse;
            return;
        }
        if (_scenarios.Count > 0)
        {
            if (Engine.IsKeyPressed(Keyboard.Key.Left))
                _createScenarioIndex = (_createScenarioIndex + _scenarios.Count - 1) % _scenarios.Count;
            if (Engine.IsKeyPressed(Keyboard.Key.Right))
                _createScenarioIndex = (_createScenarioIndex + 1) % _scenarios.Count;
        }
        for (var i = 0; i < _chips.Length; i++)
        {
            // Num1 to Num4 and Numpad1 to Numpad4 map to chips 0 to 3; this relies on consecutive
            // key enum values.
            var key = (Keyboard.Key)((int)Keyboard.Key.Num1 + i);
            var numpad = (Keyboard.Key)((int)Keyboard.Key.Numpad1 + i);
            if (Engine.IsKeyPressed(key) || Engine.IsKeyPressed(numpad))
                _chips[i] = (SeatPlanChip)(((int)_chips[i] + 1) % 3);
        }
        // B and V advance the class or difficulty of every bot chip at once. Non-bot slots keep
        // their indexes.
        if (!PublicPlay && Engine.IsKeyPressed(Keyboard.Key.B))
            CycleSelectedBot(_chipClass, ClassChoices.Length);
        if (!PublicPlay && Engine.IsKeyPressed(Keyboard.Key.V))
            CycleSelectedBot(_chipDifficulty, DifficultyChoices.Length);
        // Public play caps the pot at 1000 (1000 + 100 stays 1000); private play has no cap. Minus
        // floors it at 0.
        if (Engine.IsKeyPressed(Keyboard.Key.Equal) || Engine.IsKeyPressed(Keyboard.Key.Add))
            _createPot = PublicPlay ? Math.Min(1000L, _createPot + PotStep) : _createPot + PotStep;
        if (Engine.IsKeyPressed(Keyboard.Key.Hyphen) || Engine.IsKeyPressed(Keyboard.Key.Subtract))
            _createPot = Math.Max(0L, _createPot - PotStep);
        if (Engine.IsMouseButtonPressed(Mouse.Button.Left) && Screen is not null)
        {
            var ui = Engine.MouseUiPosition;
            foreach (var (id, action) in Screen.ButtonHits)
                if (action.Contains(ui.X, ui.Y))
                {
                    DispatchCreateButton(id);
                    return;
                }
        }
        if (Engine.IsKeyPressed(Keyboard.Key.N))
        {
            StartTextEntry(TextTarget.RoomName, CreateRoomName);
            return;
        }
        if (Engine.IsKeyPressed(Keyboard.Key.Enter))
            SendCreate();
    }

    private void DispatchCreateButton(string id)
    {
        // Ids of the form "chip-N" with N from 0 to 3 cycle that chip; any other N falls through
        // to the switch and matches nothing.
        if (id.StartsWith("chip-", StringComparison.Ordinal)
            && int.TryParse(id["chip-".Length..], out var chip)
            && chip is >= 0 and < 4)
        {
            _chips[chip] = (SeatPlanChip)(((int)_chips[chip] + 1) % 3);
            return;
        }

        switch (id)
        {
            case "create-scenario-prev" when _scenarios.Count > 0:
                _createScenarioIndex = (_createScenarioIndex + _scenarios.Count - 1) % _scenarios.Count;
                break;
            case "create-scenario-next" when _scenarios.Count > 0:
                _createScenarioIndex = (_createScenarioIndex + 1) % _scenarios.Count;
                break;
            case "create-pot-minus":
                _createPot = Math.Max(0L, _createPot - PotStep);
                break;
            case "create-pot-plus":
                _createPot = PublicPlay ? Math.Min(1000L, _createPot + PotStep) : _createPot + PotStep;
                break;
            case "create-entry":
                _createEntryFee = (_createEntryFee + 10) % 110;
                break;
            case "create-name-edit":
                StartTextEntry(TextTarget.RoomName, _createName);
                break;
            case "create-submit":
                SendCreate();
                break;
            case "create-cancel":
                Mode = BattlefieldMode.Browse;
                break;
        }
    }

    /// <summary>
    /// Returns true only when JoinRoom was called. A refusal sends the user back to the form. A
    /// created room with a port or server ownership is joined at once as master; otherwise its id
    /// is watched in the listing.
    /// </summary>
    private bool StepJoining()
    {
        if (_client.LastRefusal.Count > 0)
        {
            _pendingRoomId = null;
            JoiningStatus = string.Empty;
            Mode = BattlefieldMode.Create; // the refusal renders on the form
            return false;
        }

        if (_client.CreatedRoom is { } created)
        {
            _client.ConsumeCreatedRoom();
            if (created.ServerOwned || created.Port > 0)
            {
                JoinRoom(created, "master");
                return true;
            }
            _pendingRoomId = created.RoomId;
            JoiningStatus = "room granted — waiting for it to open…";
            return false;
        }
        if (_pendingRoomId is { } pending)
        {
            var room = _client.Rooms.FirstOrDefault(candidate => candidate.RoomId == pending);
            // The room must both be reachable and not dead; a dead pending room ends the wait with
            // an error.
            if (room is not null && (room.ServerOwned || room.Port > 0) && room.State != "dead")
            {
                _pendingRoomId = null;
                JoinRoom(room, "master");
                return true;
            }
            if (room?.State == "dead")
            {
                _pendingRoomId = null;
                BrowseError = "the new room died before it opened — check the battlefield's log";
                Mode = BattlefieldMode.Browse;
            }
        }
        return false;
    }

    // ------------------------------------------------------------------
    // LOGIN PANEL (RULES §2.5a): Online/OneShot, guest rename, device-code sign-in
    // ------------------------------------------------------------------

    /// <summary>The drawer owns Escape: it cancels a waiting sign-in and closes the drawer.</summary>
    private void StepLoginPanel()
    {
        // Escape cancels sign-in before closing, so no device-code poll keeps running with the
        // drawer hidden.
        if (Engine.IsKeyPressed(Keyboard.Key.Escape))
        {
            _accounts.CancelSignIn();
            LoginOpen = false;
            return;
        }
        // L reopens code entry unless a sign-in is already in progress.
        if (Account.Phase != AccountPhase.SigningIn && Engine.IsKeyPressed(Keyboard.Key.L))
            StartTextEntry(TextTarget.LoginCode, string.Empty);
    }

    // ------------------------------------------------------------------
    // SETTINGS DRAWER (docs/settings.md)
    // ------------------------------------------------------------------

    private void StepSettings()
    {
        // Keyboard focus: Tab moves it (Shift+Tab backwards), Space activates the back button.
        if (Engine.IsKeyPressed(Keyboard.Key.Tab))
            Screen?.MoveUiFocus(Engine.IsKeyDown(Keyboard.Key.LShift) ? -1 : 1);
        if (Engine.IsKeyPressed(Keyboard.Key.Space)
            && Screen?.FocusedUiAction == "settings-back")
        {
            Mode = BattlefieldMode.Browse;
            return;
        }

        // Escape backs out to the listing (QUICKSTART §2 remedy 5). It never touches the
        // directory connection; the drawer is an overlay, not a navigation step.
        if (Engine.IsKeyPressed(Keyboard.Key.Escape))
        {
            Mode = BattlefieldMode.Browse;
            return;
        }

        if (Engine.IsKeyPressed(Keyboard.Key.Up) && _settingsRow > 0)
            _settingsRow--;
        if (Engine.IsKeyPressed(Keyboard.Key.Down)
            && _settingsRow < SettingsRowNames.Length - 1)
            _settingsRow++;

        // Left/right cycle the two window choices in place.
        var left = Engine.IsKeyPressed(Keyboard.Key.Left);
        var right = Engine.IsKeyPressed(Keyboard.Key.Right);
        // Only rows 0 and 1 react to Left and Right; the other rows are changed through text
        // entry.
        if ((left || right) && _settingsRow is 0 or 1)
            AdjustWindowSetting(_settingsRow, right ? 1 : -1);

        // Pointer (RULES §10.8): rows select then activate on the second click; the back
        // button leaves exactly like Escape.
        if (Engine.IsMouseButtonPressed(Mouse.Button.Left) && Screen is not null)
        {
            var ui = Engine.MouseUiPosition;
            foreach (var (id, action) in Screen.ButtonHits)
            {
                // The first hit rectangle decides the click, and the method returns after handling
                // it.
                if (!action.Contains(ui.X, ui.Y))
                    continue;
                if (id == "settings-back")
                    Mode = BattlefieldMode.Browse;
                else if (id.StartsWith("settings-row-", StringComparison.Ordinal)
                         && int.TryParse(id["settings-row-".Length..], out var row)
                         && row is >= 0 and < 4)
                {
                    // A click on an unselected row only selects it; a click on the selected row
                    // activates it.
                    if (_settingsRow == row)
                        ActivateSettingsRow();
                    else
                        _settingsRow = row;
                }
                return;
            }
        }

        if (Engine.IsKeyPressed(Keyboard.Key.Enter))
            ActivateSettingsRow();
    }

    private void ActivateSettingsRow()
    {
        // Enter on rows 0 and 1 steps forward. Row 2 works only for guests and otherwise does
        // nothing. Row 3 opens the address field seeded with the current address.
        switch (_settingsRow)
        {
            case 0: AdjustWindowSetting(0, 1); break;
            case 1: AdjustWindowSetting(1, 1); break;
            case 2 when Account.Identity.Kind == "guest":
                StartTextEntry(TextTarget.GuestName, Account.Identity.DisplayName);
                break;
            case 3:
                StartTextEntry(TextTarget.DirectoryAddress, DirectoryAddress);
                break;
        }
    }

    /// <summary>Step a window setting: resolution through the fixed preset list, fullscreen
    /// as a toggle. Takes effect at the next launch (RULES §3.11.1).</summary>
    private void AdjustWindowSetting(int row, int direction)
    {
        if (row == 0)
        {
            // Wraps around the preset list. Example: with 4 presets, nearest index 0 and direction
            // -1 gives (0 - 1 + 4) % 4 = 3, the last preset.
            var step = _settings.NearestPresetIndex();
            step = (step + direction + ClientSettings.ResolutionPresets.Length)
                   % ClientSettings.ResolutionPresets.Length;
            var (width, height) = ClientSettings.ResolutionPresets[step];
            _settings = _settings with { WindowWidth = width, WindowHeight = height };
        }
        else
            _settings = _settings with { Fullscreen = !_settings.Fullscreen };

        // No resize warning here; just the persistence outcome.
        _settingsNotice = ClientSettingsStore.TrySave(_settingsPath, _settings)
                          ?? "saved — window changes apply on the next launch";
    }

    /// <summary>Apply a hand-edited directory address. The current connection is dropped
    /// and a new one made; an unacknowledged endpoint simply shows the "attempting"
    /// presentation until it hears its first READY (RULES §10.13).</summary>
    private void ReconnectDirectory(string address)
    {
        var endpoint = address.Trim();
        var port = _directoryPort;
        // A trailing ":port" edits the port too; without one the configured port is kept.
        var separator = endpoint.LastIndexOf(':');
        if (separator >= 0)
        {
            if (!int.TryParse(endpoint[(separator + 1)..], out var typedPort)
                || typedPort is < 1 or > 65_535)
            {
                _settingsNotice = $"'{address}' — the part after ':' is not a TCP port";
                return;
            }
            port = typedPort;
            endpoint = endpoint[..separator];
        }
        // Also catches input such as ":7000", which leaves no host once the port is cut off.
        if (endpoint.Length == 0)
        {
            _settingsNotice = "an empty host reaches nobody";
            return;
        }

        // The old client is disposed before new fields are set; selection, version and poll time
        // are reset so the new listing starts fresh.
        _client.Dispose();
        _directoryHost = endpoint;
        _directoryPort = port;
        ConnectDirectory(false); // editing the address means wanting the public directory
        _selected = 0;
        _seenListingVersion = -1;
        _nextListingUtc = DateTime.MinValue;
        BrowseError = null;
        // Saved after connecting, so the stored value is the host:port form of the new non-public
        // client.
        _settings = _settings with { Directory = DirectoryAddress };
        _settingsNotice = ClientSettingsStore.TrySave(_settingsPath, _settings)
                          ?? $"connecting to {DirectoryAddress}…";
        TalvoVia.Log.Info($"Battlefield directory changed to {DirectoryAddress}.");
    }

    // ------------------------------------------------------------------
    // TEXT ENTRY (RULES §10.2) — an interaction state (§13.1c), never a new connection;
    // Escape abandons the edit.
    // ------------------------------------------------------------------

    private void StepTextEntry()
    {
        if (Engine.IsKeyPressed(Keyboard.Key.Enter))
        {
            // Target and trimmed text are captured before EndTextEntry clears them. Names may be
            // set empty, while an empty code or address is ignored.
            var target = _textTarget;
            var value = _textBuffer.Trim();
            EndTextEntry();
            switch (target)
            {
                case TextTarget.RoomName:
                    _createName = value;
                    break;
                case TextTarget.GuestName:
                    _accounts.RenameGuest(value);
                    break;
                case TextTarget.LoginCode when value.Length > 0:
                    _accounts.BeginSignIn(value);
                    break;
                case TextTarget.DirectoryAddress when value.Length > 0:
                    ReconnectDirectory(value);
                    break;
            }
        }
        else if (Engine.IsKeyPressed(Keyboard.Key.Escape))
        {
            // Abandon this field; an abandoned sign-in code also closes its drawer.
            var login = _textTarget == TextTarget.LoginCode;
            EndTextEntry();
            if (login)
                LoginOpen = false;
        }
    }

    private void StartTextEntry(TextTarget target, string seed)
    {
        // Calling this while a field is open just switches the target and seed; the subscription
        // is not added twice.
        _textTarget = target;
        _textBuffer = seed;
        if (!_textSubscribed)
        {
            Engine.Window.TextEntered += OnTextEntered;
            _textSubscribed = true;
        }
    }

    private void EndTextEntry()
    {
        // Unsubscribing means typed characters no longer reach OnTextEntered after the field
        // closes.
        _textTarget = TextTarget.None;
        _textBuffer = string.Empty;
        if (_textSubscribed)
        {
            Engine.Window.TextEntered -= OnTextEntered;
            _textSubscribed = false;
        }
    }

    private void OnTextEntered(object? sender, TextEventArgs e)
    {
        // Only the first character of each event is used.
        if (_textTarget == TextTarget.None || e.Unicode.Length == 0)
            return;

        var value = e.Unicode[0];
        // Backspace removes the last character and does nothing on an empty buffer; other control
        // characters are dropped.
        if (value == '\b')
        {
            if (_textBuffer.Length > 0)
                _textBuffer = _textBuffer[..^1];
            return;
        }
        if (char.IsControl(value))
            return;

        var limit = _textTarget switch
        {
            TextTarget.RoomName => 32,
            TextTarget.LoginCode => 16,
            TextTarget.DirectoryAddress => 64, // "host:port"
            _ => 24, // guest display name
        };
        // Characters beyond the limit are dropped. Example: a 17th character of a login code is
        // ignored.
        if (_textBuffer.Length < limit)
            _textBuffer += value;
    }

    // ------------------------------------------------------------------
    // launch plans (RULES §7.2)
    // ------------------------------------------------------------------

    private void JoinSelected(string role)
    {
        // An out-of-range selection, or an empty list, does nothing.
        var rooms = _client.Rooms;
        if (rooms.Count == 0 || _selected >= rooms.Count)
            return;
        var room = rooms[_selected];
        // A room with neither server ownership nor a port cannot be dialled yet.
        if (!room.ServerOwned && room.Port <= 0)
        {
            BrowseError = $"'{room.RoomName}' is still spawning — give it a second and refresh";
            return;
        }

        // The director enforces what the room itself enforces too (RULES §8.5, §9.4): a
        // challenger seat closes the moment the match starts, and a finished room refuses
        // joining until the directory drops it from the list.
        var seatOpen = role == "master"
            ? room.State is "lobby" or "running"
            : room.State == "lobby";
        if (!seatOpen)
        {
            BrowseError = room.State switch
            {
                "running" =>
                    $"'{room.RoomName}' has already started — challenger seats are closed",
                "finished" =>
                    $"'{room.RoomName}' is over; its result is on the list until it drops",
                "dead" =>
                    $"'{room.RoomName}' died — its host process is gone",
                _ => $"'{room.RoomName}' is not joinable yet ({room.State})",
            };
            return;
        }

        JoinRoom(room, role);
    }

    private void JoinRoom(RoomDescriptor room, string role)
    {
        // Public rooms never build a plan here. A challenger facing a positive fee must confirm
        // first; all other cases start admission directly.
        if (_client is PublicRoomDirectory directory)
        {
            if (role == "challenger" && room.EntryFee > 0)
            {
                PublicConfirmation = $"Join {room.RoomName} in {_accounts.Environment}\n\n" +
                    $"Entry: {room.EntryFee} Aldeto gold. Platform fee: 0%.\n" +
                    "Your scenario character and equipment are provided.\n" +
                    "Disconnecting forfeits your seat to a bot; its prize returns to the Master.\n" +
                    "Cancelled or aborted matches are refunded after reconciliation.\n" +
                    "MMO inventory and progression are not imported.";
                _confirmPublic = () => BeginPublicAdmission(directory, room, role);
                Mode = BattlefieldMode.Admission;
            }
            else
                BeginPublicAdmission(directory, room, role);
            return;
        }

        // The one-shot identity wins over the account and is consumed by this join.
        var identity = _oneShot ?? Account.Identity;
        _oneShot = null;
        // Host comes from the current client and port from the room; a class is sent only for a
        // challenger.
        _rooms.Pending = new MatchLaunchPlan
        {
            Host = _client.Host,
            Port = room.Port,
            Role = role,
            ClassId = role == "challenger" ? ChosenClass : string.Empty,
            Name = identity.DisplayName,
            TalnodorUserId = identity.TalnodorUserId,
            IdentityKind = identity.Kind,
            ReturnToBattlefield = true,
        };

        TalvoVia.Log.Info(
            $"Joining '{room.RoomName}' ({room.ScenarioName}) at {_client.Host}:{room.Port} as {role}.");
        // Shutdown must precede LoadRoom so the client and text subscription are released before
        // the match room starts.
        Shutdown();
        Engine.LoadRoom("match");
    }

    private void PlayLocally()
    {
        if (LocalScenarioName is not { } name)
            return;
        // A failed load shows the recovery text with its error code and leaves the user on the
        // home screen.
        var loaded = ScenarioLoader.TryLoadByName(name);
        if (loaded.Scenario is not { } scenario)
        {
            BrowseError = $"{loaded.RecoveryText} ({loaded.ErrorCode})"; // G2c, §14.4
            TalvoVia.Log.Warn($"Local scenario '{name}' failed to load: {loaded.ErrorCode}: {loaded.TechnicalDetail}");
            return;
        }
        // A null bot count is passed through as is, which the label presents as the scenario
        // default.
        var seats = LocalSeatPlan.Create(LocalRole).ConfigureBots(scenario, LocalBotCount);

        _rooms.Pending = new MatchLaunchPlan
        {
            Scenario = seats,
            Role = LocalRole,
            ClassId = LocalRole == "challenger" ? ChosenClass : string.Empty,
            Name = Account.Identity.DisplayName,
            ReturnToBattlefield = true,
        };
        Shutdown();
        // Unlike online joins, local play clears the browse request.
        _rooms.BrowseRequested = false;
        Engine.LoadRoom("match");
    }

    private void CancelPendingHost()
    {
        // Only stops the local host while start-up is still pending; a finished host is left
        // running.
        if (_hosting is null)
            return;
        _rooms.LocalHost.Stop();
        _hosting = null;
    }

    public void Shutdown()
    {
        // Repeated calls are harmless. The order is: cancel a pending host, mark shut down,
        // invalidate admission callbacks, cancel awaits, detach text input, then dispose the
        // client.
        if (_shutDown)
            return;
        CancelPendingHost();
        _shutDown = true;
        _publicGeneration++;
        _publicStop.Cancel();
        EndTextEntry();
        _client.Dispose();
    }

    private void ConnectDirectory(bool publicRooms)
    {
        // Public rooms require that the account service reports no platform problem; otherwise the
        // error is shown and the current client is kept.
        if (publicRooms && _accounts.PlatformProblem is { } problem)
        {
            BrowseError = problem;
            return;
        }
        // The old client is disposed before the replacement is made. A non-public client also
        // expects the simulation core token.
        _client.Dispose();
        _client = publicRooms
            ? new PublicRoomDirectory(_accounts)
            : new RoomDirectoryClient(_directoryHost!, _directoryPort)
            {
                ExpectedSimCoreToken = MatchSimulation.SimCoreToken,
            };
        // Rooms launched during this connection are dialled at this same address.
        _rooms.SelectedDirectory = (_directoryHost!, _directoryPort);
        // Browse flags are stored in MatchRooms, which the constructor reads when the director is
        // built again.
        _rooms.BrowsePublic = publicRooms;
        _rooms.BrowseRequested = true;
        _client.Connect();
        // Forces an immediate listing once the new connection is Ready.
        _nextListingUtc = DateTime.MinValue;
        BrowseError = null;
    }

    private void SendCreate(bool confirmed = false)
    {
        CreateError = null;
        // Public rooms with a stake or fee first go to Admission; confirming calls this again with
        // confirmed true, which skips this branch.
        if (PublicPlay && !confirmed && (_createPot > 0 || _createEntryFee > 0))
        {
            PublicConfirmation = $"Create a public room in {_accounts.Environment}\n\n" +
                $"Master stake: {_createPot} Aldeto gold. Challenger entry: {_createEntryFee} gold.\n" +
                "Platform fee: 0%. Bot prize shares return to the Master.\n" +
                "The match continues if the Master disconnects.\n" +
                "Cancelled or aborted matches are refunded after reconciliation.\n" +
                "Confirming reserves the stake in this environment's wallet.";
            _confirmPublic = () => SendCreate(true);
            Mode = BattlefieldMode.Admission;
            return;
        }
        if (BattlefieldActions.CreateBlock(_client.Phase) is { } blocked)
        {
            CreateError = $"{blocked}. Return to Battlefield and press R to retry.";
            return;
        }
        if (_scenarios.Count == 0)
        {
            CreateError = "no local scenarios to name — build the project so content/ is copied"; // G2c, §14.4
            return;
        }
        var seatText = BuildSeats();
        // Validate the seat plan before asking the directory for the room.
        if (seatText.Length > 0 && !RoomSeatPlan.TryParse(seatText, out _, out var seatProblem))
        {
            CreateError = seatProblem;
            return;
        }
        var spec = new RoomCreateSpec
        {
            RoomName = _createName.Trim(),
            ScenarioName = CreateScenarioName,
            Seats = seatText,
            Pot = _createPot,
            EntryFee = _createEntryFee,
        };
        // A false return means the request was not sent, so the mode stays on the form.
        if (!_client.CreateRoom(spec))
        {
            CreateError = "the battlefield is not connected — check the status line";
            return;
        }
        JoiningStatus = "asking the battlefield to spawn the room…";
        Mode = BattlefieldMode.Joining;
    }

    private void ConfirmPublic()
    {
        // The action is cleared and Browse set before invoking, so a mode set by the action
        // (Joining from SendCreate) is the one that stays.
        var action = _confirmPublic;
        _confirmPublic = null;
        Mode = BattlefieldMode.Browse;
        action?.Invoke();
    }

    private void BeginPublicAdmission(PublicRoomDirectory directory, RoomDescriptor room, string role)
    {
        _client.ClearRefusal();
        JoiningStatus = "Confirming your reservation and verified seat...";
        // Recorded so that Escape while joining can leave the room.
        _admittingPublicRoom = Guid.Parse(room.RoomId);
        Mode = BattlefieldMode.Joining;
        // The pre-incremented generation is captured by the async call; any later bump makes its
        // result stale.
        _ = AdmitPublicAsync(directory, room, role, ++_publicGeneration);
    }

    private async Task AdmitPublicAsync(
        PublicRoomDirectory directory, RoomDescriptor room, string role, int generation)
    {
        try
        {
            // Runs outside Loop; the result is posted back and applied on the next Drain.
            var admitted = await directory.AdmitAsync(room, role, true, _publicStop.Token);
            _publicDispatcher.Post(() =>
            {
                // Results arriving after shutdown or after a newer admission or cancel are
                // dropped.
                if (_shutDown || generation != _publicGeneration)
                    return;
                if (admitted.Value is not { } ticket)
                {
                    BrowseError = admitted.Error?.Message ?? "The public room refused admission.";
                    Mode = BattlefieldMode.Browse;
                    return;
                }
                // The account is copied only after AdmitAsync has bound the reservation.
                var identity = _accounts.Snapshot.Identity;
                _admittingPublicRoom = null;
                // The plan dials the relay from the ticket and carries the ticket and match
                // client; IdentityKind is fixed to "user".
                _rooms.Pending = new MatchLaunchPlan
                {
                    Host = ticket.RelayUri.Host,
                    Port = ticket.RelayUri.Port,
                    Role = role,
                    Name = identity.DisplayName,
                    TalnodorUserId = identity.TalnodorUserId,
                    IdentityKind = "user",
                    PublicAdmission = ticket,
                    PublicClient = _accounts.Matches,
                    ReturnToBattlefield = true,
                };
                Shutdown();
                Engine.LoadRoom("match");
            });
        }
        catch (OperationCanceledException) when (_publicStop.IsCancellationRequested)
        {
        }
    }

    private void CycleSelectedBot(int[] choices, int length)
    {
        // Only bot chips advance. Example: with length 4, an index at 3 wraps to 0, the empty
        // choice.
        for (var i = 0; i < _chips.Length; i++)
            if (_chips[i] == SeatPlanChip.Bot)
                choices[i] = (choices[i] + 1) % length;
    }

    /// <summary>
    /// The slot must be 0 to 3, the size of the per-chip arrays.
    /// </summary>
    internal string ChipClass(int slot) => ClassChoices[_chipClass[slot]];

    internal string ChipDifficulty(int slot) => DifficultyChoices[_chipDifficulty[slot]];

    /// <summary>
    /// Open chips add "open", bot chips add "bot" with an optional class and difficulty, and absent
    /// chips add nothing. Example: Open, Bot(Mage, hard), Absent, Bot(0, 0) gives
    /// "open,bot:Mage:hard,bot".
    /// </summary>
    private string BuildSeats()
    {
        var parts = new List<string>();
        for (var i = 0; i < _chips.Length; i++)
            switch (_chips[i])
            {
                case SeatPlanChip.Open:
                    parts.Add("open");
                    break;
                case SeatPlanChip.Bot:
                    var name = ChipClass(i);
                    var difficulty = ChipDifficulty(i);
                    parts.Add(difficulty.Length > 0 ? "bot:" + name + ":" + difficulty
                        : name.Length > 0 ? "bot:" + name : "bot");
                    break;
            }
        // "" = the relay's normal chips: nothing flips between human and bot on its own.
        return string.Join(",", parts);
    }

    /// <summary>
    /// Poll intervals used by Loop: slower while browsing, faster while joining.
    /// </summary>
    private static readonly TimeSpan ListingInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan JoiningListingInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Index 0 is the empty choice, so no class or difficulty is named for it.
    /// </summary>
    private static readonly string[] ClassChoices = { "", "Warrior", "Mage", "Assassin" };
    private static readonly string[] DifficultyChoices = { "", "easy", "normal", "hard" };

    /// <summary>Settings drawer rows in focus order; the back button follows them.</summary>
    internal static readonly string[] SettingsRowNames = { "window size", "fullscreen", "display name", "battlefield" };

    /// <summary>
    /// None means no field is active; each other value picks a length limit and an Enter action.
    /// </summary>
    private enum TextTarget { None, RoomName, LoginCode, GuestName, DirectoryAddress }
}
