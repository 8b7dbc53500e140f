// Stand-in for SFML.Net's RenderStates, Drawable and RenderTarget (stubs/SFML), over CSFML 2.5's sfRenderStates,
// written from the callers.
using System.Runtime.InteropServices;

namespace SFML.Graphics;

/// <summary>Blend mode, transform, texture and shader for one draw.</summary>
public struct RenderStates
{
    public BlendMode BlendMode;
    public Transform Transform;
    public Texture? Texture;
    public Shader? Shader;

    public RenderStates(BlendMode blendMode, Transform transform, Texture? texture, Shader? shader)
    {
        BlendMode = blendMode;
        Transform = transform;
        Texture = texture;
        Shader = shader;
    }

    public RenderStates(Texture? texture) : this(BlendMode.Alpha, Transform.Identity, texture, null)
    {
    }

    public RenderStates(Transform transform) : this(BlendMode.Alpha, transform, null, null)
    {
    }

    public RenderStates(Shader? shader) : this(BlendMode.Alpha, Transform.Identity, null, shader)
    {
    }

    public static RenderStates Default => new(BlendMode.Alpha, Transform.Identity, null, null);

    internal Native ToNative() => new()
    {
        BlendMode = BlendMode,
        Transform = Transform,
        Texture = Texture?.CPointer ?? IntPtr.Zero,
        Shader = Shader?.CPointer ?? IntPtr.Zero,
    };

    /// <summary>CSFML's sfRenderStates.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Native
    {
        public BlendMode BlendMode;
        public Transform Transform;
        public IntPtr Texture;
        public IntPtr Shader;
    }
}

/// <summary>Something that draws itself into a render target.</summary>
public interface Drawable
{
    void Draw(RenderTarget target, RenderStates states);
}

/// <summary>A window or texture that can be drawn into.</summary>
public interface RenderTarget
{
    void Draw(Drawable drawable);
    void Draw(Drawable drawable, RenderStates states);
    void Draw(Vertex[] vertices, PrimitiveType type);
    void Draw(Vertex[] vertices, PrimitiveType type, RenderStates states);
    void Draw(Vertex[] vertices, uint start, uint count, PrimitiveType type);
    void Draw(Vertex[] vertices, uint start, uint count, PrimitiveType type, RenderStates states);
    void SetView(View view);
}

/// <summary>The CSFML draw kinds a drawable hands to its target.</summary>
internal enum DrawKind
{
    Sprite,
    Text,
    CircleShape,
    RectangleShape,
    ConvexShape,
}

/// <summary>The CSFML draw calls of one target type (sfRenderWindow_draw* / sfRenderTexture_draw*).</summary>
internal interface INativeTarget
{
    void DrawObject(DrawKind kind, IntPtr handle, ref RenderStates.Native states);
    unsafe void DrawPrimitives(Vertex* vertices, nuint count, PrimitiveType type, ref RenderStates.Native states);
}

internal static class TargetDraw
{
    public static void Object(RenderTarget target, DrawKind kind, IntPtr handle, RenderStates states)
    {
        var native = states.ToNative();
        ((INativeTarget)target).DrawObject(kind, handle, ref native);
    }

    public static unsafe void Vertices(RenderTarget target, ReadOnlySpan<Vertex> vertices, PrimitiveType type, RenderStates states)
    {
        if (vertices.IsEmpty) return;
        var native = states.ToNative();
        fixed (Vertex* pointer = vertices)
            ((INativeTarget)target).DrawPrimitives(pointer, (nuint)vertices.Length, type, ref native);
    }
}
