/*
 * Shared value types for the UI layer: rectangles with hit testing, theme colours, unit display
 * data, an inspection-gesture latch and the resolution of which input channels the UI takes each
 * frame.
 */
using System.Numerics;

namespace Talnodor.TopDown.UI;

public readonly record struct UiRect(float X, float Y, float Width, float Height)
{
    public float Right => X + Width;
    public float Bottom => Y + Height;
    public Vector2 Center => new(X + Width / 2f, Y + Height / 2f);

    /// <summary>
    /// Hit testing is half-open, so a point on the Right or Bottom edge is outside. A rectangle
    /// with zero or negative size contains nothing.
    /// </summary>
    public bool Contains(Vector2 point) =>
        Width > 0 && Height > 0 && point.X >= X && point.Y >= Y && point.X < Right && point.Y < Bottom;

    /// <summary>
    /// The comparisons are strict, so rectangles that only touch do not intersect. For example, one
    /// ending at X 10 and one starting at 10 do not.
    /// </summary>
    public bool Intersects(UiRect other) => X < other.Right && Right > other.X && Y < other.Bottom && Bottom > other.Y;
}

public readonly record struct UnitKey(string Kind, int Id);

public sealed record UiThemeTokens(
    Vector4 Accent,
    Vector4 Surface,
    Vector4 Raised,
    Vector4 Text,
    Vector4 Muted,
    Vector4 Outline,
    bool Ribbon);

public sealed class InspectionGesture
{
    private bool _captured;

    /// <summary>
    /// A press while alt is held latches capture. The latch stays set after alt is released until a
    /// frame with neither pressed nor down, so call this every frame.
    /// </summary>
    public bool Update(bool alt, bool pressed, bool down)
    {
        if (pressed && alt) { _captured = true; }
        if (!pressed && !down) { _captured = false; }
        return alt || _captured;
    }
}

public sealed record UnitPresentation(
    UnitKey Key,
    string Name,
    Vector2 Position,
    UiRect Body,
    float Health,
    float MaximumHealth,
    bool Alive,
    bool Ally,
    bool Local,
    string? Resource = null);

public readonly record struct InputConsumption(bool Pointer, bool Wheel, bool Keyboard)
{
    /// <summary>Nothing consumed.</summary>
    public static InputConsumption None => default;

    /// <summary>
    /// A modal takes all three channels. The inspection gesture takes only the pointer, text entry
    /// only the keyboard, and hovering over UI takes the pointer and the wheel.
    /// </summary>
    public static InputConsumption Resolve(
        bool overUi,
        bool textEntry,
        bool modal,
        bool inspectionGesture) =>
        new(overUi || modal || inspectionGesture, overUi || modal, textEntry || modal);
}
