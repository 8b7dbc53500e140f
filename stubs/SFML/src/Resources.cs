// Stand-in for SFML.Net's Texture, Image, Font, Shader and View (stubs/SFML), over CSFML 2.5's sfTexture,
// sfImage, sfFont, sfShader and sfView, written from the callers. The 2.6-style sRGB flag of the Texture
// constructors is accepted and ignored (CSFML 2.5 has no sRGB textures).
using System.Runtime.InteropServices;
using SFML.Graphics.Glsl;
using SFML.System;

namespace SFML.Graphics;

public sealed class Texture : ObjectBase
{
    private readonly bool owned = true;

    public Texture(uint width, uint height) : base(Check(sfTexture_create(width, height), "a texture"))
    {
    }

    public Texture(string filename, bool srgb = false) : base(FromFile(filename, null))
    {
    }

    public Texture(string filename, IntRect area, bool srgb = false) : base(FromFile(filename, area))
    {
    }

    public Texture(Stream stream, bool srgb = false) : base(FromStream(stream))
    {
    }

    public Texture(Image image, bool srgb = false) : base(FromImage(image))
    {
    }

    /// <summary>A texture CSFML owns (a render texture's).</summary>
    internal Texture(IntPtr borrowed) : base(borrowed)
    {
        owned = false;
    }

    public Vector2u Size => sfTexture_getSize(CPointer);

    public bool Smooth
    {
        get => sfTexture_isSmooth(CPointer) != 0;
        set => sfTexture_setSmooth(CPointer, value ? 1 : 0);
    }

    public bool Repeated
    {
        get => sfTexture_isRepeated(CPointer) != 0;
        set => sfTexture_setRepeated(CPointer, value ? 1 : 0);
    }

    public bool GenerateMipmap() => sfTexture_generateMipmap(CPointer) != 0;

    /// <summary>Copies the window's current contents into this texture at the top-left.</summary>
    public void Update(RenderWindow window) => sfTexture_updateFromRenderWindow(CPointer, window.CPointer, 0, 0);

    public Image CopyToImage() => new(Check(sfTexture_copyToImage(CPointer), "an image"));

    protected override void Destroy(bool disposing)
    {
        // A borrowed texture is never destroyed here, and an owned one only through Dispose.
        // SFML.Net also frees an owned texture when it is finalized.
        if (disposing && owned) sfTexture_destroy(CPointer);
    }

    private static unsafe IntPtr FromFile(string filename, IntRect? area)
    {
        IntRect rect = area.GetValueOrDefault();
        IntPtr handle = sfTexture_createFromFile(filename, area is null ? null : &rect);
        // A failed load throws FileNotFoundException here, where SFML.Net throws its
        // LoadingFailedException, so code that catches the latter will not see this failure.
        return handle != IntPtr.Zero ? handle : throw new FileNotFoundException($"Failed to load texture '{filename}'", filename);
    }

    private static unsafe IntPtr FromStream(Stream stream)
    {
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        byte[] bytes = memory.ToArray();
        fixed (byte* data = bytes)
            return Check(sfTexture_createFromMemory(data, (nuint)bytes.Length, null), "a texture from a stream");
    }

    private static unsafe IntPtr FromImage(Image image) => Check(sfTexture_createFromImage(image.CPointer, null), "a texture from an image");

    [DllImport(Csfml.Graphics)] private static extern IntPtr sfTexture_create(uint width, uint height);
    [DllImport(Csfml.Graphics)] private static extern unsafe IntPtr sfTexture_createFromFile(string filename, IntRect* area);
    [DllImport(Csfml.Graphics)] private static extern unsafe IntPtr sfTexture_createFromMemory(byte* data, nuint size, IntRect* area);
    [DllImport(Csfml.Graphics)] private static extern unsafe IntPtr sfTexture_createFromImage(IntPtr image, IntRect* area);
    [DllImport(Csfml.Graphics)] private static extern void sfTexture_destroy(IntPtr texture);
    [DllImport(Csfml.Graphics)] private static extern Vector2u sfTexture_getSize(IntPtr texture);
    [DllImport(Csfml.Graphics)] private static extern void sfTexture_setSmooth(IntPtr texture, int smooth);
    [DllImport(Csfml.Graphics)] private static extern int sfTexture_isSmooth(IntPtr texture);
    [DllImport(Csfml.Graphics)] private static extern void sfTexture_setRepeated(IntPtr texture, int repeated);
    [DllImport(Csfml.Graphics)] private static extern int sfTexture_isRepeated(IntPtr texture);
    [DllImport(Csfml.Graphics)] private static extern int sfTexture_generateMipmap(IntPtr texture);
    [DllImport(Csfml.Graphics)] private static extern void sfTexture_updateFromRenderWindow(IntPtr texture, IntPtr window, uint x, uint y);
    [DllImport(Csfml.Graphics)] private static extern IntPtr sfTexture_copyToImage(IntPtr texture);
}

