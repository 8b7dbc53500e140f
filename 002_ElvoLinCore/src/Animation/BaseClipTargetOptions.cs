/*
 * Holds mutable settings for a base-clip request, defaulting to normal playback speed and a 0.1
 * transition.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Animation;

public sealed class BaseClipTargetOptions
{
    public string ClipName { get; set; } = string.Empty;
    public float PlaybackSpeed { get; set; } = 1f;
    public float TransitionDuration { get; set; } = 0.1f;
    public bool ForceReplay { get; set; }
    public int ReplayToken { get; set; }
}
