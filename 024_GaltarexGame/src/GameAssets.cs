/*
 * Holds the three fonts the UI uses, each created once as a static field from its font file.
 */
using TalvoVia;

namespace Galtarex.Game;

public static class GameAssets
{
    public static readonly FontAsset MainFont =
        new("NunitoSans-Regular.ttf");

    public static readonly FontAsset MediumFont =
        new("NunitoSans-Bold.ttf");

    public static readonly FontAsset BoldFont =
        new("Bitter-SemiBold.ttf");
}
