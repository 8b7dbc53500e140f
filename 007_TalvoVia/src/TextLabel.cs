using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>A text label with a position, color, size and optional outline.</summary>
public sealed class TextLabel
{
    private readonly Text text;
    private string value = string.Empty;

    public TextLabel(FontAsset font, uint characterSize = 16)
    {
        text = new Text(string.Empty, font.Font, characterSize);
    }

    /// <summary>Displayed string; changing it only reassigns when the value differs.</summary>
    public string Value
    {
        get => value;
        set
        {
            // Callers can set the same string every frame without it being handed to SFML again.
            if (this.value == value)
            {
                return;
            }

            this.value = value;
            text.DisplayedString = value;
        }
    }

    public Vector2f Position { get => text.Position; set => text.Position = value; }
    public Color Color { get => text.FillColor; set => text.FillColor = value; }
    public uint CharacterSize { get => text.CharacterSize; set => text.CharacterSize = value; }
    public Vector2f Scale { get => text.Scale; set => text.Scale = value; }

    /// <summary>Local bounds of the displayed text, for backdrop sizing.</summary>
    public FloatRect LocalBounds => text.GetLocalBounds();

    /// <summary>Global bounds in the active world's space, for hit testing.</summary>
    public FloatRect GlobalBounds => text.GetGlobalBounds();

    public Color OutlineColor { get => text.OutlineColor; set => text.OutlineColor = value; }
    public float OutlineThickness { get => text.OutlineThickness; set => text.OutlineThickness = value; }

    public void Draw()
    {
        // Draws into the active game's Target, so the text follows whatever view that target
        // currently has.
        Game.ActiveGame.Target!.Draw(text);
    }
}
