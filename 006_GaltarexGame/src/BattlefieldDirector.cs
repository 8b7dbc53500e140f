/*
 * Runs the pre-match battlefield as a per-frame state machine: Loop pumps the current room
 * directory client, polls listings, finishes any background server start or public admission, and
 * then sends keyboard and mouse input to the step method for the current Mode. Screen buttons and
 * hotkeys both end in DispatchButton or DispatchCreateButton, so each action has one
 * implementation. The director holds one IRoomDirectory at a time in _client. It disposes and
 * replaces that client whenever the target changes between a LAN server, a friends server, its own
 * hosted server and public platform rooms. Every path into a match fills _rooms.Pending, calls
 * Shutdown and then loads the "match" room.
 */
using Talnodor.Platform.Sdk.Galtarex;
using Talnodor.TopDown.Aldeto;
using Talnodor.TopDown.UI;
using TalvoVia;
using BrileTec.Simulation;
using BrileTec.Shared;
using Galtarex.Accounts;
using Galtarex.Contracts;
using Galtarex.Match;
using Galtarex.Net;
using SFML.Graphics;
using SFML.System;
using SFML.Window;

namespace Galtarex.Game;

/// <summary>The offline-first home battlefield: single-player starts locally, friends connect to a co-op server or host one, public Coop remains separate, and Settings edits client defaults without joining a room.</summary>
public sealed class BattlefieldDirector : GameObject
{
    /// <summary>
    /// Amount the create pot moves per press or button click. Minus floors at 0. In public play
    /// plus is capped at 1000, so 900 goes to 1000 and then stays there. LAN pots have no upper
    /// cap.
    /// </summary>
    private const long PotStep = 100;
    /// <summary>
    /// Loop asks for a new listing only once _nextListingUtc has passed. Setting _nextListingUtc to
    /// DateTime.MinValue elsewhere forces a request on the next verified frame.
    /// </summary>
    private static readonly TimeSpan ListingInterval = TimeSpan.FromSeconds(2);
    // This shortens only the already-open battlefield's discovery poll while a launched match waits for acceptance.
    private static readonly TimeSpan JoiningListingInterval = TimeSpan.FromSeconds(.5);
    /// <summary>
    /// The leading empty entry is the unset choice. BuildSeats leaves an empty class or difficulty
    /// out of a bot seat string, and every cycle uses modulo Length, so it wraps back to this
    /// entry.
    /// </summary>
    private static readonly string[] ClassChoices = ["", "Warrior", "Mage", "Assassin"];
    private static readonly string[] DifficultyChoices = ["", "easy", "normal", "hard"];
    /// <summary>
    /// Rows appear in enum declaration order. Both _settingsRow and the "settings-row-N" button ids
    /// index this array, so reordering the enum reorders the settings screen.
    /// </summary>
    internal static readonly SettingsRow[] SettingsRows = Enum.GetValues<SettingsRow>();

    /// <summary>
    /// Address has no arm of its own and falls to the discard arm, so any enum member added later
    /// shows the address label until it gets a case here.
    /// </summary>
    internal static string SettingsRowName(SettingsRow row) => Loc.T(row switch
    {
        SettingsRow.WindowSize => "settings.row.window",
        SettingsRow.Fullscreen => "settings.row.fullscreen",
        SettingsRow.Language => "settings.row.language",
        SettingsRow.MovementKeys => "settings.row.keys",
        SettingsRow.DisplayName => "settings.row.name",
        _ => "settings.row.address",
    });
    internal enum SettingsRow { WindowSize, Fullscreen, Language, MovementKeys, DisplayName, Address }
    /// <summary>
    /// Selects which field receives typed characters. None means no field is open. The target also
    /// sets the length cap in OnTextEntered and the action StepTextEntry runs on Enter.
    /// </summary>
    private enum TextTarget { None, RoomName, LoginCode, GuestName, DirectoryAddress, FriendsAddress }

    private readonly MatchRooms _rooms;
    private readonly AccountService _accounts;
    private readonly IReadOnlyList<string> _scenarios;
    private readonly string _settingsPath;
    /// <summary>
    /// The single live directory connection. It is never reconfigured; it is disposed and replaced.
    /// PublicPlay and IdentityVerified test its runtime type.
    /// </summary>
    private IRoomDirectory _client;
    /// <summary>
    /// Deferred action behind the admission dialog. It is set together with Mode = Admission and
    /// cleared before it runs, so one confirmation runs it at most once.
    /// </summary>
    private Action? _confirmPublic;
    private int _createEntryFee;
    /// <summary>
    /// Incremented when an admission starts, when Escape cancels Joining, and in Shutdown. An async
    /// admission result is applied only while its captured generation still equals this value, so
    /// replies to abandoned attempts are dropped.
    /// </summary>
    private int _publicGeneration;
    /// <summary>
    /// Platform room id of the admission in progress. Escape during Joining uses it to leave that
    /// room, and it is cleared when admission succeeds or fails.
    /// </summary>
    private Guid? _admittingPublicRoom;
    private string _directoryHost;
    private int _directoryPort;
    private int _selected;
    private int _classIndex;
    private int _localScenarioIndex;
    /// <summary>
    /// Cached load result for the selected solo arena. It is null only when no scenarios exist. A
    /// non-null result whose Scenario is null marks a load failure, which LocalScenarioSummary
    /// reports differently.
    /// </summary>
    private ScenarioLoadResult? _localScenarioInfo;
    private bool _localSetupChanged;
    /// <summary>
    /// Holds a "create" panel request until the directory is verified; Loop then opens the form.
    /// </summary>
    private string? _pendingSmokePanel;
    private int _createScenarioIndex;
    /// <summary>
    /// Id of a created room that has no port yet. StepJoining watches each listing for its row.
    /// </summary>
    private string? _pendingRoomId;
    /// <summary>
    /// Identity used only for the next LAN join. JoinRoom clears it after reading it.
    /// </summary>
    private PlayerIdentity? _oneShot;
    private TextTarget _textTarget;
    /// <summary>
    /// When true, the current buffer counts as selected, and the next typed character or Backspace
    /// first clears it.
    /// </summary>
    private bool _replaceTextOnInput;
    /// <summary>
    /// Keeps OnTextEntered attached at most once, so calling StartTextEntry twice does not deliver
    /// each character twice.
    /// </summary>
    private bool _textSubscribed;
    private bool _shutDown;
    /// <summary>
    /// Task that starts the local co-op server. It yields null on success or an error message. Loop
    /// polls it for completion each frame instead of awaiting it.
    /// </summary>
    private Task<string?>? _hosting;
    private string _friendsAddress;
    private bool _friendsConnecting;
    /// <summary>
    /// Mode captured when Settings opens. Back and Escape restore it.
    /// </summary>
    private BattlefieldMode _settingsReturnMode;
    private Vector2f _lastMouse;
    private ClientSettings _settings;
    private int _settingsRow;
    private string? _settingsNotice;
    /// <summary>
    /// Owner grant returned with a newly created room. It is carried into the LAN launch plan by
    /// JoinRoom and then cleared.
    /// </summary>
    private string? _pendingOwnerGrant;
    /// <summary>
    /// Frame counter for the automated solo start. It advances only while SmokeHomeSolo is set, and
    /// the start fires on the 31st such frame.
    /// </summary>
    private int _smokeHomeSteps;

    public bool PublicPlay => _client is PublicRoomDirectory;
    public int CreateEntryFee => _createEntryFee;
    public bool Browsing => _rooms.BrowseRequested;
    public bool Hosting => _hosting is not null;
    public string? HostingHint { get; private set; }
    /// <summary>
    /// Four seat slots. Slot 0 starts open and the rest start absent. Keys and chip buttons advance
    /// a chip by casting its integer value plus one modulo 3, so only the first three SeatPlanChip
    /// values are ever reached.
    /// </summary>
    private readonly SeatPlanChip[] _chips = [SeatPlanChip.Open, SeatPlanChip.Absent, SeatPlanChip.Absent, SeatPlanChip.Absent];
    /// <summary>
    /// Per-slot indices into ClassChoices and DifficultyChoices. Only slots currently set to Bot
    /// change, and the values remain when a slot is switched away and back.
    /// </summary>
    private readonly int[] _chipClass = new int[4], _chipDifficulty = new int[4];
    /// <summary>
    /// Async admission code posts its state changes here, and Loop drains it once per frame, so
    /// those changes happen on the frame loop alongside input handling.
    /// </summary>
    private readonly MainThreadDispatcher _publicDispatcher = new();
    /// <summary>
    /// Cancelled once by Shutdown, which ends any admission request still waiting on the platform.
    /// </summary>
    private readonly CancellationTokenSource _publicStop = new();
    public string PublicConfirmation { get; private set; } = "";
    /// <summary>
    /// MinValue makes the first verified frame request a listing at once.
    /// </summary>
    private DateTime _nextListingUtc = DateTime.MinValue;
    /// <summary>
    /// Last listing version seen. When the client reports a different one, _selected is clamped
    /// into the new row count. ReconnectDirectory resets it to -1.
    /// </summary>
    private int _seenListingVersion = -1;
    /// <summary>
    /// Case-insensitive keys let names that differ only in case share one entry. Failed loads are
    /// cached as well, so a broken arena is not re-read while this director lives.
    /// </summary>
    private readonly Dictionary<string, ScenarioLoadResult> _localScenarioMetadata = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The pot starts at 1000 and the constructor sets it to 0 when the account service reports
    /// public matches.
    /// </summary>
    private long _createPot = 1000; private string _createName = string.Empty;
    public string LocalRole { get; private set; } = "challenger";
    public string HostRole { get; private set; } = "challenger";
    public string JoiningStatus { get; private set; } = string.Empty;
    private string _textBuffer = string.Empty;

