/*
 * Mutable settings naming a base clip, with its playback speed, transition duration, replay flag
 * and token.
 */
namespace ElvoLin.Core.Animation;

public sealed class BaseClipTargetOptions
{
    public string ClipName { get; set; } = string.Empty;
    public float PlaybackSpeed { get; set; } = 1f;
    public float TransitionDuration { get; set; } = 0.1f;
    public bool ForceReplay { get; set; }
    public int ReplayToken { get; set; }
}
