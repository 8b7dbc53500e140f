/*
 * Each method wraps a player input for a seat in a command and passes it to the submit delegate,
 * stamped with a tick derived from the current tick and a fresh id drawn from the id delegate on
 * every call.
 */
using BrileTec.Simulation.Input;
using Talnodor.TopDown.Core;

namespace Talnodor.TopDown.Aldeto;

public sealed class CharacterCommands
{
    private readonly Func<int> _tick;
    private readonly Func<int> _commandId;
    private readonly Action<ICommand> _submit;
    public CharacterCommands(Func<int> tick, Func<int> commandId, Action<ICommand> submit) => (_tick, _commandId, _submit) = (tick, commandId, submit);
    /// <summary>
    /// The final false is fixed for every move sent through this class; run and jump default to
    /// off.
    /// </summary>
    public void Move(int seat, float x, float z, bool run = false, bool jump = false) => _submit(new MoveCommand(CommandSchedule.NextTick(_tick(), 0, 1), seat, x, z, _commandId(), run, jump, false));
    public void Attack(int seat, float x, float z) => _submit(new MeleeAttackCommand(CommandSchedule.NextTick(_tick(), 0, 1), seat, x, z, _commandId())); public void Cast(int seat, int slot, float x, float z) => _submit(new CastSkillInputCommand(CommandSchedule.NextTick(_tick(), 0, 1), seat, slot, x, z, _commandId())); public void SelectClass(int seat, string classId) => _submit(new SelectClassInputCommand(CommandSchedule.NextTick(_tick(), 0, 1), seat, classId, _commandId()));
}