    /// <summary>
    /// Settings come from settingsPath or the store's default path, with the client config and
    /// "host:port" given to Load as defaults. The friends address field starts from the stored
    /// Directory. The initial LAN client is created but not connected; only a pending host request
    /// or browse request connects here.
    /// </summary>
    public BattlefieldDirector(MatchRooms rooms, string directoryHost, int directoryPort, AccountService accounts,
        IReadOnlyList<string> localScenarios, GaltarexClientConfig? clientConfig = null, string? settingsPath = null) : base("", false)
    {
        Depth = -1000;
        _rooms = rooms;
        _accounts = accounts;
        _scenarios = localScenarios;
        // Solo and Create both start on the arena BattlefieldDefaults picks. Info is refreshed
        // before the index is copied, so the cache holds that arena from the first frame.
        _localScenarioIndex = BattlefieldDefaults.ScenarioIndex(localScenarios);
        RefreshLocalScenarioInfo();
        _createScenarioIndex = _localScenarioIndex;
        _directoryHost = directoryHost;
        _directoryPort = directoryPort;
        _settingsPath = settingsPath ?? ClientSettingsStore.DefaultPath;
        _settings = ClientSettingsStore.Load(_settingsPath, clientConfig ?? new GaltarexClientConfig(), $"{directoryHost}:{directoryPort}");
        _friendsAddress = _settings.Directory;
        _client = new RoomDirectoryClient(directoryHost, directoryPort);
        if (accounts.PublicMatches) _createPot = 0;
        // A browser can leave through the shared pause overlay and come back here. It must list rooms immediately.
        if (_rooms.HostRequested)
        {
            // The flag is cleared before dispatching, so re-entering the battlefield later does
            // not start hosting again from the same request.
            _rooms.HostRequested = false;
            DispatchButton("host-coop");
        }
        else if (Browsing) ConnectDirectory(_rooms.BrowsePublic);
        // Taken once here and refreshed at every Loop.
        Account = accounts.Snapshot;
        Log.Info(Browsing ? $"Browsing the battlefield at {directoryHost}:{directoryPort}." : "Offline-first home ready.");
    }
    internal BattlefieldScreen? Screen { get; set; }
    internal ControlLegendOverlay? Legend { get; set; }
    internal IRoomDirectory Client => _client;

    public BattlefieldMode Mode { get; private set; }
    public int SelectedIndex => _selected;
    public string ChosenClass => ClassChoices[_classIndex];
    public int? LocalBotCount { get; private set; }
    /// <summary>
    /// A null count means the arena's own bot default applies, so a text key is shown instead of a
    /// number.
    /// </summary>
    public string LocalBotLabel => LocalBotCount?.ToString(Loc.Culture) ?? Loc.T("solo.bots.default");
    public LocalPacingMode SoloPacing => _settings.SoloPacing;
    public string? LocalScenarioName => _scenarios.Count > 0 ? _scenarios[_localScenarioIndex] : null;
    public string LocalScenarioDisplayName => _localScenarioInfo?.Scenario?.Name is { } name ? Loc.Source(name) : LocalScenarioName ?? Loc.T("solo.noArenas");
    public string LocalScenarioSummary
    {
        get
        {
            var scenario = _localScenarioInfo?.Scenario;
            if (scenario is not null) return Loc.Source(scenario.Summary);
            return Loc.T(_localScenarioInfo is null ? "block.noArenas" : "error.scenarioLoad");
        }
    }
    public string LocalScenarioFacts
    {
        get
        {
            var scenario = _localScenarioInfo?.Scenario;
            if (scenario is null) return Loc.T("solo.unavailable");
            // An explicit LocalBotCount wins. Otherwise a challenger leaves one slot for the
            // player and a master fills every slot. For example, 4 slots with FillWithBots give 3
            // bots as challenger and 4 as master. Math.Max keeps a 0-slot arena at 0.
            var bots = LocalBotCount ?? (scenario.Challengers.FillWithBots
                ? Math.Max(0, scenario.Challengers.Slots - (LocalRole == "master" ? 0 : 1))
                : 0);
            var side = LocalRole == "master" ? "solo.facts.fighters" : "solo.facts.allies";
            return Loc.T("solo.facts", ("difficulty", HudText.Difficulty(scenario.Difficulty)),
                ("waves", Loc.N("solo.facts.waves", scenario.Waves.Count)),
                ("bots", bots == 0 ? Loc.T(side + ".none") : Loc.N(side, bots)));
        }
    }
    public string LocalActionLabel => BattlefieldDefaults.LocalActionLabel(LocalScenarioName, LocalRole, _localSetupChanged);
    public string? BrowseError { get; private set; }

    public string CreateScenarioName => _scenarios.Count > 0 ? _scenarios[_createScenarioIndex] : string.Empty;
    public IReadOnlyList<SeatPlanChip> Chips => _chips;
    public long CreatePot => _createPot;
    public string CreateRoomName => _createName;
    public string? CreateError { get; private set; }
    /// <summary>
    /// An all-absent seat plan builds an empty string, which is reported as null.
    /// </summary>
    public string? SeatsPreview { get { var s = BuildSeats(); return s is { Length: > 0 } ? s : null; } }
    public bool LoginOpen { get; private set; }
    public bool IdentityVerified => _client is PublicRoomDirectory { IdentityVerified: true };
    public string DeviceCodeUrl => _accounts.DeviceCodeUrl;
    public AccountSnapshot Account { get; private set; }
    public PlayerIdentity? OneShot => _oneShot;
    public bool TextEntryActive => _textTarget != TextTarget.None;
    public bool EditingRoomName => _textTarget == TextTarget.RoomName;
    public bool EditingGuestName => _textTarget == TextTarget.GuestName;
    public bool EditingDirectory => _textTarget == TextTarget.DirectoryAddress;
    public bool EditingFriendsAddress => _textTarget == TextTarget.FriendsAddress;
    /// <summary>
    /// While the field is open the screen shows the live buffer, and the committed address
    /// otherwise.
    /// </summary>
    public string FriendsAddress => EditingFriendsAddress ? _textBuffer : _friendsAddress;
    public bool FriendsConnecting => _friendsConnecting;
    public string ControlHelp
    {
        get
        {
            if (TextEntryActive) return Loc.T(_textTarget == TextTarget.FriendsAddress ? "help.text.address" : "help.text.edit");
            if (LoginOpen) return Loc.T("help.account");
            // Friends shows its connecting help while hosting, or while a connection attempt is
            // running and the server has not refused it.
            var key = Mode switch
            {
                BattlefieldMode.Solo => "help.solo",
                BattlefieldMode.Friends => Hosting || (_friendsConnecting && _client.Phase != ConnectionPhase.ServerRefused) ? "help.friends.connecting" : "help.friends",
                BattlefieldMode.Settings => "help.settings",
                BattlefieldMode.Create => PublicPlay ? "help.create.public" : "help.create.lan",
                BattlefieldMode.Joining => "help.joining",
                BattlefieldMode.Admission => "help.admission",
                _ => Browsing ? "help.rooms" : "help.home"
            };
            return Loc.T(key);
        }
    }
    public string TextBuffer => _textBuffer;
    public ClientSettings Settings => _settings;
    public int SettingsRowIndex => _settingsRow;
    public string? SettingsNotice => _settingsNotice;
    public bool SettingsNoticeIsError { get; private set; }
    public string LanguageLabel => _settings.Language is { } tag
        ? GameLanguages.Find(tag).NativeName
        : Loc.T("settings.value.auto", ("value", GameLanguages.Find(Loc.Language).NativeName));
    public string MovementKeysLabel => _settings.MovementKeys is { } keys
        ? KeysName(keys)
        : Loc.T("settings.value.auto", ("value", KeysName(KeyboardLayout.Current)));

    private static string KeysName(string layout) => Loc.T(layout == "zqsd" ? "settings.keys.zqsd" : "settings.keys.wasd");
    /// <summary>
    /// Public play shows the platform host and environment; LAN shows host:port. This value seeds
    /// the address editor and is written to settings in ReconnectDirectory.
    /// </summary>
    public string DirectoryAddress => PublicPlay ? $"{_client.Host}/{_accounts.Environment}" : $"{_directoryHost}:{_directoryPort}";

