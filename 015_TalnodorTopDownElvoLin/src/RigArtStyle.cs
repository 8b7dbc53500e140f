using SFML.Graphics;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>The catalog-wide look of painted parts: which slots are held objects, tint strength and outline width.</summary>
public static class RigArtStyle
{
    /// <summary>Weapons and shields are held in a hand slot rather than worn.</summary>
    public static bool IsHeldObject(string boneSlot) =>
        boneSlot.StartsWith("weapon-", StringComparison.Ordinal) || boneSlot.StartsWith("shield", StringComparison.Ordinal);

    /// <summary>
    /// Moves the tint toward its own grey by 1 - <paramref name="saturation"/>; saturation 1 keeps the
    /// authored tint and 0 leaves only its brightness.
    /// </summary>
    public static Color Tint(Color tint, float saturation)
    {
        float amount = float.IsFinite(saturation) ? Math.Clamp(saturation, 0f, 1f) : 1f;
        float grey = tint.R * .299f + tint.G * .587f + tint.B * .114f;
        byte Channel(byte value) => (byte)Math.Clamp(MathF.Round(grey + (value - grey) * amount), 0, 255);
        return new Color(Channel(tint.R), Channel(tint.G), Channel(tint.B), tint.A);
    }

    /// <summary>Width of the joined body outline in pixels: a share of the unit radius, at least one pixel when any.</summary>
    public static float OutlineWidth(float radiusPixels, float outlineOfRadius)
    {
        float width = radiusPixels * outlineOfRadius;
        return float.IsFinite(width) && width > 0 ? MathF.Max(1f, width) : 0f;
    }
}
