/*
 * Holds one optional UI state string, settable from anywhere in the assembly.
 */
namespace Galtarex.Game;

internal static class UiReview
{
    internal static string? State { get; set; }
}
