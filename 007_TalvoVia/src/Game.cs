using System.Diagnostics;
using SFML.Graphics;
using SFML.System;
using SFML.Window;

namespace TalvoVia;

/// <summary>
/// The running game: one window, one <see cref="RoomData"/> and its active room. Each frame reads the
/// window's events into input state, runs the instances' Loop in depth order, draws them (world view,
/// then the UI view for DrawGUI) and displays the frame.
/// </summary>
public class Game
{
    private readonly HashSet<Keyboard.Key> keysDown = [];
    private readonly HashSet<Keyboard.Key> keysPressed = [];
    private readonly HashSet<Mouse.Button> buttonsDown = [];
    private readonly HashSet<Mouse.Button> buttonsPressed = [];
    private readonly HashSet<Mouse.Button> buttonsReleased = [];
    private readonly List<string> screenshots = [];
    private readonly Stopwatch clock = new();
    private readonly View worldView = new();
    private readonly View uiView = new();
    private readonly UiScaleMode uiScaleMode;
    private readonly float uiLogicalWidth;
    private readonly float uiLogicalHeight;
    private UiViewMath.Layout uiLayout;
    private RenderTexture? sceneTexture;
    private string? pendingRoom;
    private bool inFrame;
    private bool closing;
    private float? exitAt;
    private string? exitScreenshot;

    /// <summary>Opens the window. <paramref name="uiScaleMode"/> and the logical UI size set how the UI
    /// view scales with the window (see <see cref="UiViewMath.Compute"/>).</summary>
    public Game(RoomData roomData, uint width, uint height, string title, bool fullscreen = false,
        UiScaleMode uiScaleMode = UiScaleMode.None, float uiLogicalWidth = 0f, float uiLogicalHeight = 0f)
    {
        RoomData = roomData ?? throw new ArgumentNullException(nameof(roomData));
        this.uiScaleMode = uiScaleMode;
        this.uiLogicalWidth = uiLogicalWidth;
        this.uiLogicalHeight = uiLogicalHeight;
        Window = new RenderWindow(new VideoMode(width, height), title, fullscreen ? Styles.Fullscreen : Styles.Default);
        Window.SetFramerateLimit(60);
        Window.Closed += (_, _) => Close();
        Window.Resized += (_, _) => LayoutUi();
        Window.KeyPressed += (_, e) => { if (keysDown.Add(e.Code)) keysPressed.Add(e.Code); };
        Window.KeyReleased += (_, e) => keysDown.Remove(e.Code);
        Window.MouseButtonPressed += (_, e) =>
        {
            MousePosition = new Vector2i(e.X, e.Y);
            if (buttonsDown.Add(e.Button)) buttonsPressed.Add(e.Button);
        };
        Window.MouseButtonReleased += (_, e) =>
        {
            MousePosition = new Vector2i(e.X, e.Y);
            if (buttonsDown.Remove(e.Button)) buttonsReleased.Add(e.Button);
        };
        Window.MouseMoved += (_, e) => MousePosition = new Vector2i(e.X, e.Y);
        Window.MouseWheelScrolled += (_, e) => WheelDelta += e.Delta;
        Target = Window;
        Camera = new Camera(new Vector2f(Window.Size.X, Window.Size.Y));
        LayoutUi();
        ActiveGame = this;
    }

    /// <summary>The game that runs; set when a game opens, cleared when it closes.</summary>
    public static Game? ActiveGame { get; private set; }

    public RoomData RoomData { get; }

    /// <summary>The loaded room (its instances and name); null before the first room loads.</summary>
    public RoomData? ActiveRoom => RoomData.RoomName is null ? null : RoomData;

    public RenderWindow? Window { get; private set; }

    /// <summary>Where Draw and DrawGUI currently draw: the window, or the scene texture of a post-process.</summary>
    public RenderTarget? Target { get; private set; }

    public Camera Camera { get; }

    /// <summary>The UI view's logical size and its scale against window pixels.</summary>
    public Vector2f UiSize => uiLayout.Size;
    public float UiScale => uiLayout.Scale;

    /// <summary>The mouse in window pixels.</summary>
    public Vector2i MousePosition { get; private set; }
    public Vector2f MouseUiPosition => UiViewMath.MapPixel(MousePosition, Window!.Size, uiLayout);
    public Vector2f MouseWorldPosition
    {
        get
        {
            Camera.Apply(worldView);
            return Window!.MapPixelToCoords(MousePosition, worldView);
        }
    }

    /// <summary>Wheel notches scrolled this frame (positive away from the user).</summary>
    public float WheelDelta { get; private set; }

    /// <summary>Seconds since the previous frame, and since the game started running.</summary>
    public float DeltaSeconds { get; private set; }
    public float ElapsedSeconds { get; private set; }

    /// <summary>When set, the world is drawn into a texture that this effect composites into the window.</summary>
    public Bloom? PostProcess { get; set; }

    public event Action? Closed;
    /// <summary>Raised with the new room's name when a room loads, before its instances are built.</summary>
    public event Action<string>? RoomChanged;
    /// <summary>Raised after each displayed frame.</summary>
    public event Action? FrameCompleted;
    /// <summary>Raised each frame before the instances draw.</summary>
    public event Action? BeforeSceneRender;

