/*
 * Declares the per-frame hooks the client calls: input and layer updates, world and GUI drawing,
 * per-actor rendering, and steering a camera toward a target point.
 */
using TalvoVia;
using Talnodor.TopDown.Core;
using SFML.System;

namespace Talnodor.TopDown.Talnodor;

public interface IClientInput { void Update(Game game, float seconds); }
public interface IClientLayer { void Update(float seconds); void Draw(Game game); }
public interface IClientGuiLayer { void DrawGui(Game game); }
public interface IActorRenderer { void Draw(Game game, ActorPresentation actor, WorldProjection projection); }
public interface ICameraPolicy { void Update(Camera camera, Vector2f target, float seconds); }
