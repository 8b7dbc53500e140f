/*
 * Reads a fixed set of keyboard and mouse bindings into movement axes, run, jump, attack and aim
 * values. It also reports which skill keys went down this frame, by index, with keys 1 to 4 as the
 * default.
 */
using System.Collections.Generic;
using System.Linq;
using Core=Talnodor.TopDown.Core;
using TalvoVia;
using SFML.Window;
using SysVector=System.Numerics.Vector2;

namespace Talnodor.TopDown.Talnodor;

public sealed class DefaultCharacterInput:ICharacterInput {
	readonly InputBindings _bindings;

	public DefaultCharacterInput(InputBindings? bindings=null)=>_bindings=bindings??new InputBindings(Keyboard.Key.W, Keyboard.Key.A, Keyboard.Key.S, Keyboard.Key.D, Keyboard.Key.LShift, Keyboard.Key.Space);

	public CharacterInput Read(Game game, SFML.System.Vector2f actorWorld, WorldProjection projection, bool pointerOverUi) {
		var cursor=projection.ToWorld(game.MouseWorldPosition);
		var aim=Core.CharacterMotion.Aim(new SysVector(actorWorld.X, actorWorld.Y), new SysVector(cursor.X, cursor.Z));
		// Opposite keys cancel out, so each axis is -1, 0 or 1. Holding both D and A gives 0.
		float x=(game.IsKeyDown(_bindings.Right)?1:0)-(game.IsKeyDown(_bindings.Left)?1:0);
		// Down minus Up, so W gives -1 on z.
		float z=(game.IsKeyDown(_bindings.Down)?1:0)-(game.IsKeyDown(_bindings.Up)?1:0);
		bool run=game.IsKeyDown(_bindings.Run)||(_bindings.AdditionalRunKeys?.Any(game.IsKeyDown)??false);
		bool jump=game.IsKeyPressed(_bindings.Jump);
		// Attack needs a left-click press while the pointer is off the UI and a nonzero aim. A
		// cursor exactly on the actor gives no attack.
		bool attack=!pointerOverUi&&game.IsMouseButtonPressed(Mouse.Button.Left)&&aim.LengthSquared()>0;
		return new CharacterInput(x, z, run, jump, attack, aim.X, aim.Y);
	}

	public IEnumerable<int> SkillSlots(Game game) {
		var keys=_bindings.Skills??[Keyboard.Key.Num1, Keyboard.Key.Num2, Keyboard.Key.Num3, Keyboard.Key.Num4];
		// Yields the zero-based slot index, so the key in the third slot yields 2.
		for(int i=0;i<keys.Length;++i) if(game.IsKeyPressed(keys[i])) yield return i;
	}
}
