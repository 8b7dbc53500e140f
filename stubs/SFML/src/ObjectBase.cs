// Stand-in for SFML.Net (stubs/SFML): a thin binding over Debian's CSFML 2.5, written from the callers
// (006/007/015/018/024). Only the members those callers use are here.
namespace SFML;

/// <summary>Owner of one CSFML handle; disposing destroys it.</summary>
public abstract class ObjectBase : IDisposable
{
    protected ObjectBase(IntPtr cPointer)
    {
        CPointer = cPointer;
    }

    ~ObjectBase()
    {
        Dispose(false);
    }

    /// <summary>The CSFML handle; zero once disposed.</summary>
    public IntPtr CPointer { get; private set; }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        if (CPointer == IntPtr.Zero) return;
        Destroy(disposing);
        CPointer = IntPtr.Zero;
    }

    /// <summary>Destroys the handle. Graphics resources (textures, fonts, shaders, windows) are only
    /// destroyed on Dispose, never from the finalizer thread, where no GL context is active.</summary>
    protected abstract void Destroy(bool disposing);

    /// <summary>Throws when CSFML returned no handle.</summary>
    internal static IntPtr Check(IntPtr handle, string what)
        => handle != IntPtr.Zero ? handle : throw new InvalidOperationException($"CSFML failed to create {what}");
}

internal static class Csfml
{
    public const string System = "libcsfml-system.so.2.5";
    public const string Window = "libcsfml-window.so.2.5";
    public const string Graphics = "libcsfml-graphics.so.2.5";
}
