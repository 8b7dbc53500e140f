/*
 * Turns a swing sample into a bow draw amount and a nocked flag. Windup draws with a smoothstep
 * over its first 80% of progress. Strike eases the draw back to zero. ForAttack holds full draw
 * through Strike until a release is observed.
 */
using Stride.Core.Mathematics;

namespace Talnodor.TopDown.Aldeto;

public readonly record struct BowPresentationSample(float Draw, bool Nocked) {
  public static BowPresentationSample ForAttack(SwingSample? swing, bool observedRelease) => swing is not { Stage: not SwingStage.Recovery } || observedRelease ? default : swing.Value.Stage == SwingStage.Strike ? new(1f, true) : From(swing);
  public static BowPresentationSample From(SwingSample? swing) => swing is not { } value ? default : value.Stage switch {
    SwingStage.Windup => new(Smooth(Math.Clamp(value.Progress / 0.8f, 0f, 1f)), true),
    SwingStage.Strike => new(1f - Smooth(Math.Clamp(value.Progress, 0f, 1f)), false),
    _ => default
  };
  private static float Smooth(float value) => value * value * (3f - 2f * value);
}