    public override void Draw() { }
    /// <summary>
    /// Background work runs first on every frame, whatever the input mode: smoke start, host
    /// completion, client pump, dispatcher, listing poll and Joining progress. Input then goes to
    /// the first taker in this order: legend, text entry, login panel, then the current Mode.
    /// </summary>
    public override void Loop()
    {
        // On the 31st counted frame the smoke flags choose the local role and a local match
        // starts. The early return is needed because PlayLocally has already shut the director
        // down.
        if (_rooms.SmokeHomeSolo)
            if (++_smokeHomeSteps > 30)
            {
                _rooms.SmokeHomeSolo = false;
                if (_rooms.SmokeMaster) LocalRole = "master";
                else if (_rooms.SmokePilot) LocalRole = "challenger";
                PlayLocally();
                return;
            }
        // The pattern captures the completed task. GetResult returns its error string, or rethrows
        // if the task faulted.
        if (_hosting is { IsCompleted: true } hosting)
        {
            _hosting = null;
            BrowseError = hosting.GetAwaiter().GetResult();
            if (BrowseError == null)
            {
                // On success the client connects as a LAN client to _directoryHost, which
                // host-coop set to the IPv4 loopback, and the join hint uses the hosted port.
                HostingHint = LocalBattlefieldHost.JoinHint(_directoryPort);
                // connect to our own server without reopening the host form
                ConnectDirectory(false); Mode = BattlefieldMode.Browse;
            }
        }
        _client.Pump();
        // A friends connection counts as finished only when the directory is verified and at least
        // one listing has arrived (ListingVersion > 0). Only then does the screen switch to
        // browsing.
        if (_friendsConnecting && _client.Phase == ConnectionPhase.DirectoryVerified && _client.ListingVersion > 0)
        {
            _friendsConnecting = false;
            _rooms.BrowseRequested = true;
            Mode = BattlefieldMode.Browse;
        }
        // Posted admission results run here, before the listing poll and input read Mode this
        // frame.
        _publicDispatcher.Drain();
        Account = _accounts.Snapshot;
        // Finishes a deferred "create" panel request once the LAN directory verifies.
        if (_pendingSmokePanel == "create" && _client.Phase == ConnectionPhase.DirectoryVerified)
        {
            _pendingSmokePanel = null;
            OpenCreateForm();
        }
        var now = DateTime.UtcNow;
        if (_client.Phase == ConnectionPhase.DirectoryVerified && now >= _nextListingUtc)
        {
            // The next poll time is set before the request. Joining polls every half second, four
            // times per normal interval, so a created room's port appears sooner.
            _nextListingUtc = now + (Mode == BattlefieldMode.Joining ? JoiningListingInterval : ListingInterval);
            _client.RequestListing();
        }
        // When the selected row is 5 and a new listing has 3 rows, the selection becomes 2.
        // Math.Max keeps the upper bound at 0 for an empty list, because Math.Clamp throws when
        // max is below min.
        if (_seenListingVersion != _client.ListingVersion) { _seenListingVersion = _client.ListingVersion; _selected = Math.Clamp(_selected, 0, Math.Max(0, _client.Rooms.Count - 1)); }
        // A finished sign-in closes the login panel and detaches text entry.
        if (LoginOpen && Account.Phase == AccountPhase.SignedIn) { LoginOpen = false; EndTextEntry(); }
        // StepJoining returns true only after a match launch has shut the director down, so the
        // rest of the frame must not run.
        if (Mode == BattlefieldMode.Joining && StepJoining()) return;

        // While the legend is open, only Escape reaches it.
        if (Legend is { IsOpen: true })
        {
            if (Engine.IsKeyPressed(Keyboard.Key.Escape)) Legend.Toggle();
            return;
        }
        // An open text field takes all input, so typed letters never also fire hotkeys.
        if (TextEntryActive) { StepTextEntry(); return; }
        if (LoginOpen) { StepLoginPanel(); return; }

        switch (Mode)
        {
            // Escape drops the pending action and returns to browsing. Enter or the confirm button
            // runs it through ConfirmPublic.
            case BattlefieldMode.Admission:
                if (Engine.IsKeyPressed(Keyboard.Key.Escape)) { _confirmPublic = null; Mode = BattlefieldMode.Browse; }
                else if (Engine.IsKeyPressed(Keyboard.Key.Enter)) ConfirmPublic();
                else if (Engine.IsMouseButtonPressed(Mouse.Button.Left) && Screen is { } confirmScreen)
                    foreach (var (id, bounds) in confirmScreen.ButtonHits)
                        if (bounds.Contains(Engine.MouseUiPosition.X, Engine.MouseUiPosition.Y))
                        {
                            // Only the first button under the pointer is handled.
                            if (id == "public-confirm") ConfirmPublic();
                            else if (id == "public-cancel") { _confirmPublic = null; Mode = BattlefieldMode.Browse; }
                            break;
                        }
                break;
            case BattlefieldMode.Browse: StepBrowse(); break;
            case BattlefieldMode.Solo or BattlefieldMode.Friends: StepHome(); break;
            case BattlefieldMode.Create: StepCreate(); break;
            case BattlefieldMode.Settings: StepSettings(); break;
            // Leaving Joining forgets the room being waited for. For public play, bumping the
            // generation discards any admission reply still in flight, and the leave call is
            // fire-and-forget.
            case BattlefieldMode.Joining:
                if (Engine.IsKeyPressed(Keyboard.Key.Escape))
                {
                    _pendingRoomId = null;
                    // Releasing the reserved player-one seat keeps campaign creation deterministic.
                    if (_client is PublicRoomDirectory directory)
                    {
                        _publicGeneration++;
                        directory.CancelPendingCreation();
                        if (_admittingPublicRoom is { } roomId)
                            _ = _accounts.Matches.LeaveAsync(roomId, Guid.NewGuid());
                        _admittingPublicRoom = null;
                    }
                    Mode = BattlefieldMode.Browse;
                }
                break;
        }
    }
    /// <summary>Releases the refused directory connection exactly once when leaving the battlefield.</summary>
    public void Shutdown()
    {
        // Guards the whole sequence so a second call does nothing. The order matters: the host
        // stops and the state is marked shut down before the token is cancelled, so cancelled
        // continuations see _shutDown. Text entry ends before the client is disposed, which
        // removes the window event handler.
        if (_shutDown) return;
        CancelPendingHost();

        _shutDown = true;
        _publicGeneration++;
        _publicStop.Cancel();
        EndTextEntry();
        _client.Dispose();
    }
    /// <summary>
    /// The screen gets the first chance to handle an id and returns true to consume it. Ids that
    /// match no case are ignored.
    /// </summary>
    internal void DispatchButton(string id)
    {
        if (Screen?.HandleUiAction(id) == true) return;
        switch (id)
        {
            case "learn":
                PlayLocally(guidedLearning: true);
                break;
            case "solo":
                // Solo needs no directory, so the connection is closed and any browse or friends
                // state is cleared.
                _client.Dispose();
                _rooms.BrowseRequested = false;
                _friendsConnecting = false;
                Mode = BattlefieldMode.Solo;
                BrowseError = null;
                break;
            case "friends" or "join-coop":
                OpenFriends();
                break;
            case "friends-address":
                StartTextEntry(TextTarget.FriendsAddress, _friendsAddress);
                break;
            case "friends-connect":
                ConnectFriends();
                break;
            case "friends-cancel":
                CancelFriendsConnection();
                break;
            case "role-challenger":
            case "role-master":
                // The role is read from the id suffix. Any explicit bot count is dropped, because
                // its range differs between roles.
                LocalRole = id.EndsWith("challenger", StringComparison.Ordinal) ? "challenger" : "master";
                LocalBotCount = null;
                _localSetupChanged = true;
                break;
            case "toggle-pacing":
                // Switches between the two pacing modes and saves at once. TrySave returns an
                // error string or null, and that value replaces BrowseError.
                _settings = _settings with
                {
                    SoloPacing = SoloPacing == LocalPacingMode.ReadyBetweenWaves
                        ? LocalPacingMode.TimedBeforeWaves
                        : LocalPacingMode.ReadyBetweenWaves
                };
                BrowseError = ClientSettingsStore.TrySave(_settingsPath, _settings);
                break;
            case "host-coop":
                // A second press is ignored while a server start is still pending.
                if (_hosting is not null) break;
                CancelFriendsConnection();
                Mode = BattlefieldMode.Friends;
                _directoryHost = "127.0.0.1"; // own server as an IPv4 literal; localhost could resolve to ::1
                BrowseError = null;
                // The start runs in the background; Loop collects its result and then connects to
                // it.
                _hosting = _rooms.LocalHost.StartAsync(_directoryPort, MatchSimulation.SimCoreToken);
                break;
            case "host-role":
                HostRole = HostRole == "challenger" ? "master" : "challenger";
                CreateError = null;
                break;
            case "public-rooms":
                HostingHint = null; // browsing stops hosting; stale address hints are removed
                CancelPendingHost();
                // Switches to the public platform directory; ConnectDirectory sets the browse
                // flags.
                ConnectDirectory(true); Mode = BattlefieldMode.Browse;
                break;
            case "home":
                EndTextEntry();
                _friendsConnecting = false;
                CancelPendingHost();
                // Stops any local server and leaves a fresh, unconnected LAN client. Mode becomes
                // Browse with BrowseRequested false, so StepBrowse falls through to the home keys.
                _rooms.LocalHost.Stop(); _client.Dispose();
                _client = new RoomDirectoryClient(_directoryHost, _directoryPort);
                _rooms.BrowseRequested = false;
                Mode = BattlefieldMode.Browse; BrowseError = null;
                break;
            case "join-challenger": JoinSelected("challenger"); break;
            case "join-master": JoinSelected("master"); break;
            case "create":
                OpenCreateForm();
                break;
            case "play-local": if (_scenarios.Count > 0) PlayLocally(); break;

            case "refresh": RefreshListing(); break;
            case "settings":
                OpenSettings();
                break;
            case "account":
                if (Account.Phase == AccountPhase.SignedIn) _accounts.SignOut();
                else
                {
                    LoginOpen = true;
                    StartTextEntry(TextTarget.LoginCode, string.Empty);
                }
                break;
            case "quit": Shutdown(); Engine.Close(); break;
            // Cycles through all four class entries, including the empty one.
            case "toggle-class": _classIndex = (_classIndex + 1) % ClassChoices.Length; break;
            case "toggle-bots":
            {
                // A master picks 1–4 bots and a challenger 0–3. After the maximum the count
                // returns to null, the arena default. For a challenger the cycle is null, 0, 1, 2,
                // 3, null.
                var min = LocalRole == "master" ? 1 : 0;
                var max = LocalRole == "master" ? 4 : 3;
                LocalBotCount = LocalBotCount is { } bots ? (bots >= max ? (int?)null : bots + 1) : min;
                break;
            }
            case "toggle-role": ToggleLocalRole(); break;
            case "cycle-scenario": CycleLocalScenario(1); break;
        }
    }
    /// <summary>Enter and the create button agree because both ask this question first.</summary>
    private void OpenCreateForm()
    {
        // CreateBlock returns a reason string while the connection phase forbids creating, and
        // null otherwise.
        var blocked = BattlefieldActions.CreateBlock(_client.Phase);
        if (blocked != null) { BrowseError = Loc.T("error.connectThenCreate", ("reason", blocked), ("key", ControlLegend.Refresh.Chord)); return; }
        CreateError = null; _client.ClearRefusal();
        // LAN seat defaults are applied only the first time the form opens in this director. Later
        // openings keep the user's chip edits.
        if (!PublicPlay && !_lanSeatsInitialized)
        {
            _lanSeatsInitialized = true;
            // A challenger host needs a second open seat when the arena has one.
            if (HostRole == "challenger" && ScenarioLoader.TryLoadByName(CreateScenarioName).Scenario?.Challengers is { Slots: >= 2 })
                _chips[1] = SeatPlanChip.Open;
        }
        Mode = BattlefieldMode.Create;
    }

