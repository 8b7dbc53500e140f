/*
 * Opens a real SFML window, runs a data-defined room and checks the engine loop. The test writes
 * sprite, object and room JSON plus a red 16×16 PNG into a temp asset root, then loads the room.
 * Two Probe instances log their Loop and Draw calls. A Driver object acts on frame numbers: it
 * records Space key state each frame, fakes a press and a release through XTest, saves a
 * screenshot and asks the game to exit. The PNG is then decoded by hand to check pixels. The
 * Window collection keeps it from running alongside other window tests.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using SFML.Graphics;
using SFML.Window;
using TalvoVia;

namespace Galtarex.Tests.Engine;

/// <summary>Opens a real window (run under <c>xvfb-run -a</c>) over a small data-defined room.</summary>
[Collection("Window")]
public sealed class GameTests
{
    /// <summary>
    /// The window size, which the screenshot's dimensions must match.
    /// </summary>
    private const uint Width = 320, Height = 240;

    [Fact]
    public void RunsRoomFramesInDepthOrderWithKeyEdgesAndScreenshots()
    {
        // The current asset root is kept and restored after the run.
        string root = Directory.CreateTempSubdirectory("talvovia-game-").FullName, keptRoot = Assets.Root;
        Assets.Root = root;
        string shot = Path.Combine(root, "frame.png");
        var calls = new List<string>();
        var keys = new List<(int Frame, bool Pressed, bool Down)>();
        bool? saved = null;
        var registry = new ObjectRegistry();
        registry.Register("probe", context => new Probe(context.Sprite(), calls));
        // The driver scripts the run: a real X key press and release, a screenshot, the exit.
        registry.Register("driver", _ => new Driver(frame =>
        {
            // The driver reads key state through the running game instance.
            global::TalvoVia.Game game = global::TalvoVia.Game.ActiveGame!;
            // State is recorded before this frame's fake events are sent, so a press sent at frame
            // 3 shows up in a later frame.
            keys.Add((frame, game.IsKeyPressed(Keyboard.Key.Space), game.IsKeyDown(Keyboard.Key.Space)));
            if (frame == 3) FakeSpace(true);
            if (frame == 20) FakeSpace(false);
            if (frame == 25) saved = game.SaveScreenshot(shot);
            if (frame == 30) game.ExitAfter();
        }));
        WriteScene(root);

        // The room data is loaded from the asset root just written, with both object types
        // resolved through the registry.
        var game = new global::TalvoVia.Game(DataRoomData.Load(registry), Width, Height, "TalvoVia test");
        game.LoadRoom("arena");
        // The pointer goes to the desktop centre so keyboard focus lands on the window.
        FakePointer((int)VideoMode.DesktopMode.Width / 2, (int)VideoMode.DesktopMode.Height / 2);
        game.Run();
        Assets.Root = keptRoot;

        // Each frame loops, then draws, both in depth order (back 10, front -10), not creation order.
        Assert.Equal(["back.Loop", "front.Loop", "back.Draw", "front.Draw"], calls.Take(4));
        // The second frame repeats the first frame's four calls in the same order.
        Assert.Equal(calls.Take(4), calls.Skip(4).Take(4));
        // The press is an edge for exactly one frame; the key then stays down until released.
        Assert.Single(keys, k => k.Pressed);
        int pressed = keys.First(k => k.Pressed).Frame;
        // Every frame after the press, up to the release sent at frame 20, sees the key held.
        Assert.All(keys.Where(k => k.Frame > pressed && k.Frame <= 20), k => Assert.True(k.Down));
        Assert.False(keys[^1].Down);
        // The screenshot holds the drawn frame: the red block where the probe stands, black elsewhere.
        Assert.True(saved);
        var (width, height, rgba) = ReadPng(shot);
        Assert.Equal((Width, Height), ((uint)width, (uint)height));
        // (108, 58) lies inside the front probe's 16×16 block at (100, 50), which covers x 100–115
        // and y 50–65. Its byte offset is (58·320+108)·4 = 74672.
        Assert.Equal(new byte[] { 255, 0, 0 }, Pixel(rgba, width, 108, 58));
        // (300, 200) lies outside both blocks; the back one covers only x and y 10–25.
        Assert.Equal(new byte[] { 0, 0, 0 }, Pixel(rgba, width, 300, 200));
    }

    /// <summary>
    /// A DataObject that logs its instance id on each Loop and Draw and still draws its sprite.
    /// </summary>
    private sealed class Probe(SpriteAsset sprite, List<string> calls) : DataObject(sprite)
    {
        public override void Loop() => calls.Add($"{SceneInstanceId}.Loop");

        public override void Draw()
        {
            calls.Add($"{SceneInstanceId}.Draw");
            base.Draw();
        }
    }

    /// <summary>
    /// Counts its own Loop calls from 1 and passes each count to the scripted step.
    /// </summary>
    private sealed class Driver(Action<int> step) : GameObject
    {
        private int frame;

        public override void Loop() => step(++frame);
    }

    private static void WriteScene(string root)
    {
        string images = Path.Combine(root, Assets.ImagesFolderName), data = Path.Combine(root, Assets.DataFolderName);
        Directory.CreateDirectory(images);
        Directory.CreateDirectory(data);
        byte[] red = new byte[16 * 16 * 4];
        // Sets only red and alpha to 255 in each 4-byte pixel; green and blue stay 0.
        for (int i = 0; i < red.Length; i += 4) (red[i], red[i + 3]) = (255, 255);
        using (var image = new Image(16, 16, red)) Assert.True(image.SaveToFile(Path.Combine(images, "block.png")));
        File.WriteAllText(Path.Combine(data, "sprites.json"), """{ "sprites": [ { "id": "block", "file": "block.png" } ] }""");
        File.WriteAllText(Path.Combine(data, "objects.json"), """{ "objects": [ { "id": "probe", "sprite": "block" } ] }""");
        File.WriteAllText(Path.Combine(data, "rooms.json"), """
            { "rooms": [ { "name": "arena", "instances": [
                { "id": "front", "type": "probe", "x": 100, "y": 50, "depth": -10 },
                { "id": "back", "type": "probe", "x": 10, "y": 10, "depth": 10 },
                { "id": "driver", "type": "driver" } ] } ] }
            """);
    }

    /// <summary>
    /// Returns the R, G and B bytes at (x, y) and skips alpha.
    /// </summary>
    private static byte[] Pixel(byte[] rgba, int width, int x, int y) => rgba[((y * width + x) * 4)..((y * width + x) * 4 + 3)];

    /// <summary>Decodes an 8-bit RGB/RGBA PNG to RGBA.</summary>
    private static (int Width, int Height, byte[] Rgba) ReadPng(string path)
    {
        byte[] file = File.ReadAllBytes(path);
        // The file must start with the fixed 8-byte PNG signature.
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, file[..8]);
        int width = 0, height = 0, channels = 0;
        using var idat = new MemoryStream();
        for (int at = 8; at < file.Length;)
        {
            // Each chunk is a big-endian length, a 4-byte type, the data, and a 4-byte CRC, so the
            // next chunk starts 12 + length bytes on.
            int length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(at));
            string type = System.Text.Encoding.ASCII.GetString(file, at + 4, 4);
            var body = file.AsSpan(at + 8, length);
            if (type == "IHDR")
            {
                width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(body);
                height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(body[4..]);
                // Only 8-bit depth is accepted. Colour type 6 gives four channels; any other type
                // is read as three.
                Assert.Equal(8, body[8]);
                channels = body[9] == 6 ? 4 : 3;
            }
            // IDAT data may be split over several chunks and is joined before inflating.
            if (type == "IDAT") idat.Write(body);
            at += 12 + length;
        }
        idat.Position = 0;
        using var inflated = new MemoryStream();
        using (var zlib = new ZLibStream(idat, CompressionMode.Decompress)) zlib.CopyTo(inflated);
        byte[] raw = inflated.ToArray();
        int stride = width * channels;
        byte[] previous = new byte[stride], row = new byte[stride], rgba = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            // Each scanline starts with one filter byte, so row y begins at y·(stride+1); for 320
            // RGBA pixels that is y·1281.
            int filter = raw[y * (stride + 1)];
            for (int i = 0; i < stride; i++)
            {
                // a is the byte one pixel to the left, b the byte above, and c the byte
                // above-left. Each is 0 past the left edge, and b and c are 0 on the first row
                // because previous starts zeroed.
                int a = i >= channels ? row[i - channels] : 0, b = previous[i], c = i >= channels ? previous[i - channels] : 0;
                // The PNG filters: 1 Sub, 2 Up, 3 Average (integer halving), 4 Paeth, which picks
                // whichever of a, b, c is nearest a+b−c.
                int predictor = filter switch
                {
                    1 => a,
                    2 => b,
                    3 => (a + b) / 2,
                    4 => Math.Abs(b - c) <= Math.Abs(a - c) && Math.Abs(b - c) <= Math.Abs(a + b - 2 * c) ? (Math.Abs(a - c) <= Math.Abs(a + b - 2 * c) ? a : b) : (Math.Abs(a - c) <= Math.Abs(a + b - 2 * c) ? a : c),
                    _ => 0,
                };
                // The byte cast wraps the sum mod 256, as PNG unfiltering requires.
                row[i] = (byte)(raw[y * (stride + 1) + 1 + i] + predictor);
            }
            for (int x = 0; x < width; x++)
                for (int k = 0; k < 4; k++)
                    rgba[(y * width + x) * 4 + k] = k < channels ? row[x * channels + k] : (byte)255;
            (previous, row) = (row, previous);
        }
        return (width, height, rgba);
    }

    // A real key press through the X server's XTest extension, as a user's keyboard would send it.
    private static void FakeSpace(bool press)
    {
        IntPtr display = XOpenDisplay(null);
        Assert.NotEqual(IntPtr.Zero, display);
        // The space keysym is mapped to this server's keycode. isPress 1 presses and 0 releases,
        // and the flush sends the event at once.
        XTestFakeKeyEvent(display, XKeysymToKeycode(display, (UIntPtr)0x20), press ? 1 : 0, UIntPtr.Zero);
        XFlush(display);
        XCloseDisplay(display);
    }

    /// <summary>Puts the pointer at a screen point (the centred window's middle), so keyboard focus follows it there.</summary>
    private static void FakePointer(int x, int y)
    {
        IntPtr display = XOpenDisplay(null);
        Assert.NotEqual(IntPtr.Zero, display);
        // Moves the pointer to (x, y) on the current screen with no delay.
        XTestFakeMotionEvent(display, -1, x, y, UIntPtr.Zero);
        XFlush(display);
        XCloseDisplay(display);
    }

    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string? name);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
    [DllImport("libX11.so.6")] private static extern int XFlush(IntPtr display);
    [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(IntPtr display, UIntPtr keysym);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, int isPress, UIntPtr delay);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, UIntPtr delay);
}
