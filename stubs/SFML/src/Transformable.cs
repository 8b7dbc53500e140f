// Stand-in for SFML.Net's Transformable, shapes, Sprite, Text and VertexArray (stubs/SFML), over CSFML 2.5's
// sfCircleShape/sfRectangleShape/sfConvexShape/sfSprite/sfText, written from the callers. The position,
// rotation, scale and origin are kept here and passed to CSFML as the draw transform.
using System.Runtime.InteropServices;
using SFML.System;

namespace SFML.Graphics;

public abstract class Transformable : ObjectBase
{
    protected Transformable(IntPtr cPointer) : base(cPointer)
    {
    }

    public Vector2f Position { get; set; }
    /// <summary>Rotation in degrees.</summary>
    public float Rotation { get; set; }
    public Vector2f Scale { get; set; } = new(1, 1);
    public Vector2f Origin { get; set; }

    internal Transform Transform => Transform.FromTransformable(Position, Rotation, Scale, Origin);

    /// <summary>The states with this object's transform applied after theirs.</summary>
    internal RenderStates Placed(RenderStates states)
    {
        states.Transform.Combine(Transform);
        return states;
    }
}

public abstract class Shape : Transformable, Drawable
{
    private Color fillColor = Color.White;
    private Color outlineColor = Color.White;
    private float outlineThickness;

    private protected Shape(IntPtr cPointer) : base(cPointer)
    {
    }

    public Color FillColor
    {
        get => fillColor;
        set { fillColor = value; SetFillColor(value); }
    }

    public Color OutlineColor
    {
        get => outlineColor;
        set { outlineColor = value; SetOutlineColor(value); }
    }

    public float OutlineThickness
    {
        get => outlineThickness;
        set { outlineThickness = value; SetOutlineThickness(value); }
    }

    private protected abstract DrawKind Kind { get; }
    private protected abstract void SetFillColor(Color color);
    private protected abstract void SetOutlineColor(Color color);
    private protected abstract void SetOutlineThickness(float thickness);

    public void Draw(RenderTarget target, RenderStates states) => TargetDraw.Object(target, Kind, CPointer, Placed(states));

    protected override void Destroy(bool disposing) => DestroyNative();
    private protected abstract void DestroyNative();
}

public sealed class CircleShape : Shape
{
    private float radius;

    public CircleShape(float radius) : this(radius, 30)
    {
    }

    public CircleShape(float radius, uint pointCount) : base(Check(sfCircleShape_create(), "a circle shape"))
    {
        Radius = radius;
        SetPointCount(pointCount);
    }

    public float Radius
    {
        get => radius;
        set { radius = value; sfCircleShape_setRadius(CPointer, value); }
    }

    public void SetPointCount(uint count) => sfCircleShape_setPointCount(CPointer, count);

    private protected override DrawKind Kind => DrawKind.CircleShape;
    private protected override void SetFillColor(Color color) => sfCircleShape_setFillColor(CPointer, color);
    private protected override void SetOutlineColor(Color color) => sfCircleShape_setOutlineColor(CPointer, color);
    private protected override void SetOutlineThickness(float thickness) => sfCircleShape_setOutlineThickness(CPointer, thickness);
    private protected override void DestroyNative() => sfCircleShape_destroy(CPointer);

    [DllImport(Csfml.Graphics)] private static extern IntPtr sfCircleShape_create();
    [DllImport(Csfml.Graphics)] private static extern void sfCircleShape_destroy(IntPtr shape);
    [DllImport(Csfml.Graphics)] private static extern void sfCircleShape_setRadius(IntPtr shape, float radius);
    [DllImport(Csfml.Graphics)] private static extern void sfCircleShape_setPointCount(IntPtr shape, nuint count);
    [DllImport(Csfml.Graphics)] private static extern void sfCircleShape_setFillColor(IntPtr shape, Color color);
    [DllImport(Csfml.Graphics)] private static extern void sfCircleShape_setOutlineColor(IntPtr shape, Color color);
    [DllImport(Csfml.Graphics)] private static extern void sfCircleShape_setOutlineThickness(IntPtr shape, float thickness);
}

public sealed class RectangleShape : Shape
{
    private Vector2f size;

    public RectangleShape() : this(default)
    {
    }

    public RectangleShape(Vector2f size) : base(Check(sfRectangleShape_create(), "a rectangle shape"))
    {
        Size = size;
    }

    public Vector2f Size
    {
        get => size;
        set { size = value; sfRectangleShape_setSize(CPointer, value); }
    }

