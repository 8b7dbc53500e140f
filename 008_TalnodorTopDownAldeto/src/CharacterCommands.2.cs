/*
 * Wraps move, attack, cast and class-selection requests for a seat into simulation commands and
 * passes each to submit. Each command is scheduled at CommandSchedule.NextTick of the current
 * tick() value and gets a fresh commandId(), which is read after the tick.
 */
using Talnodor.TopDown.Core;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Input;
namespace Talnodor.TopDown.Aldeto;
public sealed class CharacterCommands(Func<int> tick,Func<int> commandId,Action<ICommand> submit){public void Move(int seat,float x,float z,bool run=false,bool jump=false)=>submit(new MoveCommand(CommandSchedule.NextTick(tick()),seat,x,z,commandId(),run,jump,false));
public void Attack(int seat,float x,float z)=>submit(new MeleeAttackCommand(CommandSchedule.NextTick(tick()),seat,x,z,commandId(),default(AttackStyleId),false,0f,0f));
public void Cast(int seat,int slot,float x,float z)=>submit(new CastSkillInputCommand(CommandSchedule.NextTick(tick()),seat,slot,x,z,commandId()));
public void SelectClass(int seat,string classId)=>submit(new SelectClassInputCommand(CommandSchedule.NextTick(tick()),seat,classId,commandId()));}
