/*
 * Validates an authored effect once, at construction, so that an invalid emitter fails fast with
 * the effect id in the message. The emitters are copied into a read-only list, and the loop keeps
 * the worst-case running time across them in LongestSeconds.
 */
using System.Numerics;

namespace Talnodor.TopDown.Core;

/// <summary>An authored particle effect: an id and its emitters.</summary>
public sealed class EffectDefinition
{
    public string Id { get; }
    /// <summary>At most 16 emitters per effect.</summary>
    public IReadOnlyList<EmitterSpec> Emitters { get; }
    /// <summary>The largest delay plus duration plus maximum lifetime among the emitters.</summary>
    public float LongestSeconds { get; }

    public EffectDefinition(string id, params EmitterSpec[] emitters)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(emitters);
        if (emitters.Length is < 1 or > 16)
            throw new ArgumentException("An effect has 1 to 16 emitters.", nameof(emitters));
        Id = id;
        // The spread builds a new list, so later writes to the caller's array do not reach
        // Emitters.
        Emitters = [.. emitters];
        // Local helper that reads id, so each failure names the effect and the rule group that
        // failed.
        void Check(bool ok, string what)
        {
            if (!ok) throw new ArgumentException($"Effect '{id}': {what} out of range.", nameof(emitters));
        }
        foreach (EmitterSpec e in emitters)
        {
            ArgumentNullException.ThrowIfNull(e);
            ArgumentException.ThrowIfNullOrWhiteSpace(e.Texture, "e.Texture");
            Check(e.Delay >= 0 && e.Delay <= 3600 && e.Duration >= 0 && e.Duration <= 3600, "delay and duration");
            Check(e.Burst is >= 0 and <= 4096 && e.Rate is >= 0 and <= 10_000, "burst and rate");
            // The lower bound rules out a zero lifetime, and LifetimeMax may equal LifetimeMin.
            Check(e.LifetimeMin is >= 0.001f and <= 3600 && e.LifetimeMax >= e.LifetimeMin
                && e.LifetimeMax <= 3600, "lifetime");
            Check(e.SpeedMin is >= 0 and <= 100_000 && e.SpeedMax >= e.SpeedMin && e.SpeedMax <= 100_000, "speed");
            // The small tolerance lets a full turn pass despite float rounding.
            Check(float.IsFinite(e.Direction) && e.Spread is >= 0 and <= MathF.PI * 2 + 0.001f, "direction and spread");
            Check(e.Drag is >= 0 and <= 1000 && float.IsFinite(e.Rotation) &&
                float.IsFinite(e.AngularVelocity), "drag and rotation");
            Check(Finite(e.Extent) && Finite(e.Offset) && Finite(e.Gravity) && Finite(e.Drift) &&
                Finite(e.Size) && e.Size.X >= 0 && e.Size.Y >= 0, "vectors");
            // Only circles are checked here: both extents must be non-negative and Y no larger
            // than X.
            Check(e.Shape != EffectShape.Circle || (e.Extent.X >= 0 && e.Extent.Y >= 0 &&
                e.Extent.Y <= e.Extent.X), "circle radii");
            Check(e.Layer is >= 0 and <= 7 && e.SizeFloor is >= 0 and <= 1, "layer and size floor");
            Check(e.OpacityOverLife.Peak <= 1, "opacity");
            // LongestSeconds starts at 0. For example, Delay 0.5, Duration 1 and LifetimeMax 0.6
            // give 2.1, and a larger sum from a later emitter replaces it.
            LongestSeconds = MathF.Max(LongestSeconds, e.Delay + e.Duration + e.LifetimeMax);
        }
    }

    internal static bool Finite(Vector2 v) => float.IsFinite(v.X) && float.IsFinite(v.Y);
}
