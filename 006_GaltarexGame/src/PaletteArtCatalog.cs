using TalvoVia;
using SFML.Graphics;
using SFML.System;

namespace Galtarex.Game;

/// <summary>
/// Resolves a palette item's icon out of the world-art catalog; an item
/// without art falls back to a labelled monogram. The catalog rides in the build's
/// data folder; a missing catalog or atlas yields the fallback alone.
/// </summary>
internal sealed class PaletteArtCatalog
{
    private readonly WorldArtCatalog? _catalog;
    private readonly Sprite? _sprite;

    internal PaletteArtCatalog()
    {
        string path = System.IO.Path.Combine(
            AppContext.BaseDirectory, Assets.Root, Assets.DataFolderName, "world-art.json");
        // A null catalog leaves _sprite null too, and Draw then always returns false.
        _catalog = WorldArtCatalog.TryLoad(path);
        if (_catalog == null)
        {
            return;
        }

        // The atlas file is checked before GetSprite, so a missing atlas leaves _sprite null and
        // every icon uses the monogram.
        if (!System.IO.File.Exists(System.IO.Path.Combine(
            AppContext.BaseDirectory, Assets.Root, Assets.ImagesFolderName, _catalog.Atlas)))
        {
            return;
        }

        _sprite = Global.GetSprite(_catalog.Atlas);
        _sprite.Texture.Smooth = true;
    }

    /// <summary>
    /// Draws the artwork for <paramref name="key"/> into the destination rect, kept
    /// aspect and centred; <c>false</c> when the key has none — the caller draws its
    /// monogram fallback.
    /// </summary>
    internal bool Draw(RenderTarget target, string key, FloatRect destination, Color tint)
    {
        if (_catalog == null || _sprite == null || !_catalog.TryPalette(key, out WorldArtPart part))
        {
            return false;
        }

        // Fit inside while keeping aspect. Example: a 64 × 32 part in a 40 × 40 rect scales by
        // 0.625 to 40 × 20 and sits 10 px down.
        float scale = MathF.Min(destination.Width / part.Width, destination.Height / part.Height);
        float drawW = part.Width * scale;
        float drawH = part.Height * scale;
        _sprite.TextureRect = part.Source;
        // The sprite is shared, so origin and rotation are reset each call.
        _sprite.Origin = new Vector2f(0f, 0f);
        _sprite.Position = new Vector2f(
            destination.Left + ((destination.Width - drawW) * 0.5f),
            destination.Top + ((destination.Height - drawH) * 0.5f));
        _sprite.Scale = new Vector2f(scale, scale);
        _sprite.Rotation = 0f;
        _sprite.Color = tint;
        target.Draw(_sprite);
        return true;
    }

    /// <summary>The one-or-two letter monogram an icon-less item wears — its label's own.</summary>
    internal static string Monogram(string key)
    {
        // Takes the first two letters or digits: "fire-bolt" gives "FI"; a key with none gives
        // "?".
        string letters = new(key
            .Where(char.IsLetterOrDigit)
            .Take(2)
            .ToArray());
        return letters.Length > 0 ? Loc.Upper(letters) : "?";
    }
}