public sealed class Image : ObjectBase
{
    /// <summary>Decodes an image file held in memory (PNG, JPG, BMP ...).</summary>
    public Image(byte[] bytes) : base(FromMemory(bytes))
    {
    }

    /// <summary>An image from RGBA pixels, four bytes each.</summary>
    public Image(uint width, uint height, byte[] pixels) : base(FromPixels(width, height, pixels))
    {
    }

    internal Image(IntPtr handle) : base(handle)
    {
    }

    public Vector2u Size => sfImage_getSize(CPointer);

    public bool SaveToFile(string filename) => sfImage_saveToFile(CPointer, filename) != 0;

    protected override void Destroy(bool disposing) => sfImage_destroy(CPointer);

    private static unsafe IntPtr FromMemory(byte[] bytes)
    {
        fixed (byte* data = bytes)
            return Check(sfImage_createFromMemory(data, (nuint)bytes.Length), "an image from memory");
    }

    private static unsafe IntPtr FromPixels(uint width, uint height, byte[] pixels)
    {
        if ((ulong)pixels.Length < (ulong)width * height * 4)
            throw new ArgumentException("An image needs four bytes per pixel.", nameof(pixels));
        fixed (byte* data = pixels)
            return Check(sfImage_createFromPixels(width, height, data), "an image from pixels");
    }

    [DllImport(Csfml.Graphics)] private static extern unsafe IntPtr sfImage_createFromMemory(byte* data, nuint size);
    [DllImport(Csfml.Graphics)] private static extern unsafe IntPtr sfImage_createFromPixels(uint width, uint height, byte* pixels);
    [DllImport(Csfml.Graphics)] private static extern void sfImage_destroy(IntPtr image);
    [DllImport(Csfml.Graphics)] private static extern Vector2u sfImage_getSize(IntPtr image);
    [DllImport(Csfml.Graphics)] private static extern int sfImage_saveToFile(IntPtr image, string filename);
}

public sealed class Font : ObjectBase
{
    /// <summary>
    /// A font that fails to load throws FileNotFoundException here rather than SFML.Net's
    /// LoadingFailedException.
    /// </summary>
    public Font(string filename) : base(sfFont_createFromFile(filename) is var handle && handle != IntPtr.Zero
        ? handle : throw new FileNotFoundException($"Failed to load font '{filename}'", filename))
    {
    }

    protected override void Destroy(bool disposing)
    {
        if (disposing) sfFont_destroy(CPointer);
    }

    [DllImport(Csfml.Graphics)] private static extern IntPtr sfFont_createFromFile(string filename);
    [DllImport(Csfml.Graphics)] private static extern void sfFont_destroy(IntPtr font);
}

public sealed class Shader : ObjectBase
{
    /// <summary>Marks the texture of the object being drawn, for <see cref="SetUniform(string, CurrentTextureType)"/>.</summary>
    public sealed class CurrentTextureType
    {
        internal CurrentTextureType()
        {
        }
    }

    public static readonly CurrentTextureType CurrentTexture = new();

    /// <summary>Loads shader files; a null path leaves that stage out.</summary>
    public Shader(string? vertexShaderFilename, string? geometryShaderFilename, string? fragmentShaderFilename)
        : this(Created(sfShader_createFromFile(vertexShaderFilename, geometryShaderFilename, fragmentShaderFilename)))
    {
    }

    private Shader(IntPtr handle) : base(handle)
    {
    }

    public static bool IsAvailable => sfShader_isAvailable() != 0;

    /// <summary>Compiles shader sources; a null source leaves that stage out.</summary>
    public static Shader FromString(string? vertexShader, string? geometryShader, string? fragmentShader)
        => new(Created(sfShader_createFromMemory(vertexShader, geometryShader, fragmentShader)));

