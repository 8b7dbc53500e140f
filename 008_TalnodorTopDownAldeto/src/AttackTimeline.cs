/*
 * Maps attack phases reported per tick (Windup, Strike, Recovery) onto a continuous presentation
 * timeline. IsNewSwing detects when a swing restarts. PhaseProgress interpolates between snapshot
 * ticks to get a 0..1 progress within a phase. ClipPosition spreads that progress across one whole
 * clip, giving each stage a share in proportion to its duration. PresentedPhase recovers a Strike
 * phase that falls entirely between two snapshots.
 */
using BrileTec.Simulation.Combat;
using System.Numerics;
using Stride.Core.Mathematics;

namespace Talnodor.TopDown.Aldeto;

public readonly record struct SwingSample(long Swing, SwingStage Stage, float Progress);
public static class AttackTimeline {
  public static bool IsSwing(AttackPhase phase) => phase is AttackPhase.Windup or AttackPhase.Strike or AttackPhase.Recovery;
  public static SwingStage StageOf(AttackPhase phase) => phase == AttackPhase.Strike ? SwingStage.Strike : phase == AttackPhase.Recovery ? SwingStage.Recovery : SwingStage.Windup;
  /// <summary>
  /// A new swing starts on entry from a non-swing phase or when the phase order goes backward, such
  /// as Recovery to Windup. It also starts when Windup reappears with a different start tick, which
  /// covers a restart where no other phase was seen in between.
  /// </summary>
  public static bool IsNewSwing(AttackPhase previous, int previousStartTick, AttackPhase current, int currentStartTick) {
    if (!IsSwing(current)) return false;
    if (!IsSwing(previous)) return true;
    if (Order(current) < Order(previous)) return true;
    return current == AttackPhase.Windup && currentStartTick != previousStartTick;
  }
  public static int PhaseTicks(AttackPhase phase, int windupTicks, int strikeTicks, int recoveryTicks) => phase switch { AttackPhase.Windup => windupTicks, AttackPhase.Strike => strikeTicks, AttackPhase.Recovery => recoveryTicks, _ => 0 };
  /// <summary>
  /// Example: snapshotTick 10, alpha 0.5 and no previous tick give a presented tick of 9.5. With a
  /// phase start of 8 and 4 phase ticks, progress is 1.5/4 = 0.375. The previous tick is capped at
  /// snapshotTick, so interpolation never runs backward.
  /// </summary>
  public static float PhaseProgress(int snapshotTick, float alpha, int phaseStartTick, int phaseTicks, int? previousSnapshotTick = null) {
    if (phaseTicks <= 0) return 1f;
    int previousTick = Math.Min(previousSnapshotTick ?? snapshotTick - 1, snapshotTick);
    float clampedAlpha = Math.Clamp(float.IsFinite(alpha) ? alpha : 0f, 0f, 1f);
    float presentedTick = previousTick + (snapshotTick - previousTick) * clampedAlpha;
    return Math.Clamp((presentedTick - phaseStartTick) / phaseTicks, 0f, 1f);
  }
  /// <summary>
  /// Example: weights 2, 1 and 1 give shares of 0.5, 0.25 and 0.25. Strike at progress 0.5 then
  /// yields 0.5 + 0.125 = 0.625. Negative weights count as zero, and a zero total returns the raw
  /// progress.
  /// </summary>
  public static float ClipPosition(SwingStage stage, float progress, float windup, float strike, float recovery) {
    float clampedProgress = Math.Clamp(float.IsFinite(progress) ? progress : 0f, 0f, 1f);
    float totalWeight = MathF.Max(0f, windup) + MathF.Max(0f, strike) + MathF.Max(0f, recovery);
    if (!(totalWeight > 0f)) return clampedProgress;
    float windupWeight = MathF.Max(0f, windup) / totalWeight;
    float strikeWeight = MathF.Max(0f, strike) / totalWeight;
    float recoveryWeight = MathF.Max(0f, recovery) / totalWeight;
    return stage switch {
      SwingStage.Windup => windupWeight * clampedProgress,
      SwingStage.Strike => windupWeight + strikeWeight * clampedProgress,
      _ => windupWeight + strikeWeight + recoveryWeight * clampedProgress
    };
  }
  public static float SwingProgress(SwingStage stage, float progress, int windupTicks, int strikeTicks, int recoveryTicks)
    => ClipPosition(stage, progress, windupTicks, strikeTicks, recoveryTicks);
  public static (AttackPhase Phase, int StartTick) PresentedPhase(
    AttackPhase before, int beforeStart, AttackPhase after, int afterStart,
    int windupTicks, int strikeTicks, float presentedTick
  ) {
    // The Strike phase is only inferred when the tick arithmetic matches exactly, with the long
    // cast keeping the sum from overflowing. Example: beforeStart 10, windup 6, strike 3 and
    // afterStart 19 at presentedTick 17 yield Strike starting at 16.
    if (before == AttackPhase.Windup && after == AttackPhase.Recovery && windupTicks > 0 && strikeTicks > 0
      && (long)beforeStart + windupTicks + strikeTicks == afterStart && presentedTick >= afterStart - strikeTicks && presentedTick < afterStart)
      return (AttackPhase.Strike, afterStart - strikeTicks);
    // Switches to the later phase only once the presented tick has reached its start.
    return IsSwing(after) && afterStart <= presentedTick ? (after, afterStart) : (before, beforeStart);
  }
  private static int Order(AttackPhase phase) => phase switch { AttackPhase.Windup => 0, AttackPhase.Strike => 1, AttackPhase.Recovery => 2, _ => -1 };
}