    private bool _lanSeatsInitialized;

    /// <summary>
    /// Asks for a fresh listing right away, reconnecting first when the server refused.
    /// </summary>
    private void RefreshListing()
    {
        if (!Browsing) return;
        // A refused connection is retried here. MinValue forces a listing request on the next
        // verified frame.
        if (_client.Phase == ConnectionPhase.ServerRefused) _client.Connect();
        _nextListingUtc = DateTime.MinValue;
        BrowseError = null;
    }

    /// <summary>Switches between fighter and ally without hiding the current local battle.</summary>
    private void ToggleLocalRole()
    {
        LocalRole = LocalRole == "master" ? "challenger" : "master";
        // Re-arm role-specific party defaults instead of keeping a count that means a different enemy pool.
        LocalBotCount = null; _localSetupChanged = true;
    }

    private void OpenFriends()
    {
        CancelFriendsConnection();
        HostingHint = null;
        Mode = BattlefieldMode.Friends;
    }

    private void ConnectFriends()
    {
        // Ignored while hosting or while an attempt is still running. A refused attempt may be
        // retried.
        if (Hosting || (_friendsConnecting && _client.Phase != ConnectionPhase.ServerRefused)) return;
        // The current port serves as the default when the typed address has none.
        if (!CoopServerAddress.TryParse(_friendsAddress, _directoryPort, out var address, out var error))
        {
            BrowseError = error;
            return;
        }

        CancelPendingHost();
        _directoryHost = address.Host;
        _directoryPort = address.Port;
        _friendsAddress = address.ToString();
        HostingHint = null;
        ConnectDirectory(false);
        // ConnectDirectory has just set BrowseRequested; clearing it keeps the Friends panel up
        // until Loop sees verification and a first listing.
        _rooms.BrowseRequested = false;
        _friendsConnecting = true;
        Mode = BattlefieldMode.Friends;
        _settings = _settings with { Directory = _friendsAddress };
        // The normalized address is saved as the stored directory. A save failure is shown both as
        // a settings notice and as BrowseError.
        _settingsNotice = ClientSettingsStore.TrySave(_settingsPath, _settings);
        if (_settingsNotice != null) BrowseError = _settingsNotice;
    }

    /// <summary>
    /// Restores a fresh, unconnected LAN client at the current host and port, and closes any text
    /// field or pending server start.
    /// </summary>
    private void CancelFriendsConnection()
    {
        EndTextEntry();
        CancelPendingHost();
        _friendsConnecting = false;
        _client.Dispose();
        _client = new RoomDirectoryClient(_directoryHost, _directoryPort);
        _rooms.BrowseRequested = false;
        BrowseError = null;
    }

    /// <summary>Moves through the same installed-arena list used by Create instead of inventing a second pool.</summary>
    private void CycleLocalScenario(int direction)
    {
        if (_scenarios.Count <= 0) return;
        // Adding Count before the modulo keeps the result non-negative. With 3 arenas, index 0 and
        // direction -1 give (0 − 1 + 3) % 3 = 2.
        _localScenarioIndex = (_localScenarioIndex + direction + _scenarios.Count) % _scenarios.Count;
        RefreshLocalScenarioInfo();
        _localSetupChanged = true;
    }

    /// <summary>Reads only the selected proof metadata; Solo start still validates and displays the failing artifact.</summary>
    private void RefreshLocalScenarioInfo()
    {
        var name = LocalScenarioName;
        if (name is null)
        {
            _localScenarioInfo = null;
            return;
        }

        // The repository copy is small, but caching keeps launch constructors and redraws independent of disk timing.
        if (!_localScenarioMetadata.TryGetValue(name, out var info))
            _localScenarioMetadata[name] = info = ScenarioLoader.TryLoadByName(name);
        _localScenarioInfo = info;
    }

    private void OpenSettings()
    {
        // Remembers where Settings was opened from so back and Escape return there. The row and
        // notice reset on each opening.
        _settingsReturnMode = Mode;
        _settingsRow = 0;
        _settingsNotice = null;
        SettingsNoticeIsError = false;
        Mode = BattlefieldMode.Settings;
    }

    /// <summary>Lets display verification open a chosen panel directly.</summary>
    internal void OpenPanelForSmoke(string panel)
    {
        if (panel == "solo") { DispatchButton("solo"); return; }
        if (panel == "friends") { OpenFriends(); return; }
        if (panel == "admission" && PublicPlay)
        {
            // A nonzero pot and fee make SendCreate show the admission dialog. Clearing the action
            // afterwards means confirming that dialog runs nothing.
            _createPot = PotStep; _createEntryFee = 10;
            // Direct proof entry exercises the same accepted admission dialog as clicking the public action.
            SendCreate();
            _confirmPublic = null;
            return;
        }
        if (panel == "settings") { OpenSettings(); return; }
        if (panel == "create")
        {
            // Public play opens the form directly. LAN waits for a verified directory, either now
            // or through _pendingSmokePanel.
            if (PublicPlay) { Mode = BattlefieldMode.Create; return; }
            if (_client.Phase == ConnectionPhase.DirectoryVerified) OpenCreateForm();
            else _pendingSmokePanel = panel;
        }
    }