    private protected override DrawKind Kind => DrawKind.RectangleShape;
    private protected override void SetFillColor(Color color) => sfRectangleShape_setFillColor(CPointer, color);
    private protected override void SetOutlineColor(Color color) => sfRectangleShape_setOutlineColor(CPointer, color);
    private protected override void SetOutlineThickness(float thickness) => sfRectangleShape_setOutlineThickness(CPointer, thickness);
    private protected override void DestroyNative() => sfRectangleShape_destroy(CPointer);

    [DllImport(Csfml.Graphics)] private static extern IntPtr sfRectangleShape_create();
    [DllImport(Csfml.Graphics)] private static extern void sfRectangleShape_destroy(IntPtr shape);
    [DllImport(Csfml.Graphics)] private static extern void sfRectangleShape_setSize(IntPtr shape, Vector2f size);
    [DllImport(Csfml.Graphics)] private static extern void sfRectangleShape_setFillColor(IntPtr shape, Color color);
    [DllImport(Csfml.Graphics)] private static extern void sfRectangleShape_setOutlineColor(IntPtr shape, Color color);
    [DllImport(Csfml.Graphics)] private static extern void sfRectangleShape_setOutlineThickness(IntPtr shape, float thickness);
}

public sealed class ConvexShape : Shape
{
    public ConvexShape() : this(0)
    {
    }

    public ConvexShape(uint pointCount) : base(Check(sfConvexShape_create(), "a convex shape"))
    {
        SetPointCount(pointCount);
    }

    public uint GetPointCount() => (uint)sfConvexShape_getPointCount(CPointer);

    public void SetPointCount(uint count) => sfConvexShape_setPointCount(CPointer, count);

    public void SetPoint(uint index, Vector2f point) => sfConvexShape_setPoint(CPointer, index, point);

    private protected override DrawKind Kind => DrawKind.ConvexShape;
    private protected override void SetFillColor(Color color) => sfConvexShape_setFillColor(CPointer, color);
    private protected override void SetOutlineColor(Color color) => sfConvexShape_setOutlineColor(CPointer, color);
    private protected override void SetOutlineThickness(float thickness) => sfConvexShape_setOutlineThickness(CPointer, thickness);
    private protected override void DestroyNative() => sfConvexShape_destroy(CPointer);

    [DllImport(Csfml.Graphics)] private static extern IntPtr sfConvexShape_create();
    [DllImport(Csfml.Graphics)] private static extern void sfConvexShape_destroy(IntPtr shape);
    [DllImport(Csfml.Graphics)] private static extern nuint sfConvexShape_getPointCount(IntPtr shape);
    [DllImport(Csfml.Graphics)] private static extern void sfConvexShape_setPointCount(IntPtr shape, nuint count);
    [DllImport(Csfml.Graphics)] private static extern void sfConvexShape_setPoint(IntPtr shape, nuint index, Vector2f point);
    [DllImport(Csfml.Graphics)] private static extern void sfConvexShape_setFillColor(IntPtr shape, Color color);
    [DllImport(Csfml.Graphics)] private static extern void sfConvexShape_setOutlineColor(IntPtr shape, Color color);
    [DllImport(Csfml.Graphics)] private static extern void sfConvexShape_setOutlineThickness(IntPtr shape, float thickness);
}

public sealed class Sprite : Transformable, Drawable
{
    private Texture? texture;
    private Color color = Color.White;

    public Sprite(Texture texture) : base(Check(sfSprite_create(), "a sprite"))
    {
        this.texture = texture;
        sfSprite_setTexture(CPointer, texture.CPointer, 1);
    }

    public Texture? Texture
    {
        get => texture;
        set { texture = value; sfSprite_setTexture(CPointer, value?.CPointer ?? IntPtr.Zero, 0); }
    }

    public IntRect TextureRect
    {
        get => sfSprite_getTextureRect(CPointer);
        set => sfSprite_setTextureRect(CPointer, value);
    }

    public Color Color
    {
        get => color;
        set { color = value; sfSprite_setColor(CPointer, value); }
    }

    public void Draw(RenderTarget target, RenderStates states) => TargetDraw.Object(target, DrawKind.Sprite, CPointer, Placed(states));

    protected override void Destroy(bool disposing) => sfSprite_destroy(CPointer);