    /// <summary>True only in the frame the key went down.</summary>
    public bool IsKeyPressed(Keyboard.Key key) => keysPressed.Contains(key);
    public bool IsKeyDown(Keyboard.Key key) => keysDown.Contains(key);
    public bool IsMouseButtonPressed(Mouse.Button button) => buttonsPressed.Contains(button);
    public bool IsMouseButtonDown(Mouse.Button button) => buttonsDown.Contains(button);
    public bool IsMouseButtonReleased(Mouse.Button button) => buttonsReleased.Contains(button);

    /// <summary>Loads a room: at once outside a frame, otherwise after this frame's Loop.</summary>
    public void LoadRoom(string room)
    {
        if (!RoomData.GetRooms().Contains(room))
            throw new ArgumentException($"Room '{room}' is not one of {string.Join(", ", RoomData.GetRooms())}.", nameof(room));
        if (inFrame) pendingRoom = room;
        else EnterRoom(room);
    }

    /// <summary>Ends the game after the current frame.</summary>
    public void Close() => closing = true;

    /// <summary>Ends the game after the current frame.</summary>
    public void ExitAfter() => ExitAfter(0f);

    /// <summary>Ends the game once <paramref name="seconds"/> more have run.</summary>
    public void ExitAfter(float seconds) => exitAt = ElapsedSeconds + Math.Max(0f, seconds);

    /// <summary>Ends the game once <paramref name="seconds"/> more have run, saving that last frame to
    /// <paramref name="screenshotPath"/>.</summary>
    public void ExitAfter(float seconds, string screenshotPath)
    {
        ExitAfter(seconds);
        exitScreenshot = screenshotPath;
    }

    /// <summary>Saves the frame being drawn (the next one, outside a frame) as an image file (PNG by its
    /// extension). False when there is no open window.</summary>
    public bool SaveScreenshot(string path)
    {
        if (Window is null || !Window.IsOpen) return false;
        screenshots.Add(path);
        return true;
    }

    /// <summary>Runs frames until the game closes, then closes the window.</summary>
    public void Run()
    {
        clock.Start();
        while (!closing && Window!.IsOpen) Frame();
        Shutdown();
    }

    private void Frame()
    {
        inFrame = true;
        keysPressed.Clear();
        buttonsPressed.Clear();
        buttonsReleased.Clear();
        WheelDelta = 0f;
        Window!.DispatchEvents();

        float now = (float)clock.Elapsed.TotalSeconds;
        DeltaSeconds = now - ElapsedSeconds;
        ElapsedSeconds = now;
        Camera.Update(DeltaSeconds);

        // Instances added during Loop start next frame; a room change waits for the end of Loop.
        foreach (GameObject instance in RoomData.InstancesByDepth().ToArray())
            if (!instance.IsMarkedToBeDeleted && instance.IsActive) instance.Loop();
        if (pendingRoom is { } room)
        {
            pendingRoom = null;
            EnterRoom(room);
        }

        Render();
        bool exiting = closing || exitAt is { } at && ElapsedSeconds >= at;
        if (exiting && exitScreenshot is not null) screenshots.Add(exitScreenshot);
        foreach (string path in screenshots) Capture(path);
        screenshots.Clear();
        Window.Display();
        inFrame = false;
        FrameCompleted?.Invoke();
        if (exiting) closing = true;
    }

    private void Render()
    {
        RenderWindow window = Window!;
        IReadOnlyList<GameObject> instances = RoomData.InstancesByDepth();
        Camera.Apply(worldView);
        if (PostProcess is { } effect)
        {
            if (sceneTexture is null || sceneTexture.Texture.Size != window.Size)
            {
                sceneTexture?.Dispose();
                sceneTexture = new RenderTexture(window.Size.X, window.Size.Y);
            }
            sceneTexture.Clear(Color.Black);
            sceneTexture.SetView(worldView);
            Target = sceneTexture;
            DrawWorld(instances);
            sceneTexture.Display();
            window.Clear(Color.Black);
            Target = window;
            effect.Apply(window, sceneTexture.Texture);
        }
        else
        {
            window.Clear(Color.Black);
            window.SetView(worldView);
            Target = window;
            DrawWorld(instances);
        }

        uiView.Center = uiLayout.Center;
        uiView.Size = uiLayout.Size;
        uiView.Viewport = uiLayout.Viewport;
        window.SetView(uiView);
        foreach (GameObject instance in instances.ToArray())
            if (!instance.IsMarkedToBeDeleted && instance.Visible) instance.DrawGUI();
    }

    private void DrawWorld(IReadOnlyList<GameObject> instances)
    {
        BeforeSceneRender?.Invoke();
        foreach (GameObject instance in instances.ToArray())
            if (!instance.IsMarkedToBeDeleted && instance.Visible) instance.Draw();
    }

    private void Capture(string path)
    {
        RenderWindow window = Window!;
        using var texture = new Texture(window.Size.X, window.Size.Y);
        texture.Update(window);
        using Image image = texture.CopyToImage();
        if (!image.SaveToFile(path)) Log.Error($"Could not write the screenshot '{path}'.");
    }

    private void EnterRoom(string room)
    {
        RoomData.Enter(room, () => RoomChanged?.Invoke(room));
        Log.Info($"Room '{room}' loaded with {RoomData.Instances_SortedByCreation.Count} instances.");
    }

    private void LayoutUi() => uiLayout = UiViewMath.Compute(Window!.Size, uiLogicalWidth, uiLogicalHeight, uiScaleMode);

    private void Shutdown()
    {
        Window!.Close();
        Closed?.Invoke();
        sceneTexture?.Dispose();
        Window.Dispose();
        Window = null;
        Target = null;
        if (ActiveGame == this) ActiveGame = null;
    }
}