    private void StepBrowse()
    {
        // Browse mode with no directory browsing uses the home key set.
        if (!Browsing) { StepHome(); return; }
        var rows = _client.Rooms;
        if (Engine.IsKeyPressed(Keyboard.Key.Tab)) Screen?.MoveUiFocus(Engine.IsKeyDown(Keyboard.Key.LShift) ? -1 : 1);
        if (Engine.IsKeyPressed(Keyboard.Key.Space) && Screen?.FocusedUiAction is { } focusedAction) { DispatchButton(focusedAction); return; }
        if (Engine.IsKeyPressed(Keyboard.Key.H)) { DispatchButton("host-coop"); return; }
        if (Engine.IsKeyPressed(Keyboard.Key.J)) { DispatchButton("join-coop"); return; }
        if (Engine.IsKeyPressed(Keyboard.Key.Up) && _selected > 0) _selected--;
        if (Engine.IsKeyPressed(Keyboard.Key.Down) && _selected < rows.Count - 1) _selected++;
        // Each wheel notch over the room list moves three rows. A positive delta moves toward the
        // top, and the result is clamped to the row range.
        if (Screen is { } wheelScreen && Engine.WheelDelta != 0 && wheelScreen.RoomListRect.Contains(Engine.MouseUiPosition.X, Engine.MouseUiPosition.Y))
            _selected = Math.Clamp(_selected + (Engine.WheelDelta > 0 ? -3 : 3), 0, Math.Max(0, rows.Count - 1));
        if (Screen is { } screen)
        {
            // Hovering selects a row; a click selects it and then runs whatever button is under the pointer.
            var mouse = Engine.MouseUiPosition;
            // Hover changes the selection only when the pointer moved, so a still pointer does not
            // undo keyboard selection.
            var mouseChanged = mouse != _lastMouse;
            var mousePressed = Engine.IsMouseButtonPressed(Mouse.Button.Left);
            _lastMouse = mouse;
            if (mouseChanged || mousePressed) foreach (var (bounds, index) in screen.RowHits)
                    if (bounds.Contains(mouse.X, mouse.Y)) { _selected = index; break; }
            if (mousePressed) foreach (var (id, bounds) in screen.ButtonHits)
                    if (bounds.Contains(mouse.X, mouse.Y)) { DispatchButton(id); return; }
        }
        // Only the first key bound to each legend entry is checked here.
        if (Engine.IsKeyPressed(ControlLegend.Refresh.Keys[0])) RefreshListing();
        // If both join keys are pressed in one frame, the challenger join wins.
        if (Engine.IsKeyPressed(ControlLegend.JoinChallenger.Keys[0]))
            JoinSelected("challenger");
        else if (Engine.IsKeyPressed(ControlLegend.JoinMaster.Keys[0]))
            JoinSelected("master");
        if (Engine.IsKeyPressed(ControlLegend.Create.Keys[0])) { OpenCreateForm(); return; }
        if (Engine.IsKeyPressed(ControlLegend.CycleClass.Keys[0])) _classIndex = (_classIndex + 1) % ClassChoices.Length;
        if (Engine.IsKeyPressed(ControlLegend.Settings.Keys[0])) { OpenSettings(); return; }
        if (Engine.IsKeyPressed(ControlLegend.SignIn.Keys[0]))
        {
            if (Account.Phase == AccountPhase.SignedIn) _accounts.SignOut();
            else { LoginOpen = true; StartTextEntry(TextTarget.LoginCode, string.Empty); }
            return;
        }
        // One-shot identities can only be toggled for LAN directories; public joins ignore them.
        if (!PublicPlay && Engine.IsKeyPressed(ControlLegend.OneShot.Keys[0]))
            _oneShot = _oneShot is null ? _accounts.StartSimpleSession() : null;
        if (Engine.IsKeyPressed(ControlLegend.RenameGuest.Keys[0]) && Account.Identity.Kind == "guest")
        { StartTextEntry(TextTarget.GuestName, Account.Identity.DisplayName); return; }
        // Escape closes the legend or goes home. Any other exit key quits the game.
        if (Engine.IsKeyPressed(Keyboard.Key.Escape) || ControlLegend.ExitBattlefield.Keys.Any(Engine.IsKeyPressed))
        {
            if (Legend is { IsOpen: true }) Legend.Toggle();
            else if (Engine.IsKeyPressed(Keyboard.Key.Escape)) DispatchButton("home");
            else { Shutdown(); Engine.Close(); }
            return;
        }
        // Arena keys work only when at least one arena is installed, which keeps the modulo in
        // CycleLocalScenario away from zero.
        if (_scenarios.Count > 0)
        {
            if (ControlLegend.Pressed(ControlLegend.Scenario, 0, Engine.IsKeyPressed)) CycleLocalScenario(-1);
            if (ControlLegend.Pressed(ControlLegend.Scenario, 1, Engine.IsKeyPressed)) CycleLocalScenario(1);
            if (Engine.IsKeyPressed(ControlLegend.Local.Keys[0])) DispatchButton("solo");
        }
    }
    /// <summary>Home, single-player and friends keys. No list, so Left/Right mean arenas in single-player.</summary>
    private void StepHome()
    {
        if (Engine.IsKeyPressed(Keyboard.Key.Tab)) Screen?.MoveUiFocus(Engine.IsKeyDown(Keyboard.Key.LShift) ? -1 : 1);
        if (Engine.IsKeyPressed(Keyboard.Key.Space) && Screen?.FocusedUiAction is { } focusedAction) { DispatchButton(focusedAction); return; }
        if (Engine.IsMouseButtonPressed(Mouse.Button.Left) && Screen is { } mouseScreen)
        {
            var mouse = Engine.MouseUiPosition;
            foreach (var (id, bounds) in mouseScreen.ButtonHits)
                if (bounds.Contains(mouse.X, mouse.Y)) { DispatchButton(id); return; }
        }
        // Escape checks in order: close the legend, cancel a friends connection or hosting, go
        // home from any other mode, and otherwise quit. Browse without browsing reaches the last
        // case, so Escape on the home screen quits.
        if (Engine.IsKeyPressed(Keyboard.Key.Escape))
        {
            if (Legend is { IsOpen: true }) Legend.Toggle();
            else if (Mode == BattlefieldMode.Friends && (FriendsConnecting || Hosting))
                CancelFriendsConnection();
            else if (Mode != BattlefieldMode.Browse) DispatchButton("home");
            else { Shutdown(); Engine.Close(); }
            return;
        }
        // Settings opens with S everywhere here except the Friends panel.
        if (Mode != BattlefieldMode.Friends && Engine.IsKeyPressed(Keyboard.Key.S))
        {
            OpenSettings();
            return;
        }
        if (Mode == BattlefieldMode.Friends)
        {
            // Only one friends action runs per frame, in the order host, edit address, connect.
            if (Engine.IsKeyPressed(Keyboard.Key.H)) DispatchButton("host-coop");
            else if (Engine.IsKeyPressed(Keyboard.Key.J)) DispatchButton("friends-address");
            else if (Engine.IsKeyPressed(Keyboard.Key.Enter) || Engine.IsKeyPressed(Keyboard.Key.R)) ConnectFriends();
            return;
        }
        if (Mode == BattlefieldMode.Solo)
        {
            // Only one solo action runs per frame. Enter or P starts, arena keys or arrows cycle,
            // then class and role.
            if (Engine.IsKeyPressed(Keyboard.Key.Enter) || Engine.IsKeyPressed(Keyboard.Key.P)) PlayLocally();
            else if (ControlLegend.Pressed(ControlLegend.Scenario, 0, Engine.IsKeyPressed) || Engine.IsKeyPressed(Keyboard.Key.Left)) CycleLocalScenario(-1);
            else if (ControlLegend.Pressed(ControlLegend.Scenario, 1, Engine.IsKeyPressed) || Engine.IsKeyPressed(Keyboard.Key.Right)) CycleLocalScenario(1);
            else if (Engine.IsKeyPressed(ControlLegend.CycleClass.Keys[0])) DispatchButton("toggle-class");
            else if (Engine.IsKeyPressed(ControlLegend.LocalRole.Keys[0])) ToggleLocalRole();
            return;
        }
        // These home keys are reached only when Mode is Browse without browsing.
        if (Engine.IsKeyPressed(Keyboard.Key.L)) { DispatchButton("learn"); return; }
        if (Engine.IsKeyPressed(Keyboard.Key.P)) DispatchButton("solo");
        else if (Engine.IsKeyPressed(Keyboard.Key.F) || Engine.IsKeyPressed(Keyboard.Key.H)
                 || Engine.IsKeyPressed(Keyboard.Key.J)) OpenFriends();
        else if (Engine.IsKeyPressed(Keyboard.Key.Q)) { Shutdown(); Engine.Close(); }
    }

    /// <summary>Create reads its own keys and the mouse; its buttons share DispatchCreateButton.</summary>
    private void StepCreate()
    {
        // The fee cycles 0, 10, … 100 and then back to 0, since (100 + 10) % 110 = 0.
        if (PublicPlay && Engine.IsKeyPressed(Keyboard.Key.E)) _createEntryFee = (_createEntryFee + 10) % 110;
        if (Engine.IsKeyPressed(Keyboard.Key.Escape)) { Mode = BattlefieldMode.Browse; return; }
        if (_scenarios.Count > 0)
        {
            if (Engine.IsKeyPressed(Keyboard.Key.Left)) _createScenarioIndex = (_createScenarioIndex + _scenarios.Count - 1) % _scenarios.Count;
            if (Engine.IsKeyPressed(Keyboard.Key.Right)) _createScenarioIndex = (_createScenarioIndex + 1) % _scenarios.Count;
        }
        // Number row and numpad keys 1–4 toggle chips by offset from Num1 and Numpad1.
        for (var i = 0; i < _chips.Length; i++)
            if (Engine.IsKeyPressed(Keyboard.Key.Num1 + i) || Engine.IsKeyPressed(Keyboard.Key.Numpad1 + i))
                _chips[i] = (SeatPlanChip)(((int)_chips[i] + 1) % 3);
        // Class and difficulty of every Bot seat. Choices, not a slider -- the trigger cannot say
        // "insane", and an open difficulty string would let the host invent one and print noise.
        if (!PublicPlay && Engine.IsKeyPressed(Keyboard.Key.B)) CycleSelectedBot(_chipClass, ClassChoices.Length);
        if (!PublicPlay && Engine.IsKeyPressed(Keyboard.Key.V)) CycleSelectedBot(_chipDifficulty, DifficultyChoices.Length);
        if (Engine.IsKeyPressed(Keyboard.Key.Equal) || Engine.IsKeyPressed(Keyboard.Key.Add))
            _createPot = PublicPlay ? Math.Min(1000, _createPot + PotStep) : _createPot + PotStep;
        if (Engine.IsKeyPressed(Keyboard.Key.Hyphen) || Engine.IsKeyPressed(Keyboard.Key.Subtract))
            _createPot = Math.Max(0, _createPot - PotStep);
        if (Engine.IsMouseButtonPressed(Mouse.Button.Left) && Screen is { } mouseScreen)
        {
            var mouse = Engine.MouseUiPosition;
            foreach (var (id, bounds) in mouseScreen.ButtonHits) if (bounds.Contains(mouse.X, mouse.Y)) { DispatchCreateButton(id); return; }
        }
        if (Engine.IsKeyPressed(Keyboard.Key.N))
        { StartTextEntry(TextTarget.RoomName, _createName); return; }
        if (Engine.IsKeyPressed(Keyboard.Key.Enter)) SendCreate();
    }

