namespace Galtarex.Game;

/// <summary>
/// Review-only control over the interface, for screenshots: lets a client be
/// held in a chosen screen state instead of following the match.
/// </summary>
internal static class UiReview
{
  /// <summary>
  /// Chooses a screen instead of following the match; null when not reviewing.
  /// </summary>
  internal static string? State { get; set; }
}
