/*
 * Draws each actor as a circle with a 16-unit radius at its projected position, and reuses one
 * shape for every actor drawn.
 */
using TalvoVia;
using Talnodor.TopDown.Core;
using SFML.Graphics;
using SFML.System;

namespace Talnodor.TopDown.Talnodor;

public sealed class CircleActorRenderer:IActorRenderer, System.IDisposable {
	readonly CircleShape _body=new(16);

	public void Draw(Game game, ActorPresentation actor, WorldProjection projection) {
		_body.Position=projection.ToScreen(actor.X, actor.Z);
		// An origin equal to the radius puts the centre of the circle on the projected point.
		_body.Origin=new Vector2f(16, 16);
		// Dead actors are grey whatever their kind. Living players are blue and all other living
		// actors are red-orange.
		_body.FillColor=!actor.Alive
			? new Color(90, 90, 90)
			: actor.Key.Kind==ActorKind.Player
				? new Color(85, 170, 225)
				: new Color(215, 105, 80);
		game.Target.Draw(_body);
	}

	public void Dispose()=>_body.Dispose();
}