    private void DispatchCreateButton(string id)
    {
        if (id == "host-role") { DispatchButton(id); return; }
        // "chip-N" buttons toggle slot N. Ids that do not parse, or give a slot outside 0–3, fall
        // through to the switch, which ignores them.
        if (id.StartsWith("chip-", StringComparison.Ordinal) && int.TryParse(id["chip-".Length..], out var slot) && slot is >= 0 and < 4) { _chips[slot] = (SeatPlanChip)(((int)_chips[slot] + 1) % 3); return; }
        switch (id)
        {
            case "create-scenario-prev": if (_scenarios.Count > 0) _createScenarioIndex = (_createScenarioIndex + _scenarios.Count - 1) % _scenarios.Count; break;
            case "create-scenario-next": if (_scenarios.Count > 0) _createScenarioIndex = (_createScenarioIndex + 1) % _scenarios.Count; break;
            case "create-pot-minus": _createPot = Math.Max(0, _createPot - PotStep); break;
            case "create-pot-plus": _createPot = PublicPlay ? Math.Min(1000, _createPot + PotStep) : _createPot + PotStep; break;
            case "create-entry": _createEntryFee = (_createEntryFee + 10) % 110; break;
            case "create-name-edit": StartTextEntry(TextTarget.RoomName, _createName); break;
            case "create-submit": SendCreate(); break;
            case "create-cancel": Mode = BattlefieldMode.Browse; break;
        }
    }

    /// <summary>
    /// Returns true only when a match launch has started and the director is shut down. A refusal
    /// sends the user back to Create with its own error.
    /// </summary>
    private bool StepJoining()
    {
        // Named refusals are accepted outcomes, not request failures. Returning to the same form lets people fix a bad name, host, password, or scenario without restarting the battlefield.
        if (_client.LastRefusal.Count > 0) { _pendingRoomId = null; JoiningStatus = string.Empty; Mode = BattlefieldMode.Create; return false; }
        // The created room is consumed so later frames do not process it again. A room that is
        // server-owned or already has a port is joined at once, as master in public play and
        // otherwise with the chosen host role.
        if (_client.CreatedRoom is { } made)
        {
            _pendingOwnerGrant = _client.CreatedOwnerGrant;
            _client.ConsumeCreatedRoom();
            if (made.ServerOwned || made.Port > 0)
            { JoinRoom(made, PublicPlay ? "master" : HostRole, _pendingOwnerGrant); return true; }
            _pendingRoomId = made.RoomId;
            JoiningStatus = Loc.T("joining.granted");
            return false;
        }
        // Experimental rooms report their process port through the normal fresh listing. Keep joining until that row appears; a dead row means the process died before its port opened.
        if (_pendingRoomId is { } roomId)
        {
            var room = _client.Rooms.FirstOrDefault(row => row.RoomId == roomId);
            // A row is joinable once it is server-owned or has a port, as long as its state is not
            // "dead".
            if (room is { ServerOwned: true } or { Port: > 0 } && room.State != "dead") { _pendingRoomId = null; JoinRoom(room, PublicPlay ? "master" : HostRole, _pendingOwnerGrant); return true; }
            if (room is { State: "dead" })
            {
                _pendingRoomId = null;
                BrowseError = Loc.T("error.roomDied");
                Log.Warn($"Room {roomId} was reported dead before it opened; the host's log has the reason.");
                Mode = BattlefieldMode.Browse;
            }
        }
        return false;
    }

    private void StepLoginPanel()
    {
        // Escape abandons sign-in and closes the panel. Unless a sign-in is in progress, the
        // sign-in key opens a fresh code field.
        if (Engine.IsKeyPressed(Keyboard.Key.Escape)) { _accounts.CancelSignIn(); LoginOpen = false; return; }
        if (Account.Phase != AccountPhase.SigningIn && Engine.IsKeyPressed(ControlLegend.SignIn.Keys[0]))
            StartTextEntry(TextTarget.LoginCode, string.Empty);
    }

    /// <summary>Settings row edits use current focus and choose the same action for buttons and keyboard.</summary>
    private void StepSettings()
    {
        if (Engine.IsKeyPressed(Keyboard.Key.Tab)) Screen?.MoveUiFocus(Engine.IsKeyDown(Keyboard.Key.LShift) ? -1 : 1);
        // Space acts here only when the focused control is the back button.
        if (Engine.IsKeyPressed(Keyboard.Key.Space) && Screen?.FocusedUiAction is "settings-back") { Mode = _settingsReturnMode; return; }
        if (Engine.IsKeyPressed(Keyboard.Key.Escape)) { Mode = _settingsReturnMode; return; }
        if (Engine.IsKeyPressed(Keyboard.Key.Up) && _settingsRow > 0) _settingsRow--;
        if (Engine.IsKeyPressed(Keyboard.Key.Down) && _settingsRow < SettingsRows.Length - 1) _settingsRow++;
        var left = Engine.IsKeyPressed(Keyboard.Key.Left);
        var right = Engine.IsKeyPressed(Keyboard.Key.Right);
        // Right steps +1 and Left steps −1; if both are pressed, right wins.
        if (left || right) AdjustSetting(SettingsRows[_settingsRow], right ? 1 : -1);
        if (Engine.IsMouseButtonPressed(Mouse.Button.Left) && Screen is { } mouseScreen)
        {
            var mouse = Engine.MouseUiPosition;
            foreach (var (id, bounds) in mouseScreen.ButtonHits)
                if (bounds.Contains(mouse.X, mouse.Y))
                {
                    if (id == "settings-back") { Mode = _settingsReturnMode; return; }
                    // The first click on a row selects it. A second click on the already-selected
                    // row activates it.
                    if (id.StartsWith("settings-row-", StringComparison.Ordinal) && int.TryParse(id["settings-row-".Length..], out var row)
                        && row >= 0 && row < SettingsRows.Length)
                    {
                        if (_settingsRow == row) ActivateSettingsRow();
                        else _settingsRow = row;
                    }
                    return;
                }
        }
        if (Engine.IsKeyPressed(Keyboard.Key.Enter)) ActivateSettingsRow();
    }

    /// <summary>Text rows edit the stored client default; the other rows are already-known option lists.</summary>
    private void ActivateSettingsRow()
    {
        switch (SettingsRows[_settingsRow])
        {
            // Only guest identities can edit their name. For other identities DisplayName falls to
            // the default arm, and AdjustSetting ignores that row.
            case SettingsRow.DisplayName when Account.Identity.Kind == "guest":
                StartTextEntry(TextTarget.GuestName, Account.Identity.DisplayName);
                break;
            case SettingsRow.Address:
                StartTextEntry(TextTarget.DirectoryAddress, DirectoryAddress);
                break;
            default:
                AdjustSetting(SettingsRows[_settingsRow], 1);
                break;
        }
    }

