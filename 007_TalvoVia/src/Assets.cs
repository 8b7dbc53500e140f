using SFML.Graphics;

namespace TalvoVia;

/// <summary>Where the engine finds its files: <c>&lt;app folder&gt;/&lt;Root&gt;/...</c>.</summary>
public static class Assets
{
    /// <summary>The assets folder, relative to the application folder (or absolute). Default: Assets.</summary>
    public static string Root { get; set; } = "Assets";
    public static string DataFolderName { get; set; } = "Data";
    public static string ImagesFolderName { get; set; } = "Images";

    /// <summary>When true, an image file that is missing loads as a blank placeholder instead of failing.</summary>
    public static bool UsePlaceholderForMissingImages { get; set; }

    private static readonly Dictionary<string, Texture> textures = new(StringComparer.Ordinal);

    internal static string PathOf(params string[] parts)
        => Path.Combine([AppContext.BaseDirectory, Root, .. parts]);

    /// <summary>The shared texture of an image under the images folder, loaded once.</summary>
    internal static Texture Image(string imageFile)
    {
        if (textures.TryGetValue(imageFile, out Texture? cached)) return cached;
        string path = PathOf(ImagesFolderName, imageFile);
        Texture texture;
        if (File.Exists(path) || !UsePlaceholderForMissingImages)
        {
            texture = new Texture(path);
        }
        else
        {
            Log.Warn($"Image '{imageFile}' is missing; using a blank placeholder.");
            using var blank = new Image(PlaceholderSize, PlaceholderSize, new byte[PlaceholderSize * PlaceholderSize * 4]);
            texture = new Texture(blank);
        }
        textures[imageFile] = texture;
        return texture;
    }

    /// <summary>Side of the blank (fully transparent) placeholder square.</summary>
    private const uint PlaceholderSize = 32;
}

/// <summary>Engine-wide helpers.</summary>
public static class Global
{
    /// <summary>A new sprite over the shared texture of an image under the images folder.</summary>
    public static Sprite GetSprite(string imageFile) => new(Assets.Image(imageFile));
}

/// <summary>An image under the images folder, loaded on first use.</summary>
public sealed class SpriteAsset
{
    public SpriteAsset(string imageFile)
    {
        ImageFile = imageFile;
    }

    public string ImageFile { get; }

    public Texture Texture => Assets.Image(ImageFile);
}

/// <summary>An autotile sheet: a tileset image whose tiles join to their neighbours.</summary>
public sealed class AutoTileAsset
{
    public AutoTileAsset(SpriteAsset sheet)
    {
        Sheet = sheet;
    }

    public SpriteAsset Sheet { get; }
}

/// <summary>A font file under the assets folder (<c>&lt;app folder&gt;/&lt;Assets.Root&gt;/&lt;relative file&gt;</c>),
/// loaded on first use.</summary>
public sealed class FontAsset
{
    private readonly string relativeFile;
    private Font? font;

    public FontAsset(string relativeFile)
    {
        this.relativeFile = relativeFile;
    }

    public Font Font => font ??= new Font(Assets.PathOf(relativeFile));
}
