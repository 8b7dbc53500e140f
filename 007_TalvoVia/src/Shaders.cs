using SFML.Graphics;

namespace TalvoVia;

/// <summary>Cached loader for GLSL shader files under the assets folder.</summary>
public static class Shaders
{
    /// <summary>
    /// Null entries are cached too, so a missing or failing shader is warned about once and not
    /// retried until UnloadAll.
    /// </summary>
    private static readonly Dictionary<string, Shader?> cache = new();

    /// <summary>Whether GPU shaders are available on this system.</summary>
    public static bool IsAvailable => Shader.IsAvailable;

    /// <summary>
    /// Gets a cached fragment shader file under <c>.Shaders</c>. Returns null without
    /// failing when shaders are unavailable or the file cannot be loaded; callers keep
    /// a shader-free path.
    /// </summary>
    public static Shader? GetFragment(string fragmentFile) => Get(vertexFile: null, fragmentFile);

    /// <summary>Gets a cached vertex+fragment shader pair under <c>.Shaders</c>.</summary>
    public static Shader? Get(string? vertexFile, string fragmentFile)
    {
        string key = CacheKey(vertexFile, fragmentFile);
        if (cache.TryGetValue(key, out Shader? cached))
        {
            return cached;
        }

        Shader? shader = Load(vertexFile, fragmentFile);
        cache[key] = shader;
        return shader;
    }

    /// <summary>
    /// Gets a cached fragment shader compiled from inline GLSL source. The cache key
    /// namespaces source-backed shaders separately from file-backed ones.
    /// </summary>
    public static Shader? GetFragmentFromSource(string cacheKey, string fragmentSource)
    {
        string key = SourceCacheKey(cacheKey);
        if (cache.TryGetValue(key, out Shader? cached))
        {
            return cached;
        }

        Shader? shader = null;
        if (!IsAvailable)
        {
            Log.Warn("Shaders are not available on this system; drawing without them.");
        }
        else
        {
            try
            {
                // Only the fragment stage is given; vertex and geometry stages stay null.
                shader = Shader.FromString(null, null, fragmentSource);
            }
            catch (Exception exception)
            {
                Log.Warn($"Failed to compile embedded shader '{cacheKey}': {exception.Message}");
            }
        }

        cache[key] = shader;
        return shader;
    }

    /// <summary>Loads a fragment shader file under <c>.Shaders</c>, uncached.</summary>
    public static Shader? LoadFragment(string fileName) => Load(vertexFile: null, fileName);

    /// <summary>Loads a vertex+fragment shader pair under <c>.Shaders</c>, uncached.</summary>
    public static Shader? Load(string? vertexFile, string fragmentFile)
    {
        if (!IsAvailable)
        {
            Log.Warn("Shaders are not available on this system; drawing without them.");
            return null;
        }

        try
        {
            string? vertexPath = vertexFile is null ? null : ShaderPath(vertexFile);
            string? fragmentPath = fragmentFile is null ? null : ShaderPath(fragmentFile);
            return new Shader(vertexPath, null, fragmentPath);
        }
        catch (Exception exception)
        {
            Log.Warn($"Failed to load shader '{vertexFile ?? ""}{fragmentFile ?? ""}': {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Disposes every cached shader, including ones already handed to callers. Those instances must
    /// not be used afterwards.
    /// </summary>
    internal static void UnloadAll()
    {
        foreach (Shader? shader in cache.Values)
        {
            shader?.Dispose();
        }

        cache.Clear();
    }

    /// <summary>
    /// The separator keeps fragment-only and paired entries apart: (null, "a.frag") gives
    /// "|a.frag", while ("v.vert", "a.frag") gives "v.vert|a.frag".
    /// </summary>
    internal static string CacheKey(string? vertexFile, string fragmentFile)
        => $"{vertexFile}|{fragmentFile}";

    /// <summary>
    /// The prefix keeps inline-source keys from colliding with file keys built by CacheKey.
    /// </summary>
    internal static string SourceCacheKey(string cacheKey) => $"source:{cacheKey}";

    /// <summary>
    /// Paths are resolved from the application base directory, so loading does not depend on the
    /// process working directory.
    /// </summary>
    private static string ShaderPath(string fileName)
        => Path.Combine(AppContext.BaseDirectory, Assets.Root, ".Shaders", fileName);
}
