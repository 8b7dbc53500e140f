/*
 * Draws actors each frame. ActorLayer asks its callback for a fresh actor sequence on every Draw
 * and hands each actor, with its projection, to a swappable IActorRenderer. CircleActorRenderer is
 * one such renderer and reuses a single circle shape for every call.
 */
using TalvoVia;
using Talnodor.TopDown.Core;
using SFML.Graphics;
using SFML.System;

namespace Talnodor.TopDown.Talnodor;

/// <summary>Draws each actor as a coloured circle.</summary>
public sealed class CircleActorRenderer : IActorRenderer, IDisposable
{
    private readonly CircleShape _body = new(16);
    public void Draw(Game game, ActorPresentation actor, WorldProjection projection)
    {
        _body.Position = projection.ToScreen(actor.X, actor.Z);
        // The origin equals the 16-pixel radius, so the circle is centred on the projected ground
        // point instead of hanging from its top-left corner.
        _body.Origin = new Vector2f(16, 16);
        // Dead actors are grey whatever their kind; living players are blue and all other living
        // actors are red.
        _body.FillColor = !actor.Alive
            ? new Color(90, 90, 90)
            : actor.Key.Kind == ActorKind.Player
                ? new Color(85, 170, 225)
                : new Color(215, 105, 80);
        game.Target.Draw(_body);
    }
    public void Dispose() => _body.Dispose();
}

/// <summary>Draws actors with caller-owned presentation state. Rendering only.</summary>
public sealed class ActorLayer : IClientLayer
{
    private readonly Func<IEnumerable<ActorPresentation>> _actors;
    public ActorLayer(Func<IEnumerable<ActorPresentation>> actors, IActorRenderer renderer, WorldProjection? projection = null)
    {
        _actors = actors;
        Renderer = renderer;
        Projection = projection ?? new WorldProjection();
    }
    public IActorRenderer Renderer { get; set; }
    public WorldProjection Projection { get; }
    public void Update(float seconds) { }
    public void Draw(Game game)
    {
        foreach (var actor in _actors()) Renderer.Draw(game, actor, Projection);
    }
}
