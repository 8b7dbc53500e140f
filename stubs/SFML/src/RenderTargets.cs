// Stand-in for SFML.Net's RenderWindow and RenderTexture (stubs/SFML), over CSFML 2.5's sfRenderWindow and
// sfRenderTexture, written from the callers. DispatchEvents turns CSFML's sfEvent into the window's events.
using System.Runtime.InteropServices;
using SFML.System;
using SFML.Window;

namespace SFML.Graphics;

public sealed class RenderWindow : ObjectBase, RenderTarget, INativeTarget
{
    public RenderWindow(VideoMode mode, string title, Styles style)
        : base(Check(sfRenderWindow_create(mode, title, (uint)style, IntPtr.Zero), "a render window"))
    {
    }

    public event EventHandler? Closed;
    public event EventHandler<SizeEventArgs>? Resized;
    public event EventHandler<TextEventArgs>? TextEntered;
    public event EventHandler<KeyEventArgs>? KeyPressed;
    public event EventHandler<KeyEventArgs>? KeyReleased;
    public event EventHandler<MouseWheelScrollEventArgs>? MouseWheelScrolled;
    public event EventHandler<MouseButtonEventArgs>? MouseButtonPressed;
    public event EventHandler<MouseButtonEventArgs>? MouseButtonReleased;
    public event EventHandler<MouseMoveEventArgs>? MouseMoved;

    public bool IsOpen => CPointer != IntPtr.Zero && sfRenderWindow_isOpen(CPointer) != 0;

    public Vector2u Size => sfRenderWindow_getSize(CPointer);

    public View DefaultView => View.CopyOf(sfRenderWindow_getDefaultView(CPointer));

    public View GetView() => View.CopyOf(sfRenderWindow_getView(CPointer));

    public void SetView(View view) => sfRenderWindow_setView(CPointer, view.CPointer);

    public void SetFramerateLimit(uint limit) => sfRenderWindow_setFramerateLimit(CPointer, limit);

    public Vector2f MapPixelToCoords(Vector2i point, View view) => sfRenderWindow_mapPixelToCoords(CPointer, point, view.CPointer);

    public void Clear(Color color) => sfRenderWindow_clear(CPointer, color);

    public void Display() => sfRenderWindow_display(CPointer);

    public void Close() => sfRenderWindow_close(CPointer);

    /// <summary>Polls every pending CSFML event and raises the matching event.</summary>
    public unsafe void DispatchEvents()
    {
        NativeEvent e;
        while (sfRenderWindow_pollEvent(CPointer, &e) != 0)
        {
            int* words = (int*)e.Bytes;
            // Only the event types handled below raise anything. Every other polled event is read
            // and dropped, such as focus changes, the mouse entering or leaving, and joystick,
            // touch and sensor events. SFML.Net's window declares and raises events for those too.
            switch (words[0])
            {
                case 0: Closed?.Invoke(this, EventArgs.Empty); break;
                case 1: Resized?.Invoke(this, new SizeEventArgs { Width = (uint)words[1], Height = (uint)words[2] }); break;
                case 4: TextEntered?.Invoke(this, new TextEventArgs { Unicode = char.ConvertFromUtf32(words[1]) }); break;
                // Only the key code is read from the event. SFML.Net also reports the Alt,
                // Control, Shift and System modifier states with each key event.
                case 5: KeyPressed?.Invoke(this, new KeyEventArgs { Code = (Keyboard.Key)words[1] }); break;
                case 6: KeyReleased?.Invoke(this, new KeyEventArgs { Code = (Keyboard.Key)words[1] }); break;
                case 8:
                    // The wheel identifier in words[1] is skipped, so only the delta and position
                    // reach the handler. SFML.Net also reports which wheel scrolled.
                    MouseWheelScrolled?.Invoke(this, new MouseWheelScrollEventArgs
                    {
                        Delta = *(float*)&words[2], X = words[3], Y = words[4],
                    });
                    break;
                case 9: MouseButtonPressed?.Invoke(this, Button(words)); break;
                case 10: MouseButtonReleased?.Invoke(this, Button(words)); break;
                case 11: MouseMoved?.Invoke(this, new MouseMoveEventArgs { X = words[1], Y = words[2] }); break;
            }
        }
    }

