/*
 * Turns one frame of player input into a PlayerActionFrame for the action controller, which sends
 * commands to the supplied sink. The controller's Stop is called instead whenever there is no
 * actor or the keyboard is held by something else.
 */
using System.Linq;
using System.Numerics;
using Core=Talnodor.TopDown.Core;
using TalvoVia;
using SFML.System;

namespace Talnodor.TopDown.Talnodor;

public sealed class CharacterInputController {
	public ICharacterInput Input { get; set; }
	public Core.PlayerActionController Actions { get; }
	public WorldProjection Projection { get; }

	public CharacterInputController(Core.ICommandSink<Core.PlayerAction> commands, int slots, ICharacterInput? input=null, WorldProjection? projection=null) {
		Input=input??new DefaultCharacterInput();
		Projection=projection??new WorldProjection();
		Actions=new Core.PlayerActionController(commands, slots);
	}

	public void Update(Game game, Vector2f actorWorld, bool actorAvailable, bool pointerConsumed, bool keyboardConsumed) {
		// The actor check comes before the keyboard check, and both return before any input is
		// read.
		if(!actorAvailable) {
			Actions.Stop();
			return;
		}
		if(keyboardConsumed) {
			Actions.Stop();
			return;
		}
		var input=Input.Read(game, actorWorld, Projection, pointerConsumed);
		var cursor=Projection.ToWorld(game.MouseWorldPosition);
		// Each true input adds its own flag. For example, Run and Attack give Run|Attack, and no
		// input gives 0.
		var flags=(input.Run ? Core.PlayerMotionFlags.Run : 0)|(input.Jump ? Core.PlayerMotionFlags.Jump : 0)|(input.Attack ? Core.PlayerMotionFlags.Attack : 0);
		Actions.Update(new Core.PlayerActionFrame(
			new Vector2(input.X, input.Z),
			flags,
			new Vector2(input.AimX, input.AimZ),
			new Vector2(cursor.X, cursor.Z),
			Input.SkillSlots(game).ToArray()));
	}
}
