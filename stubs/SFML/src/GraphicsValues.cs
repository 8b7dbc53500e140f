// Stand-in for SFML.Net's SFML.Graphics value types (stubs/SFML): plain structs laid out as CSFML 2.5's
// sfColor, sfFloatRect, sfIntRect, sfTransform, sfVertex, sfBlendMode and sfGlslVec2/4, written from the callers.
using System.Runtime.InteropServices;
using SFML.System;

namespace SFML.Graphics
{
    /// <summary>
    /// Value types for colours, rectangles, 3x3 transforms, vertices, primitive kinds, blend modes
    /// and shader vectors, each keeping its fields in declaration order. Transform composes by
    /// post-multiplying in Combine, so the step called last acts on a point first: after
    /// Translate(10, 0) then Rotate(90), the point (1, 0) is turned to about (0, 1) and then moved
    /// to about (10, 1). FromTransformable builds a whole matrix from position, rotation, scale and
    /// origin, and TransformRect returns the box around a rectangle's four mapped corners.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Color : IEquatable<Color>
    {
        public byte R;
        public byte G;
        public byte B;
        public byte A;

        public Color(byte red, byte green, byte blue) : this(red, green, blue, 255)
        {
        }

        public Color(byte red, byte green, byte blue, byte alpha)
        {
            R = red;
            G = green;
            B = blue;
            A = alpha;
        }

        public static readonly Color Black = new(0, 0, 0);
        public static readonly Color White = new(255, 255, 255);
        public static readonly Color Cyan = new(0, 255, 255);
        public static readonly Color Transparent = new(0, 0, 0, 0);

        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
        public bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
        public override bool Equals(object? obj) => obj is Color other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(R, G, B, A);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FloatRect
    {
        public float Left;
        public float Top;
        public float Width;
        public float Height;

        public FloatRect(float left, float top, float width, float height)
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        /// <summary>Whether the point lies inside; the right and bottom edges are outside.</summary>
        public bool Contains(float x, float y)
        {
            float minX = Math.Min(Left, Left + Width), maxX = Math.Max(Left, Left + Width);
            float minY = Math.Min(Top, Top + Height), maxY = Math.Max(Top, Top + Height);
            return x >= minX && x < maxX && y >= minY && y < maxY;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IntRect
    {
        public int Left;
        public int Top;
        public int Width;
        public int Height;

        public IntRect(int left, int top, int width, int height)
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }
    }

    /// <summary>A 3x3 row-major matrix, as CSFML's sfTransform.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Transform
    {
        private float m00, m01, m02;
        private float m10, m11, m12;
        private float m20, m21, m22;

        private Transform(float a00, float a01, float a02, float a10, float a11, float a12, float a20, float a21, float a22)
        {
            m00 = a00; m01 = a01; m02 = a02;
            m10 = a10; m11 = a11; m12 = a12;
            m20 = a20; m21 = a21; m22 = a22;
        }

        public static Transform Identity => new(1, 0, 0, 0, 1, 0, 0, 0, 1);

        public void Translate(Vector2f offset) => Translate(offset.X, offset.Y);

        public void Translate(float x, float y) => Combine(new Transform(1, 0, x, 0, 1, y, 0, 0, 1));

        /// <summary>Rotates by <paramref name="angle"/> degrees.</summary>
        public void Rotate(float angle)
        {
            float radians = angle * MathF.PI / 180f;
            float cos = MathF.Cos(radians), sin = MathF.Sin(radians);
            Combine(new Transform(cos, -sin, 0, sin, cos, 0, 0, 0, 1));
        }

        public void Scale(float x, float y) => Combine(new Transform(x, 0, 0, 0, y, 0, 0, 0, 1));

        /// <summary>this = this * other.</summary>
        internal void Combine(Transform o)
        {
            this = new Transform(
                m00 * o.m00 + m01 * o.m10 + m02 * o.m20, m00 * o.m01 + m01 * o.m11 + m02 * o.m21, m00 * o.m02 + m01 * o.m12 + m02 * o.m22,
                m10 * o.m00 + m11 * o.m10 + m12 * o.m20, m10 * o.m01 + m11 * o.m11 + m12 * o.m21, m10 * o.m02 + m11 * o.m12 + m12 * o.m22,
                m20 * o.m00 + m21 * o.m10 + m22 * o.m20, m20 * o.m01 + m21 * o.m11 + m22 * o.m21, m20 * o.m02 + m21 * o.m12 + m22 * o.m22);
        }

        internal static Transform FromTransformable(Vector2f position, float rotation, Vector2f scale, Vector2f origin)
        {
            float angle = -rotation * MathF.PI / 180f;
            float cos = MathF.Cos(angle), sin = MathF.Sin(angle);
            float sxc = scale.X * cos, syc = scale.Y * cos, sxs = scale.X * sin, sys = scale.Y * sin;
            float tx = -origin.X * sxc - origin.Y * sys + position.X;
            float ty = origin.X * sxs - origin.Y * syc + position.Y;
            return new Transform(sxc, sys, tx, -sxs, syc, ty, 0, 0, 1);
        }

        internal Vector2f TransformPoint(float x, float y) => new(m00 * x + m01 * y + m02, m10 * x + m11 * y + m12);

        /// <summary>The axis-aligned box around the transformed rectangle.</summary>
        internal FloatRect TransformRect(FloatRect r)
        {
            Span<Vector2f> p = [TransformPoint(r.Left, r.Top), TransformPoint(r.Left, r.Top + r.Height),
                TransformPoint(r.Left + r.Width, r.Top), TransformPoint(r.Left + r.Width, r.Top + r.Height)];
            float left = p[0].X, top = p[0].Y, right = p[0].X, bottom = p[0].Y;
            foreach (Vector2f q in p)
            {
                left = Math.Min(left, q.X); right = Math.Max(right, q.X);
                top = Math.Min(top, q.Y); bottom = Math.Max(bottom, q.Y);
            }
            return new FloatRect(left, top, right - left, bottom - top);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vertex
    {
        public Vector2f Position;
        public Color Color;
        public Vector2f TexCoords;

        public Vertex(Vector2f position, Color color) : this(position, color, default)
        {
        }

        public Vertex(Vector2f position, Color color, Vector2f texCoords)
        {
            Position = position;
            Color = color;
            TexCoords = texCoords;
        }
    }

    /// <summary>CSFML's sfPrimitiveType.</summary>
    public enum PrimitiveType
    {
        /// <summary>
        /// SFML also defines Points, LineStrip and TriangleFan as 0, 2 and 5; this stub leaves them
        /// out, so those values have no name here.
        /// </summary>
        Lines = 1,
        Triangles = 3,
        TriangleStrip = 4,
        Quads = 6,
    }

    /// <summary>CSFML's sfBlendMode: colour and alpha factors and equations.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BlendMode
    {
        /// <summary>CSFML's sfBlendFactor.</summary>
        public enum Factor
        {
            Zero = 0,
            One = 1,
            DstColor = 4,
            SrcAlpha = 6,
            OneMinusSrcAlpha = 7,
        }

        /// <summary>CSFML's sfBlendEquation.</summary>
        public enum Equation
        {
            Add = 0,
        }

        public Factor ColorSrcFactor;
        public Factor ColorDstFactor;
        public Equation ColorEquation;
        public Factor AlphaSrcFactor;
        public Factor AlphaDstFactor;
        public Equation AlphaEquation;

        public BlendMode(Factor colorSourceFactor, Factor colorDestinationFactor, Equation colorBlendEquation,
            Factor alphaSourceFactor, Factor alphaDestinationFactor, Equation alphaBlendEquation)
        {
            ColorSrcFactor = colorSourceFactor;
            ColorDstFactor = colorDestinationFactor;
            ColorEquation = colorBlendEquation;
            AlphaSrcFactor = alphaSourceFactor;
            AlphaDstFactor = alphaDestinationFactor;
            AlphaEquation = alphaBlendEquation;
        }

        /// <summary>Blends by the source alpha (the default).</summary>
        public static readonly BlendMode Alpha = new(Factor.SrcAlpha, Factor.OneMinusSrcAlpha, Equation.Add,
            Factor.One, Factor.OneMinusSrcAlpha, Equation.Add);
        /// <summary>Adds the source, weighted by its alpha.</summary>
        public static readonly BlendMode Add = new(Factor.SrcAlpha, Factor.One, Equation.Add,
            Factor.One, Factor.One, Equation.Add);
        /// <summary>Multiplies the destination by the source.</summary>
        public static readonly BlendMode Multiply = new(Factor.DstColor, Factor.Zero, Equation.Add,
            Factor.DstColor, Factor.Zero, Equation.Add);
        /// <summary>Overwrites the destination.</summary>
        public static readonly BlendMode None = new(Factor.One, Factor.Zero, Equation.Add,
            Factor.One, Factor.Zero, Equation.Add);
    }
}

namespace SFML.Graphics.Glsl
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Vec2
    {
        public float X;
        public float Y;

        public Vec2(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vec4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Vec4(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }
    }
}
