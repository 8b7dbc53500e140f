using TalvoVia;

namespace Galtarex.Game;

/// <summary>
/// Font handles shared by the game's screens. The engine's FontAsset
/// resolves each by relative path.
/// </summary>
public static class GameAssets
{
    /// <summary>
    /// Each handle is created once, when GameAssets is first used, and every screen shares it.
    /// </summary>
    public static readonly FontAsset MainFont = new("NunitoSans-Regular.ttf");
    public static readonly FontAsset MediumFont = new("NunitoSans-Bold.ttf");
    public static readonly FontAsset BoldFont = new("Bitter-SemiBold.ttf");
}