    [DllImport(Csfml.Graphics)] private static extern IntPtr sfSprite_create();
    [DllImport(Csfml.Graphics)] private static extern void sfSprite_destroy(IntPtr sprite);
    [DllImport(Csfml.Graphics)] private static extern void sfSprite_setTexture(IntPtr sprite, IntPtr texture, int resetRect);
    [DllImport(Csfml.Graphics)] private static extern IntRect sfSprite_getTextureRect(IntPtr sprite);
    [DllImport(Csfml.Graphics)] private static extern void sfSprite_setTextureRect(IntPtr sprite, IntRect rectangle);
    [DllImport(Csfml.Graphics)] private static extern void sfSprite_setColor(IntPtr sprite, Color color);
}

public sealed class Text : Transformable, Drawable
{
    private readonly Font font;
    private string displayedString = "";
    private uint characterSize;
    private Color fillColor = Color.White;
    private Color outlineColor = Color.Black;
    private float outlineThickness;

    public Text(string str, Font font, uint characterSize) : base(Check(sfText_create(), "a text"))
    {
        this.font = font;
        sfText_setFont(CPointer, font.CPointer);
        DisplayedString = str;
        CharacterSize = characterSize;
    }

    public string DisplayedString
    {
        get => displayedString;
        set
        {
            displayedString = value ?? "";
            // CSFML takes a zero-terminated UTF-32 string.
            var codePoints = new List<uint>(displayedString.Length + 1);
            foreach (var rune in displayedString.EnumerateRunes()) codePoints.Add((uint)rune.Value);
            codePoints.Add(0);
            sfText_setUnicodeString(CPointer, codePoints.ToArray());
        }
    }

    public uint CharacterSize
    {
        get => characterSize;
        set { characterSize = value; sfText_setCharacterSize(CPointer, value); }
    }

    public Color FillColor
    {
        get => fillColor;
        set { fillColor = value; sfText_setFillColor(CPointer, value); }
    }

    public Color OutlineColor
    {
        get => outlineColor;
        set { outlineColor = value; sfText_setOutlineColor(CPointer, value); }
    }

    public float OutlineThickness
    {
        get => outlineThickness;
        set { outlineThickness = value; sfText_setOutlineThickness(CPointer, value); }
    }

    public FloatRect GetLocalBounds() => sfText_getLocalBounds(CPointer);

    public FloatRect GetGlobalBounds() => Transform.TransformRect(GetLocalBounds());

    public void Draw(RenderTarget target, RenderStates states) => TargetDraw.Object(target, DrawKind.Text, CPointer, Placed(states));

    protected override void Destroy(bool disposing)
    {
        sfText_destroy(CPointer);
        GC.KeepAlive(font);
    }

    [DllImport(Csfml.Graphics)] private static extern IntPtr sfText_create();
    [DllImport(Csfml.Graphics)] private static extern void sfText_destroy(IntPtr text);
    [DllImport(Csfml.Graphics)] private static extern void sfText_setUnicodeString(IntPtr text, uint[] str);
    [DllImport(Csfml.Graphics)] private static extern void sfText_setFont(IntPtr text, IntPtr font);
    [DllImport(Csfml.Graphics)] private static extern void sfText_setCharacterSize(IntPtr text, uint size);
    [DllImport(Csfml.Graphics)] private static extern void sfText_setFillColor(IntPtr text, Color color);
    [DllImport(Csfml.Graphics)] private static extern void sfText_setOutlineColor(IntPtr text, Color color);
    [DllImport(Csfml.Graphics)] private static extern void sfText_setOutlineThickness(IntPtr text, float thickness);
    [DllImport(Csfml.Graphics)] private static extern FloatRect sfText_getLocalBounds(IntPtr text);
}

/// <summary>A growable list of vertices drawn as one primitive batch (kept on the managed side, so it
/// holds no CSFML handle and Dispose has nothing to free).</summary>
public sealed class VertexArray : ObjectBase, Drawable
{
    private readonly List<Vertex> vertices = [];

    public VertexArray(PrimitiveType type) : base(IntPtr.Zero)
    {
        PrimitiveType = type;
    }

    /// <summary>
    /// The primitive type is private and fixed at construction, unlike SFML.Net, where
    /// PrimitiveType is a public, settable property.
    /// </summary>
    private PrimitiveType PrimitiveType { get; }

    /// <summary>
    /// Only Append and Clear change the list. This stub has no indexer or vertex count, which
    /// SFML.Net's VertexArray offers.
    /// </summary>
    public void Append(Vertex vertex) => vertices.Add(vertex);

    public void Clear() => vertices.Clear();

    public void Draw(RenderTarget target, RenderStates states)
        => TargetDraw.Vertices(target, CollectionsMarshal.AsSpan(vertices), PrimitiveType, states);

    protected override void Destroy(bool disposing)
    {
    }
}
