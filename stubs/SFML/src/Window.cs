// Stand-in for SFML.Net's SFML.Window (stubs/SFML): keys, mouse buttons, video modes and the window event
// arguments, over CSFML 2.5, written from the callers.
using System.Runtime.InteropServices;

namespace SFML.Window;

public static class Keyboard
{
    /// <summary>CSFML 2.5's sfKeyCode values (Num0..Num9 and Numpad0..Numpad9 are consecutive).</summary>
    public enum Key
    {
        A = 0, B = 1, C = 2, D = 3, E = 4, F = 5, H = 7, J = 9, K = 10, L = 11, M = 12, N = 13, O = 14,
        P = 15, Q = 16, R = 17, S = 18, V = 21, W = 22, X = 23, Z = 25,
        Num0 = 26, Num1, Num2, Num3, Num4, Num5, Num6, Num7, Num8, Num9,
        Escape = 36, LControl = 37, LShift = 38, LAlt = 39, RControl = 41, RShift = 42, RAlt = 43,
        Equal = 55, Hyphen = 56, Space = 57, Enter = 58, Backspace = 59, Tab = 60, PageUp = 61, PageDown = 62,
        Home = 64, Add = 67, Subtract = 68, Left = 71, Right = 72, Up = 73, Down = 74,
        Numpad0 = 75, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1 = 85, F2 = 86, F3 = 87, F4 = 88, F5 = 89, F10 = 94,
        /// <summary>CSFML's deprecated alias of Backspace.</summary>
        BackSpace = Backspace,
        /// <summary>CSFML's deprecated alias of Enter.</summary>
        Return = Enter,
        /// <summary>CSFML 2.5 has no separate keypad Enter: it reports that key as Enter.</summary>
        NumpadEnter = Enter,
    }
}

public static class Mouse
{
    /// <summary>CSFML 2.5's sfMouseButton values.</summary>
    public enum Button
    {
        Left = 0,
        Right = 1,
        Middle = 2,
    }
}

/// <summary>CSFML's sfWindowStyle flags.</summary>
[Flags]
public enum Styles : uint
{
    Titlebar = 1,
    Resize = 2,
    Close = 4,
    Fullscreen = 8,
    Default = Titlebar | Resize | Close,
}

/// <summary>CSFML's sfVideoMode.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct VideoMode
{
    public uint Width;
    public uint Height;
    public uint BitsPerPixel;

    public VideoMode(uint width, uint height, uint bitsPerPixel = 32)
    {
        Width = width;
        Height = height;
        BitsPerPixel = bitsPerPixel;
    }

    /// <summary>The desktop's current mode.</summary>
    public static VideoMode DesktopMode => sfVideoMode_getDesktopMode();

    [DllImport(Csfml.Window)] private static extern VideoMode sfVideoMode_getDesktopMode();
}

public sealed class TextEventArgs : EventArgs
{
    /// <summary>The entered character.</summary>
    public string Unicode = "";
}

public sealed class KeyEventArgs : EventArgs
{
    public Keyboard.Key Code;
}

public sealed class MouseButtonEventArgs : EventArgs
{
    public Mouse.Button Button;
    public int X;
    public int Y;
}

public sealed class MouseMoveEventArgs : EventArgs
{
    public int X;
    public int Y;
}

public sealed class MouseWheelScrollEventArgs : EventArgs
{
    public float Delta;
    public int X;
    public int Y;
}

public sealed class SizeEventArgs : EventArgs
{
    public uint Width;
    public uint Height;
}