    /// <summary>
    /// Each row builds a new settings record with "with", applies live effects such as language or
    /// keyboard layout, and then saves. DisplayName and Address reach the default arm and return
    /// without saving or changing the notice.
    /// </summary>
    private void AdjustSetting(SettingsRow row, int direction)
    {
        var notice = "settings.saved";
        switch (row)
        {
            case SettingsRow.WindowSize:
            {
                var index = _settings.NearestPresetIndex();
                // Steps from the nearest preset and wraps. With 3 presets, index 2 stepping +1
                // becomes 0.
                index = (index + direction + ClientSettings.ResolutionPresets.Length) % ClientSettings.ResolutionPresets.Length;
                var (width, height) = ClientSettings.ResolutionPresets[index];
                _settings = _settings with { WindowWidth = width, WindowHeight = height };
                notice = "settings.saved.window";
                break;
            }
            case SettingsRow.Fullscreen:
                _settings = _settings with { Fullscreen = !_settings.Fullscreen };
                notice = "settings.saved.window";
                break;
            case SettingsRow.Language:
            {
                // "auto" is a choice of its own: empty restores the system language.
                var options = new List<string?> { null };
                options.AddRange(GameLanguages.All.Select(language => language.Tag));
                var values = options.ToArray();
                // A stored tag not found in the list gives IndexOf −1. Stepping +1 from it lands
                // on index 0 (auto), and stepping −1 lands on the second-to-last entry.
                var index = (Array.IndexOf(values, _settings.Language) + direction + values.Length) % values.Length;
                _settings = _settings with { Language = values[index] };
                Loc.SetLanguage(_settings.Language);
                break;
            }
            case SettingsRow.MovementKeys:
            {
                // The first entry, null, is the automatic layout; the other two are fixed layouts.
                var values = new[] { null, "wasd", "zqsd" };
                var index = (Array.IndexOf(values, _settings.MovementKeys) + direction + values.Length) % values.Length;
                _settings = _settings with { MovementKeys = values[index] };
                KeyboardLayout.Use(_settings.MovementKeys);
                break;
            }
            default:
                return;
        }
        var saved = ClientSettingsStore.TrySave(_settingsPath, _settings);
        // On success the notice shows the row's saved text; otherwise it shows the save error, and
        // the error flag is set.
        _settingsNotice = saved ?? Loc.T(notice);
        SettingsNoticeIsError = saved is not null;
    }

    private void ReconnectDirectory(string address)
    {
        // A bad address only sets an error notice; the current connection stays as it is.
        if (!CoopServerAddress.TryParse(address, _directoryPort, out var parsed, out var error))
        {
            _settingsNotice = error;
            SettingsNoticeIsError = true;
            return;
        }
        _client.Dispose();
        _directoryHost = parsed.Host;
        _directoryPort = parsed.Port;
        _friendsAddress = parsed.ToString();
        ConnectDirectory(false);
        // Selection and listing state are reset so rows from the old server do not remain
        // selected, and the first listing is requested at once.
        _selected = 0; _seenListingVersion = -1; _nextListingUtc = DateTime.MinValue;
        BrowseError = null;
        // ConnectDirectory(false) has just made the client LAN, so DirectoryAddress saves as
        // host:port.
        _settings = _settings with { Directory = DirectoryAddress };
        var saved = ClientSettingsStore.TrySave(_settingsPath, _settings);
        _settingsNotice = saved ?? Loc.T("settings.connectingTo", ("address", DirectoryAddress));
        SettingsNoticeIsError = saved is not null;
        Log.Info($"Battlefield directory changed to {DirectoryAddress}.");
    }

    /// <summary>Keys for the open text field; typed characters arrive through OnTextEntered.</summary>
    private void StepTextEntry()
    {
        // While editing the friends address, clicking any other button commits the typed text
        // first. Clicking Connect therefore uses what was typed.
        if (_textTarget == TextTarget.FriendsAddress && Engine.IsMouseButtonPressed(Mouse.Button.Left) && Screen is { } textScreen)
        {
            var mouse = Engine.MouseUiPosition;
            foreach (var (id, bounds) in textScreen.ButtonHits)
                if (id is not "friends-address" && bounds.Contains(mouse.X, mouse.Y))
                {
                    _friendsAddress = _textBuffer.Trim();
                    EndTextEntry();
                    DispatchButton(id);
                    return;
                }
        }
        // Control-A selects the whole text, so the next typed character or Backspace replaces it.
        if ((Engine.IsKeyDown(Keyboard.Key.LControl) || Engine.IsKeyDown(Keyboard.Key.RControl)) && Engine.IsKeyPressed(Keyboard.Key.A)) _replaceTextOnInput = true;
        if (Engine.IsKeyPressed(Keyboard.Key.Enter))
        {
            // Submit consumes the accepted text once.
            var target = _textTarget; var value = _textBuffer.Trim(); EndTextEntry();
            switch (target)
            {
                case TextTarget.RoomName: _createName = value; break;
                case TextTarget.GuestName: _accounts.RenameGuest(value); break;
                // Empty login codes and addresses are ignored. Room and guest names accept an
                // empty value.
                case TextTarget.LoginCode when value.Length > 0: _accounts.BeginSignIn(value); break;
                case TextTarget.DirectoryAddress when value.Length > 0: ReconnectDirectory(value); break;
                case TextTarget.FriendsAddress:
                    _friendsAddress = value;
                    ConnectFriends();
                    break;
            }
        }
        else if (Engine.IsKeyPressed(Keyboard.Key.Escape))
        {
            // Escape discards the text. For the login code it also closes the panel.
            var loginCode = _textTarget == TextTarget.LoginCode;
            EndTextEntry();
            if (loginCode) LoginOpen = false;
        }
    }

    private void StartTextEntry(TextTarget target, string seed)
    {
        _textTarget = target; _textBuffer = seed;
        // Addresses replace the prefilled value on the first edit; other fields append to it.
        _replaceTextOnInput = target is TextTarget.DirectoryAddress or TextTarget.FriendsAddress;
        // The window event is attached only once while any field is open.
        if (!_textSubscribed) { Engine.Window.TextEntered += OnTextEntered; _textSubscribed = true; }
    }

    private void EndTextEntry()
    {
        _textTarget = TextTarget.None; _textBuffer = string.Empty;
        if (_textSubscribed) { Engine.Window.TextEntered -= OnTextEntered; _textSubscribed = false; }
    }

    private void OnTextEntered(object? sender, TextEventArgs e)
    {
        // While the legend is open, typed text is not written into the field.
        if ((Legend is { IsOpen: true }) || TextEntryActive == false || e.Unicode.Length == 0) return;
        var c = e.Unicode[0];
        if (c == '\b')
        {
            // The first deletion after the seeded selection clears the whole value.
            if (_replaceTextOnInput) _textBuffer = string.Empty;
            else if (_textBuffer.Length > 0) _textBuffer = _textBuffer[..^1];
            _replaceTextOnInput = false;
            return;
        }
        // Other control characters, such as Enter or Tab, are never inserted.
        if (char.IsControl(c)) return;
        // A character is the first edit after selecting text; replace the selection, then accept this character normally.
        if (_replaceTextOnInput) { _textBuffer = string.Empty; _replaceTextOnInput = false; }
        // Caps per field. A character that would exceed the cap is dropped, so a 32-character room
        // name ignores a 33rd.
        var max = _textTarget switch
        {
            TextTarget.RoomName => 32,
            TextTarget.LoginCode => 16,
            TextTarget.DirectoryAddress or TextTarget.FriendsAddress => 300,
            _ => 24
        };
        if (_textBuffer.Length < max) _textBuffer += c;
    }

    private void JoinSelected(string role)
    {
        var rows = _client.Rooms;
        // Does nothing when the list is empty or the selection is stale.
        if (rows.Count == 0 || _selected >= rows.Count) return;
        var room = rows[_selected];
        // The matching block check returns a reason string, which is shown instead of joining.
        var blocked = role == "master" ? BattlefieldActions.MasterJoinBlock(room) : BattlefieldActions.ChallengerJoinBlock(room);
        if (blocked != null) BrowseError = blocked;
        else JoinRoom(room, role);
    }

    private void JoinRoom(RoomDescriptor room, string role, string? ownerGrant = null)
    {
        // Public challenger joins with an entry fee need confirmation first. Other public joins go
        // straight to admission.
        if (_client is PublicRoomDirectory directory)
        {
            if (role == "challenger" && room.EntryFee > 0)
            {
                PublicConfirmation = Loc.T("admission.join", ("room", room.RoomName),
                    ("environment", _accounts.Environment), ("fee", room.EntryFee));
                _confirmPublic = () => BeginPublicAdmission(directory, room, role);
                Mode = BattlefieldMode.Admission;
            }
            else BeginPublicAdmission(directory, room, role);
            return;
        }
        // The one-shot identity is used for this join only.
        var me = _oneShot ?? Account.Identity;
        _oneShot = null;
        // A class is sent only for challengers; masters get an empty class id.
        _rooms.Pending = new()
        {
            LanOwnerGrant = ownerGrant,
            Host = _client.Host, Port = room.Port, Role = role,
            Name = me.DisplayName, ClassId = role == "challenger" ? ChosenClass : string.Empty,
            TalnodorUserId = me.TalnodorUserId, IdentityKind = me.Kind,
            Interactive = true, ReturnToBattlefield = true
        };
        Log.Info($"Joining '{room.RoomName}' ({room.ScenarioName}) at {_client.Host}:{room.Port} as {role}.");
        _pendingOwnerGrant = null;
        // The directory and text input are released before the match room loads.
        Shutdown();
        Engine.LoadRoom("match");
    }