    public void SetUniform(string name, float x) => sfShader_setFloatUniform(CPointer, name, x);
    public void SetUniform(string name, Vec2 vector) => sfShader_setVec2Uniform(CPointer, name, vector);
    public void SetUniform(string name, Vec4 vector) => sfShader_setVec4Uniform(CPointer, name, vector);
    /// <summary>
    /// No reference to the texture is kept here. SFML.Net stores each bound texture by uniform name
    /// so that it stays alive while bound.
    /// </summary>
    public void SetUniform(string name, Texture texture) => sfShader_setTextureUniform(CPointer, name, texture.CPointer);
    public void SetUniform(string name, CurrentTextureType current) => sfShader_setCurrentTextureUniform(CPointer, name);

    protected override void Destroy(bool disposing)
    {
        if (disposing) sfShader_destroy(CPointer);
    }

    /// <summary>
    /// A failed load or compile throws InvalidOperationException here, where SFML.Net throws
    /// LoadingFailedException.
    /// </summary>
    private static IntPtr Created(IntPtr handle)
        => handle != IntPtr.Zero ? handle : throw new InvalidOperationException("Failed to load the shader (see the compiler output above)");

    [DllImport(Csfml.Graphics)] private static extern IntPtr sfShader_createFromFile(string? vertex, string? geometry, string? fragment);
    [DllImport(Csfml.Graphics)] private static extern IntPtr sfShader_createFromMemory(string? vertex, string? geometry, string? fragment);
    [DllImport(Csfml.Graphics)] private static extern void sfShader_destroy(IntPtr shader);
    [DllImport(Csfml.Graphics)] private static extern int sfShader_isAvailable();
    [DllImport(Csfml.Graphics)] private static extern void sfShader_setFloatUniform(IntPtr shader, string name, float x);
    [DllImport(Csfml.Graphics)] private static extern void sfShader_setVec2Uniform(IntPtr shader, string name, Vec2 vector);
    [DllImport(Csfml.Graphics)] private static extern void sfShader_setVec4Uniform(IntPtr shader, string name, Vec4 vector);
    [DllImport(Csfml.Graphics)] private static extern void sfShader_setTextureUniform(IntPtr shader, string name, IntPtr texture);
    [DllImport(Csfml.Graphics)] private static extern void sfShader_setCurrentTextureUniform(IntPtr shader, string name);
}

/// <summary>A 2D camera: the world rectangle shown and the part of the target it fills.</summary>
public sealed class View : ObjectBase
{
    public View() : base(Check(sfView_create(), "a view"))
    {
    }

    /// <summary>Takes ownership of a CSFML view handle.</summary>
    internal View(IntPtr handle) : base(handle)
    {
    }

    public Vector2f Center
    {
        get => sfView_getCenter(CPointer);
        set => sfView_setCenter(CPointer, value);
    }

    public Vector2f Size
    {
        get => sfView_getSize(CPointer);
        set => sfView_setSize(CPointer, value);
    }

    /// <summary>The target area, as fractions of the target size.</summary>
    public FloatRect Viewport
    {
        get => sfView_getViewport(CPointer);
        set => sfView_setViewport(CPointer, value);
    }

    internal static View CopyOf(IntPtr handle) => new(Check(sfView_copy(handle), "a view copy"));

    protected override void Destroy(bool disposing) => sfView_destroy(CPointer);

    [DllImport(Csfml.Graphics)] private static extern IntPtr sfView_create();
    [DllImport(Csfml.Graphics)] private static extern IntPtr sfView_copy(IntPtr view);
    [DllImport(Csfml.Graphics)] private static extern void sfView_destroy(IntPtr view);
    [DllImport(Csfml.Graphics)] private static extern Vector2f sfView_getCenter(IntPtr view);
    [DllImport(Csfml.Graphics)] private static extern void sfView_setCenter(IntPtr view, Vector2f center);
    [DllImport(Csfml.Graphics)] private static extern Vector2f sfView_getSize(IntPtr view);
    [DllImport(Csfml.Graphics)] private static extern void sfView_setSize(IntPtr view, Vector2f size);
    [DllImport(Csfml.Graphics)] private static extern FloatRect sfView_getViewport(IntPtr view);
    [DllImport(Csfml.Graphics)] private static extern void sfView_setViewport(IntPtr view, FloatRect viewport);
}
