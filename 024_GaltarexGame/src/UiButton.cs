/*
 * Gives this game its own name for the shared UI button type.
 */
namespace Galtarex.Game;

internal sealed class UiButton:Talnodor.TopDown.Talnodor.UI.UiButton{}