    /// <summary>Gathers the selected role and arena into one local campaign launch plan.</summary>
    private void PlayLocally(bool guidedLearning = false)
    {
        // Guided learning needs an installed arena named "proving-ground", matched
        // case-insensitively. If there is none, the name is null and the error key is shown.
        var name = guidedLearning ? _scenarios.FirstOrDefault(value =>
            string.Equals(value, "proving-ground", StringComparison.OrdinalIgnoreCase)) : LocalScenarioName;
        if (name is null) { BrowseError = Loc.T("error.learnMissing"); return; }
        // Loads fresh rather than from the metadata cache, so a failure logs its current code,
        // detail and recovery text.
        var load = ScenarioLoader.TryLoadByName(name);
        if (load.Scenario is null)
        {
            BrowseError = Loc.T("error.scenarioLoad");
            Log.Warn($"Local scenario '{name}' failed to load: {load.ErrorCode}: {load.TechnicalDetail} ({load.RecoveryText})");
            return;
        }
        var role = guidedLearning ? "challenger" : LocalRole;
        _rooms.Pending = new()
        {
            Scenario = LocalSeatPlan.Create(role).ConfigureBots(load.Scenario, guidedLearning ? null : LocalBotCount),
            Role = role, ClassId = role == "challenger" ? ChosenClass : string.Empty,
            Name = Account.Identity.DisplayName, Interactive = true,
            GuidedLearning = guidedLearning, Pacing = guidedLearning ? LocalPacingMode.ReadyBetweenWaves : SoloPacing,
            ReturnToBattlefield = true
        };
        Shutdown(); _rooms.BrowseRequested = false; Engine.LoadRoom("match");
    }
    private void CancelPendingHost()
    {
        if (_hosting is null) return;
        _rooms.LocalHost.Stop();
        _hosting = null;
    }
    private void ConnectDirectory(bool publicRooms)
    {
        // Public browsing stops early when the account service reports a platform problem, and the
        // current client is left untouched.
        if (publicRooms && _accounts.PlatformProblem is { } problem) { BrowseError = problem; return; }
        _client.Dispose();
        // Public admission is a platform relay ticket and cannot be answered by a LAN room server.
        _client = publicRooms ? new PublicRoomDirectory(_accounts)
            : new RoomDirectoryClient(_directoryHost, _directoryPort) { ExpectedSimCoreToken = MatchSimulation.SimCoreToken };
        // The chosen directory and public flag are stored on _rooms, and the constructor reads
        // BrowsePublic to reconnect on return.
        _rooms.SelectedDirectory = (_directoryHost, _directoryPort);
        _rooms.BrowsePublic = publicRooms;
        _rooms.BrowseRequested = true;
        _client.Connect();
        _nextListingUtc = DateTime.MinValue; BrowseError = null;
    }
    private void SendCreate(bool confirmed = false)
    {
        CreateError = null;
        // A public room with a nonzero pot or fee first goes through the admission dialog.
        // Confirming calls back with confirmed = true, which skips this branch.
        if (PublicPlay && !confirmed && (_createPot > 0 || _createEntryFee > 0))
        {
            PublicConfirmation = Loc.T("admission.create", ("environment", _accounts.Environment),
                ("pot", _createPot), ("fee", _createEntryFee));
            _confirmPublic = () => SendCreate(true);
            Mode = BattlefieldMode.Admission;
            return;
        }
        var blocked = BattlefieldActions.CreateBlock(_client.Phase);
        if (blocked != null) { CreateError = Loc.T("error.connectThenCreate", ("reason", blocked), ("key", ControlLegend.Refresh.Chord)); return; }
        if (_scenarios.Count == 0) { CreateError = Loc.T("block.noArenas"); return; }
        var seats = BuildSeats();
        // An empty seat string skips validation; any other string must parse as a seat plan.
        if (seats.Length > 0 && !RoomSeatPlan.TryParse(seats, out _, out var seatError)) { CreateError = seatError; return; }
        var request = new RoomCreateSpec
        {
            OwnerRole = !PublicPlay && _client.SupportsLanOwnerControl ? HostRole : string.Empty,
            RoomName = _createName.Trim(), ScenarioName = CreateScenarioName,
            Seats = seats, Pot = _createPot, EntryFee = _createEntryFee
        };
        if (!PublicPlay && HostRole == "challenger" && !_client.SupportsLanOwnerControl)
        { CreateError = Loc.T("error.masterOnly"); return; }
        // A game-owned host can join as master, so challenger-host LAN campaigns need an open remote seat.
        if (!PublicPlay && HostRole == "challenger" && !seats.Split(',').Any(s => s.Trim() == "open"))
        { CreateError = Loc.T("error.keepOpenSeat"); return; }
        // CreateRoom returns false when the request could not be sent. Otherwise the screen waits
        // in Joining.
        if (!_client.CreateRoom(request)) { CreateError = Loc.T("error.createNotConnected"); return; }
        JoiningStatus = Loc.T("joining.asking");
        Mode = BattlefieldMode.Joining;
    }

    private void ConfirmPublic()
    {
        // The action is cleared and Mode set to Browse before invoking, so the action can move to
        // Joining or Admission itself without being run twice.
        var action = _confirmPublic; _confirmPublic = null;
        Mode = BattlefieldMode.Browse;
        action?.Invoke();
    }

    private void BeginPublicAdmission(PublicRoomDirectory directory, RoomDescriptor room, string role)
    {
        _client.ClearRefusal();
        // Platform room ids must parse as a Guid; anything else is refused before any request.
        if (!Guid.TryParse(room.RoomId, out var roomId))
        {
            BrowseError = Loc.T("error.admissionRefused");
            Log.Warn($"Public room '{room.RoomName}' carries an unusable id; admission was not attempted.");
            Mode = BattlefieldMode.Browse;
            return;
        }
        JoiningStatus = Loc.T("joining.reserving");
        _admittingPublicRoom = roomId;
        Mode = BattlefieldMode.Joining;
        // The prefix increment gives this attempt the new generation, which cancels interest in
        // any earlier one.
        _ = AdmitPublicAsync(directory, room, role, ++_publicGeneration);
    }

    /// <summary>
    /// Asks the platform for an admission ticket and launches the match with it on the main thread.
    /// </summary>
    private async Task AdmitPublicAsync(PublicRoomDirectory directory, RoomDescriptor room, string role, int generation)
    {
        try
        {
            // The await may resume off the frame loop, so every state change below goes through
            // Post.
            var admitted = await directory.AdmitAsync(room, role, true, _publicStop.Token);
            _publicDispatcher.Post(() =>
            {
                // Results for a shut-down director or a superseded attempt are dropped.
                if (_shutDown || generation != _publicGeneration) return;
                if (admitted.Value is not { } ticket)
                {
                    // A platform error message is used as the text when present; otherwise a
                    // generic refusal key.
                    BrowseError = admitted.Error?.Message is { Length: > 0 } problem ? Loc.Template(problem) : Loc.T("error.admissionRefused");
                    Mode = BattlefieldMode.Browse;
                    return;
                }
                var me = _accounts.Snapshot.Identity;
                _admittingPublicRoom = null;
                _rooms.Pending = new MatchLaunchPlan
                {
                    Host = ticket.RelayUri.Host, Port = ticket.RelayUri.Port,
                    Role = role, Name = me.DisplayName, TalnodorUserId = me.TalnodorUserId,
                    IdentityKind = "user", PublicAdmission = ticket,
                    PublicClient = _accounts.Matches, Interactive = true,
                    ReturnToBattlefield = true
                };
                Shutdown();
                Engine.LoadRoom("match");
            });
        }
        catch (OperationCanceledException) when (_publicStop.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.Warn($"Public admission failed: {ex.GetType().Name}: {ex.Message}");
            _publicDispatcher.Post(() =>
            {
                if (_shutDown || generation != _publicGeneration) return;
                _admittingPublicRoom = null;
                BrowseError = Loc.T("error.admissionFailed"); Mode = BattlefieldMode.Browse;
            });
        }
    }
    /// <summary>Cycle the chosen value on every slot that already plays the bot.</summary>
    private void CycleSelectedBot(int[] choices, int length)
    {
        // Only slots set to Bot advance. With 4 difficulty choices, index 3 wraps to 0.
        for (var i = 0; i < _chips.Length; i++) if (_chips[i] == SeatPlanChip.Bot) choices[i] = (choices[i] + 1) % length;
    }

    internal string ChipClass(int slot) => ClassChoices[_chipClass[slot]];
    internal string ChipDifficulty(int slot) => DifficultyChoices[_chipDifficulty[slot]];

    /// <summary>
    /// Absent chips add nothing. Open, Bot(Mage, hard), Absent and Bot(empty, empty) give
    /// "open,bot:Mage:hard,bot". A bot with a difficulty but no class keeps an empty class field,
    /// as in "bot::normal".
    /// </summary>
    private string BuildSeats()
    {
        var parts = new List<string>();
        for (var i = 0; i < _chips.Length; i++)
        {
            switch (_chips[i])
            {
                case SeatPlanChip.Open: parts.Add("open"); break;
                case SeatPlanChip.Bot:
                    var cls = ChipClass(i);
                    var diff = ChipDifficulty(i);
                    parts.Add(diff.Length > 0 ? "bot:" + cls + ":" + diff : cls.Length > 0 ? "bot:" + cls : "bot");
                    break;
            }
        }
        return string.Join(",", parts);
    }
}
