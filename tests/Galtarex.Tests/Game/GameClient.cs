using System.Runtime.InteropServices;
using Client = global::Galtarex.Game;

namespace Galtarex.Tests.ClientJobs;

/// <summary>
/// The client's windows share TalvoVia's static game and the config file beside the binaries, so these tests run
/// alone, after the parallel ones (under <c>xvfb-run -a</c>).
/// </summary>
[CollectionDefinition("GameClient", DisableParallelization = true)]
public sealed class GameClientCollection;

/// <summary>Runs the client's own Program and plays a script against its window through the X server's input.</summary>
internal static class GameClient
{
    /// <summary>
    /// Runs <c>Program.Main</c> on this thread; <paramref name="script"/> runs after every frame on the game's thread,
    /// counting frames from the first one it sees.
    /// </summary>
    public static int Run(string[] args, Action<int, TalvoVia.Game>? script = null)
    {
        var previous = TalvoVia.Game.ActiveGame;
        using var done = new CancellationTokenSource();
        var watcher = script is null ? Task.CompletedTask : Task.Run(async () =>
        {
            while (!done.IsCancellationRequested)
            {
                if (TalvoVia.Game.ActiveGame is { } game && game != previous)
                {
                    var frame = 0;
                    game.FrameCompleted += () => script(++frame, game);
                    return;
                }
                await Task.Delay(2);
            }
        });
        try
        {
            return Client.Program.Main(args);
        }
        finally
        {
            done.Cancel();
            watcher.Wait();
            // A key still held when the game quit would auto-repeat into the next run.
            foreach (var key in Held.ToArray()) Key(key, false);
        }
    }

    /// <summary>Puts the pointer on a window pixel (the window stands centred on the screen); focus follows it.</summary>
    public static void Point(TalvoVia.Game game, int x, int y)
    {
        var window = game.Window!;
        var left = (int)(SFML.Window.VideoMode.DesktopMode.Width - window.Size.X) / 2;
        var top = (int)(SFML.Window.VideoMode.DesktopMode.Height - window.Size.Y) / 2;
        X(display => XTestFakeMotionEvent(display, -1, left + x, top + y, UIntPtr.Zero));
    }

    /// <summary>A key by its X keysym ('s', 0xff54 Down ...), pressed or released as a keyboard would.</summary>
    public static void Key(uint keysym, bool press)
    {
        if (press) Held.Add(keysym); else Held.Remove(keysym);
        X(display => XTestFakeKeyEvent(display, XKeysymToKeycode(display, (UIntPtr)keysym), press ? 1 : 0, UIntPtr.Zero));
    }

    private static readonly HashSet<uint> Held = [];

    /// <summary>A mouse button (1 left, 3 right) pressed or released.</summary>
    public static void Button(uint button, bool press) =>
        X(display => XTestFakeButtonEvent(display, button, press ? 1 : 0, UIntPtr.Zero));

    public const uint Down = 0xff54, Right = 0xff53, Escape = 0xff1b, Return = 0xff0d;

    private static void X(Func<IntPtr, int> send)
    {
        IntPtr display = XOpenDisplay(null);
        Assert.NotEqual(IntPtr.Zero, display);
        send(display);
        XFlush(display);
        XCloseDisplay(display);
    }

    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string? name);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
    [DllImport("libX11.so.6")] private static extern int XFlush(IntPtr display);
    [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(IntPtr display, UIntPtr keysym);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, int isPress, UIntPtr delay);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeButtonEvent(IntPtr display, uint button, int isPress, UIntPtr delay);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, UIntPtr delay);
}
