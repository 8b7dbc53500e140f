// Stand-in for SFML.Net's SFML.System (stubs/SFML): plain vectors laid out as CSFML 2.5's sfVector2f/2i/2u,
// written from the callers.
using System.Runtime.InteropServices;

namespace SFML.System;

[StructLayout(LayoutKind.Sequential)]
public struct Vector2f : IEquatable<Vector2f>
{
    public float X;
    public float Y;

    public Vector2f(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Vector2f operator +(Vector2f a, Vector2f b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2f operator -(Vector2f a, Vector2f b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2f operator -(Vector2f a) => new(-a.X, -a.Y);
    public static Vector2f operator *(Vector2f a, float s) => new(a.X * s, a.Y * s);
    public static Vector2f operator /(Vector2f a, float s) => new(a.X / s, a.Y / s);
    public static bool operator ==(Vector2f a, Vector2f b) => a.Equals(b);
    public static bool operator !=(Vector2f a, Vector2f b) => !a.Equals(b);

    public bool Equals(Vector2f other) => X == other.X && Y == other.Y;
    public override bool Equals(object? obj) => obj is Vector2f other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"[Vector2f] X({X}) Y({Y})";
}

/// <summary>
/// Vector2i here has no operators or equality members, so a == b or a + b does not compile for it,
/// unlike SFML.Net's Vector2i.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Vector2i
{
    public int X;
    public int Y;

    public Vector2i(int x, int y)
    {
        X = x;
        Y = y;
    }
}

[StructLayout(LayoutKind.Sequential)]
public struct Vector2u : IEquatable<Vector2u>
{
    public uint X;
    public uint Y;

    public Vector2u(uint x, uint y)
    {
        X = x;
        Y = y;
    }

    public static bool operator ==(Vector2u a, Vector2u b) => a.Equals(b);
    public static bool operator !=(Vector2u a, Vector2u b) => !a.Equals(b);

    public bool Equals(Vector2u other) => X == other.X && Y == other.Y;
    public override bool Equals(object? obj) => obj is Vector2u other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y);
}