    public void Draw(Drawable drawable) => drawable.Draw(this, RenderStates.Default);
    public void Draw(Drawable drawable, RenderStates states) => drawable.Draw(this, states);
    public void Draw(Vertex[] vertices, PrimitiveType type) => TargetDraw.Vertices(this, vertices, type, RenderStates.Default);
    public void Draw(Vertex[] vertices, PrimitiveType type, RenderStates states) => TargetDraw.Vertices(this, vertices, type, states);
    public void Draw(Vertex[] vertices, uint start, uint count, PrimitiveType type)
        => TargetDraw.Vertices(this, vertices.AsSpan((int)start, (int)count), type, RenderStates.Default);
    public void Draw(Vertex[] vertices, uint start, uint count, PrimitiveType type, RenderStates states)
        => TargetDraw.Vertices(this, vertices.AsSpan((int)start, (int)count), type, states);

    void INativeTarget.DrawObject(DrawKind kind, IntPtr handle, ref RenderStates.Native states)
    {
        switch (kind)
        {
            case DrawKind.Sprite: sfRenderWindow_drawSprite(CPointer, handle, ref states); break;
            case DrawKind.Text: sfRenderWindow_drawText(CPointer, handle, ref states); break;
            case DrawKind.CircleShape: sfRenderWindow_drawCircleShape(CPointer, handle, ref states); break;
            case DrawKind.RectangleShape: sfRenderWindow_drawRectangleShape(CPointer, handle, ref states); break;
            case DrawKind.ConvexShape: sfRenderWindow_drawConvexShape(CPointer, handle, ref states); break;
        }
    }

    unsafe void INativeTarget.DrawPrimitives(Vertex* vertices, nuint count, PrimitiveType type, ref RenderStates.Native states)
        => sfRenderWindow_drawPrimitives(CPointer, vertices, count, type, ref states);

    protected override void Destroy(bool disposing)
    {
        // The native window is destroyed only through Dispose, and a window that is only finalized
        // frees nothing. SFML.Net destroys it either way.
        if (disposing) sfRenderWindow_destroy(CPointer);
    }

    private static unsafe MouseButtonEventArgs Button(int* words)
        => new() { Button = (Mouse.Button)words[1], X = words[2], Y = words[3] };

    /// <summary>Room for CSFML's sfEvent union (24 bytes in 2.5).</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct NativeEvent
    {
        public fixed byte Bytes[64];
    }

    [DllImport(Csfml.Graphics)] private static extern IntPtr sfRenderWindow_create(VideoMode mode, string title, uint style, IntPtr settings);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderWindow_destroy(IntPtr window);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderWindow_close(IntPtr window);
    [DllImport(Csfml.Graphics)] private static extern int sfRenderWindow_isOpen(IntPtr window);
    [DllImport(Csfml.Graphics)] private static extern unsafe int sfRenderWindow_pollEvent(IntPtr window, NativeEvent* e);
    [DllImport(Csfml.Graphics)] private static extern Vector2u sfRenderWindow_getSize(IntPtr window);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderWindow_setFramerateLimit(IntPtr window, uint limit);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderWindow_setView(IntPtr window, IntPtr view);
    [DllImport(Csfml.Graphics)] private static extern IntPtr sfRenderWindow_getView(IntPtr window);
    [DllImport(Csfml.Graphics)] private static extern IntPtr sfRenderWindow_getDefaultView(IntPtr window);
    [DllImport(Csfml.Graphics)] private static extern Vector2f sfRenderWindow_mapPixelToCoords(IntPtr window, Vector2i point, IntPtr view);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderWindow_clear(IntPtr window, Color color);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderWindow_display(IntPtr window);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderWindow_drawSprite(IntPtr window, IntPtr obj, ref RenderStates.Native states);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderWindow_drawText(IntPtr window, IntPtr obj, ref RenderStates.Native states);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderWindow_drawCircleShape(IntPtr window, IntPtr obj, ref RenderStates.Native states);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderWindow_drawRectangleShape(IntPtr window, IntPtr obj, ref RenderStates.Native states);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderWindow_drawConvexShape(IntPtr window, IntPtr obj, ref RenderStates.Native states);
    [DllImport(Csfml.Graphics)] private static extern unsafe void sfRenderWindow_drawPrimitives(IntPtr window, Vertex* vertices, nuint count, PrimitiveType type, ref RenderStates.Native states);
}

