/*
 * Shared spacing, control sizes and hover timing for UI layout.
 */
namespace Talnodor.TopDown.UI;

public static class UiRhythm
{
    public const float Tight=4, Gap=8, Edge=12, Inset=16, Section=24, Control=44, CompactControl=36, HoverSeconds=.12f;
}
