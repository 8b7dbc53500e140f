/*
 * Turns each frame of player input into commands on a sink: skill commands for the requested
 * slots, then a motion command. The controller tracks whether the last motion it sent was idle, so
 * a run of idle frames sends nothing after the first. Stop sends one zero motion, but only if the
 * controller is not already idle. Reset clears that knowledge without sending anything.
 */
using System.Numerics;

namespace Talnodor.TopDown.Core;

public abstract record PlayerAction;

public sealed record PlayerMotion(
    Vector2 Movement,
    PlayerMotionFlags Flags,
    Vector2 Aim) : PlayerAction;

public sealed record PlayerSkill(int Slot, Vector2 Target) : PlayerAction;

public readonly record struct PlayerActionFrame(
    Vector2 Movement,
    PlayerMotionFlags Flags,
    Vector2 Aim,
    Vector2 Target,
    IReadOnlyList<int> Skills);

public sealed class PlayerActionController
{
    ICommandSink<PlayerAction> _commands;
    bool _idle;

    public PlayerActionController(ICommandSink<PlayerAction> commands, int slotCount)
    {
        _commands = commands;
        _idle = true;

        if (slotCount < 0)
            throw new ArgumentOutOfRangeException(nameof(slotCount));

        SlotCount = slotCount;
    }

    public int SlotCount { get; }

    public void Update(PlayerActionFrame frame, bool keyboardConsumed = false)
    {
        if (keyboardConsumed)
        {
            Stop();
            return;
        }

        // Any NaN or infinity in any of the three vectors is handled like lost input: the player
        // is stopped and no skills are sent.
        if (!Finite(frame.Movement) || !Finite(frame.Aim) || !Finite(frame.Target))
        {
            Stop();
            return;
        }

        // A null skill list counts as empty. Duplicates are sent once, and slots outside the range
        // are dropped; for example, with SlotCount 4, the list [1, 1, 5] submits a single skill
        // for slot 1.
        foreach (int slot in (frame.Skills ?? []).Distinct())
            if (slot >= 0 && slot < SlotCount)
                _commands.Submit(new PlayerSkill(slot, frame.Target));

        bool idle = frame.Movement == Vector2.Zero
            && frame.Flags == PlayerMotionFlags.None;

        // Skill commands are submitted before this check, so they still
        // bypass the idle edge.
        if (idle && _idle)
            return;

        // Reached on every active frame, and on the first idle frame after one, so that the stop
        // is sent exactly once.
        _commands.Submit(
            new PlayerMotion(frame.Movement, frame.Flags, frame.Aim));
        _idle = idle;
    }

    /// <summary>
    /// Call on focus loss, mode change, etc. An already idle state
    /// is a true no-op.
    /// </summary>
    public void Stop()
    {
        if (_idle)
            return;

        _commands.Submit(
            new PlayerMotion(
                Vector2.Zero,
                PlayerMotionFlags.None,
                Vector2.Zero));
        _idle = true;
    }

    /// <summary>
    /// Reinitialise controller knowledge without injecting a command.
    /// </summary>
    public void Reset() =>
        _idle = true;

    static bool Finite(Vector2 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y);
}
