using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>
/// A placeable sprite drawn into the active game window: position, scale, rotation, tint,
/// opacity, source-rectangle crop and blend mode.
/// </summary>
public sealed class SpriteRegion
{
    private readonly Sprite sprite;
    private Color tint = Color.White;
    private float opacity = 1f;

    public SpriteRegion(SpriteAsset asset)
    {
        sprite = new Sprite(asset.Texture);
        SourceRect = sprite.TextureRect;
    }

    /// <summary>The cropped source rectangle (fill bars crop horizontally from it).</summary>
    public IntRect SourceRect { get => sprite.TextureRect; set => sprite.TextureRect = value; }

    /// <summary>World position in pixels.</summary>
    public Vector2f Position { get => sprite.Position; set => sprite.Position = value; }

    /// <summary>Per-axis scale. Default: (1, 1).</summary>
    public Vector2f Scale { get => sprite.Scale; set => sprite.Scale = value; }

    /// <summary>Rotation in degrees.</summary>
    public float Rotation { get => sprite.Rotation; set => sprite.Rotation = value; }

    /// <summary>Color tint multiplied with the art. Default: white.</summary>
    public Color Tint
    {
        get => tint;
        set
        {
            tint = value;
            ApplyColor();
        }
    }

    /// <summary>Overall opacity 0..1, applied on top of the tint alpha. Default: 1.</summary>
    public float Opacity
    {
        get => opacity;
        set
        {
            // The clamp keeps tint alpha times opacity within 0..255 for the byte cast.
            opacity = Math.Clamp(value, 0f, 1f);
            ApplyColor();
        }
    }

    /// <summary>Blend preset for additive light sprites and the like.</summary>
    public BlendPreset Blend { get; set; }

    /// <summary>Draws this region into the active game window.</summary>
    public void Draw()
    {
        // The blend mode is rebuilt on every draw, so a change to Blend takes effect on the next
        // frame.
        RenderStates states = new(BlendPresets.ToBlendMode(Blend), Transform.Identity, null, null);
        Game.ActiveGame.Window!.Draw(sprite, states);
    }

    private void ApplyColor()
    {
        // Tint is stored separately so opacity can be reapplied without losing the tint's own
        // alpha. The cast truncates: alpha 255 at opacity 0.35 gives 89.
        sprite.Color = new Color(tint.R, tint.G, tint.B, (byte)(tint.A * opacity));
    }
}
