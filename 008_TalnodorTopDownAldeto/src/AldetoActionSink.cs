/*
 * Turns each submitted player action into CharacterCommands calls for the character id that the
 * supplied function returns at submit time. A motion becomes a move, plus an attack when its flag
 * is set, and a skill becomes a cast.
 */
namespace Talnodor.TopDown.Aldeto;

using System;
using Talnodor.TopDown.Core;

/// <summary>Adapts player actions to one authoritative character.</summary>
public sealed class AldetoActionSink : ICommandSink<PlayerAction>
{
    private readonly CharacterCommands commands;
    private readonly Func<int> playerId;

    public AldetoActionSink(CharacterCommands commands, Func<int> playerId)
    {
        this.commands = commands;
        this.playerId = playerId;
    }

    public void Submit(PlayerAction action)
    {
        int id = playerId();
        // Any negative id drops the action without sending a command.
        if (id < 0)
        {
            return;
        }
        if (action is PlayerMotion motion)
        {
            commands.Move(
                id,
                motion.Movement.X,
                motion.Movement.Y,
                motion.Flags.HasFlag(PlayerMotionFlags.Sprint),
                motion.Flags.HasFlag(PlayerMotionFlags.Block));
            // The attack goes out after the move in the same submit and is aimed by Aim, not
            // Movement. Actions that are neither motion nor skill are ignored.
            if (motion.Flags.HasFlag(PlayerMotionFlags.Attack))
            {
                commands.Attack(id, motion.Aim.X, motion.Aim.Y);
            }
        }
        else if (action is PlayerSkill skill)
        {
            commands.Cast(id, skill.Slot, skill.Target.X, skill.Target.Y);
        }
    }
}