public sealed class RenderTexture : ObjectBase, RenderTarget, INativeTarget
{
    private readonly Texture texture;

    public RenderTexture(uint width, uint height) : base(Check(sfRenderTexture_create(width, height, 0), "a render texture"))
    {
        texture = new Texture(sfRenderTexture_getTexture(CPointer));
    }

    /// <summary>The texture drawn into; owned by the render texture.</summary>
    public Texture Texture => texture;

    public bool Smooth
    {
        get => texture.Smooth;
        set => sfRenderTexture_setSmooth(CPointer, value ? 1 : 0);
    }

    public void SetView(View view) => sfRenderTexture_setView(CPointer, view.CPointer);

    public void Clear(Color color) => sfRenderTexture_clear(CPointer, color);

    public void Display() => sfRenderTexture_display(CPointer);

    public void Draw(Drawable drawable) => drawable.Draw(this, RenderStates.Default);
    public void Draw(Drawable drawable, RenderStates states) => drawable.Draw(this, states);
    public void Draw(Vertex[] vertices, PrimitiveType type) => TargetDraw.Vertices(this, vertices, type, RenderStates.Default);
    public void Draw(Vertex[] vertices, PrimitiveType type, RenderStates states) => TargetDraw.Vertices(this, vertices, type, states);
    public void Draw(Vertex[] vertices, uint start, uint count, PrimitiveType type)
        => TargetDraw.Vertices(this, vertices.AsSpan((int)start, (int)count), type, RenderStates.Default);
    public void Draw(Vertex[] vertices, uint start, uint count, PrimitiveType type, RenderStates states)
        => TargetDraw.Vertices(this, vertices.AsSpan((int)start, (int)count), type, states);

    void INativeTarget.DrawObject(DrawKind kind, IntPtr handle, ref RenderStates.Native states)
    {
        switch (kind)
        {
            case DrawKind.Sprite: sfRenderTexture_drawSprite(CPointer, handle, ref states); break;
            case DrawKind.Text: sfRenderTexture_drawText(CPointer, handle, ref states); break;
            case DrawKind.CircleShape: sfRenderTexture_drawCircleShape(CPointer, handle, ref states); break;
            case DrawKind.RectangleShape: sfRenderTexture_drawRectangleShape(CPointer, handle, ref states); break;
            case DrawKind.ConvexShape: sfRenderTexture_drawConvexShape(CPointer, handle, ref states); break;
        }
    }

    unsafe void INativeTarget.DrawPrimitives(Vertex* vertices, nuint count, PrimitiveType type, ref RenderStates.Native states)
        => sfRenderTexture_drawPrimitives(CPointer, vertices, count, type, ref states);

    protected override void Destroy(bool disposing)
    {
        // As with the window, the native render texture is freed only through Dispose, not on
        // finalization, unlike SFML.Net.
        if (disposing) sfRenderTexture_destroy(CPointer);
    }

    [DllImport(Csfml.Graphics)] private static extern IntPtr sfRenderTexture_create(uint width, uint height, int depthBuffer);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderTexture_destroy(IntPtr texture);
    [DllImport(Csfml.Graphics)] private static extern IntPtr sfRenderTexture_getTexture(IntPtr texture);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderTexture_setSmooth(IntPtr texture, int smooth);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderTexture_setView(IntPtr texture, IntPtr view);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderTexture_clear(IntPtr texture, Color color);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderTexture_display(IntPtr texture);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderTexture_drawSprite(IntPtr texture, IntPtr obj, ref RenderStates.Native states);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderTexture_drawText(IntPtr texture, IntPtr obj, ref RenderStates.Native states);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderTexture_drawCircleShape(IntPtr texture, IntPtr obj, ref RenderStates.Native states);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderTexture_drawRectangleShape(IntPtr texture, IntPtr obj, ref RenderStates.Native states);
    [DllImport(Csfml.Graphics)] private static extern void sfRenderTexture_drawConvexShape(IntPtr texture, IntPtr obj, ref RenderStates.Native states);
    [DllImport(Csfml.Graphics)] private static extern unsafe void sfRenderTexture_drawPrimitives(IntPtr texture, Vertex* vertices, nuint count, PrimitiveType type, ref RenderStates.Native states);
}
