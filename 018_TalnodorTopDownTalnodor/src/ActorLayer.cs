/*
 * Draws every actor that the supplied function returns, on each call, through a replaceable
 * renderer and a shared projection; this layer keeps no per-frame state, so its update does
 * nothing.
 */
using System.Collections.Generic;
using TalvoVia;

namespace Talnodor.TopDown.Talnodor;

public sealed class ActorLayer:IClientLayer {
	readonly System.Func<IEnumerable<Core.ActorPresentation>> _actors;

	public ActorLayer(System.Func<IEnumerable<Core.ActorPresentation>> actors, IActorRenderer renderer, WorldProjection? projection=null) {
		_actors=actors;
		Renderer=renderer;
		Projection=projection??new WorldProjection();
	}

	public IActorRenderer Renderer { get; set; }
	public WorldProjection Projection { get; }
	public void Update(float seconds) { }

	public void Draw(Game game) {
		foreach(var actor in _actors())
			Renderer.Draw(game, actor, Projection);
	}
}
