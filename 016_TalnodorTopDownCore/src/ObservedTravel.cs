using System.Numerics;

namespace Talnodor.TopDown.Core;

/// <summary>Adapter-owned baseline for locomotion sampled at presentation cadence.</summary>
public struct ObservedTravelState
{
    public bool Seen;
    public Vector2 Position;
    public float PendingMetres;
}

/// <summary>One consumer-cadence sample; Reset means a deliberate discontinuity was observed.</summary>
public readonly record struct ObservedTravelSample(float Speed, bool Reset);

/// <summary>Platform-neutral, loss-free projection of observed root locomotion.</summary>
public static class ObservedTravel
{
    public static ObservedTravelSample Sample(
        ref ObservedTravelState state,
        Vector2 position,
        float seconds,
        float teleportMetres = 3f)
    {
        // A non-finite position is ignored and leaves the baseline unchanged.
        if (!float.IsFinite(position.X) || !float.IsFinite(position.Y))
            return default;
        if (!state.Seen)
        {
            // The first sample only sets the baseline and reports zero speed.
            state = new() { Seen = true, Position = position };
            return default;
        }
        var delta = Vector2.Distance(state.Position, position);
        // The baseline moves before the teleport check, so the next sample measures from the new
        // position.
        state.Position = position;
        // A jump over teleportMetres (default 3) is reported as Reset, and the retained distance
        // is discarded.
        if (delta > teleportMetres || !float.IsFinite(delta))
        {
            state.PendingMetres = 0f;
            return new(0f, true);
        }
        // With no usable time the step's distance is neither reported nor retained.
        if (!float.IsFinite(seconds) || seconds <= 0f)
            return default;
        state.PendingMetres += delta;
        // Example: 0.1 m over 1/60 s gives 6 m/s.
        return new(delta / seconds, false);
    }

    /// <summary>Transfers retained distance to a derived body pose without inventing regional speed.</summary>
    public static float ConsumeSpeed(ref ObservedTravelState state, float poseSeconds)
    {
        var distance = state.PendingMetres;
        // Pending distance is cleared even when poseSeconds is unusable. Example: 0.3 m over 0.05
        // s gives 6 m/s.
        state.PendingMetres = 0f;
        if (!float.IsFinite(poseSeconds) || poseSeconds <= 0f) return 0f;
        return distance / poseSeconds;
    }
}
