using System.Numerics;

namespace Talnodor.TopDown.Core;

/// <summary>
/// How a follow camera eases after its target: no motion while the target stays within <see cref="DeadZone"/>
/// of the goal, a critically damped approach taking about <see cref="SmoothSeconds"/>, a lead of up to
/// <see cref="LeadDistance"/> along the target's motion (eased over <see cref="LeadSeconds"/>) and a speed cap.
/// Distances and speed are in the caller's units; <see cref="Scaled"/> converts them.
/// </summary>
public readonly record struct CameraFollowProfile(float DeadZone, float SmoothSeconds, float LeadDistance, float LeadSeconds, float MaxSpeed)
{
    public CameraFollowProfile Scaled(float unitsPerMetre) =>
        this with { DeadZone = DeadZone * unitsPerMetre, LeadDistance = LeadDistance * unitsPerMetre, MaxSpeed = MaxSpeed * unitsPerMetre };
}

/// <summary>The pure follow step over a <see cref="CameraFollowState"/> held by the caller.</summary>
public static class CameraFollow
{
    /// <summary>Advances the camera toward <paramref name="target"/> and returns its new centre. The first step snaps.</summary>
    public static Vector2 Step(ref CameraFollowState state, Vector2 target, float deltaSeconds, CameraFollowProfile profile)
    {
        if (!state.Seen || !float.IsFinite(deltaSeconds))
        {
            state = new CameraFollowState { Position = target, Target = target, Seen = true };
            return state.Position;
        }

        var dt = MathF.Max(0f, deltaSeconds);
        if (dt <= 0f) return state.Position;

        // The lead points along the target's own motion, never further than LeadDistance.
        var moved = (target - state.Target) / dt;
        state.Target = target;
        var wanted = moved * profile.LeadSeconds;
        if (wanted.Length() > profile.LeadDistance) wanted = Vector2.Normalize(wanted) * profile.LeadDistance;
        state.Lead += (wanted - state.Lead) * (1f - MathF.Exp(-dt / MathF.Max(0.001f, profile.LeadSeconds)));

        var goal = target + state.Lead;
        var offset = goal - state.Position;
        var distance = offset.Length();
        if (distance <= profile.DeadZone)
        {
            state.Velocity = Vector2.Zero;
            return state.Position;
        }

        // Critically damped spring toward the edge of the dead zone.
        var aim = state.Position + offset * ((distance - profile.DeadZone) / distance);
        var omega = 2f / MathF.Max(0.001f, profile.SmoothSeconds);
        var x = omega * dt;
        var decay = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
        var change = state.Position - aim;
        var temp = (state.Velocity + omega * change) * dt;
        state.Velocity = (state.Velocity - omega * temp) * decay;
        var next = aim + (change + temp) * decay;
        var step = next - state.Position;
        var limit = profile.MaxSpeed * dt;
        if (profile.MaxSpeed > 0f && step.Length() > limit)
        {
            step = Vector2.Normalize(step) * limit;
            state.Velocity = step / dt;
        }

        state.Position += step;
        return state.Position;
    }
}

/// <summary>
/// Tells when a player's authoritative health fell: each player's last health is kept per timeline epoch, and only
/// a newer tick with less health than before counts as a hit.
/// </summary>
public sealed class AuthoritativeHitPulse
{
    private readonly Dictionary<int, (long Tick, float Health)> _last = new();
    private long _epoch = long.MinValue;

    public bool Observe(int playerId, long tick, float health, long epoch)
    {
        if (epoch != _epoch)
        {
            // A reset timeline starts the memory afresh.
            _epoch = epoch;
            _last.Clear();
        }

        if (!_last.TryGetValue(playerId, out var last))
        {
            _last[playerId] = (tick, health);
            return false;
        }

        if (tick <= last.Tick) return false;
        _last[playerId] = (tick, health);
        return health < last.Health - 0.001f;
    }
}
