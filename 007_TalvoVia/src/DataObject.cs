using SFML.Graphics;

namespace TalvoVia;

/// <summary>A solid object instantiated from JSON data. Its vocabulary is the sprite library, so
/// tools and designers author and place it without a game-code class.</summary>
public class DataObject : GameObject, ISolid
{
    /// <summary>
    /// Solidity goes to the base constructor. TypeId is set afterwards by scene spawning.
    /// </summary>
    public DataObject(SpriteAsset asset, bool solid = true) : base(asset, solid)
    {
    }

    public DataObject(AutoTileAsset asset, bool solid = true) : base(asset, solid)
    {
    }

    /// <summary>The catalog type id; <c>null</c> for objects not built by a catalog.</summary>
    public string? TypeId { get; internal set; }
}
