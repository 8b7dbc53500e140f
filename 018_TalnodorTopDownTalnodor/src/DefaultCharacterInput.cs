/*
 * Turns the current keyboard and mouse state into a CharacterInput each frame. Opposing direction
 * keys net to -1, 0 or 1 on each axis, and run can come from the main key or from any extra run
 * key. The attack flag needs a left click that is not over the UI and a non-zero aim vector.
 * SkillSlots yields the zero-based index of each skill key pressed this frame.
 */
using TalvoVia;
using SFML.System;
using SFML.Window;
using System.Numerics;
using Talnodor.TopDown.Core;

namespace Talnodor.TopDown.Talnodor;

/// <summary>Immediate keyboard/mouse input converted to canonical, testable intent.</summary>
public sealed class DefaultCharacterInput(InputBindings? bindings = null) : ICharacterInput
{
    private readonly InputBindings _bindings = bindings ?? new InputBindings();
    public CharacterInput Read(Game game, Vector2f actorWorld, WorldProjection projection, bool pointerOverUi)
    {
        var mouse = projection.ToWorld(game.MouseWorldPosition);
        var aim = CharacterMotion.Aim(new Vector2(actorWorld.X, actorWorld.Y), new Vector2(mouse.X, mouse.Z));
        // Holding both Left and Right gives 1 - 1 = 0, so opposing keys cancel and neither wins.
        var moveX = (game.IsKeyDown(_bindings.Right) ? 1f : 0f) - (game.IsKeyDown(_bindings.Left) ? 1f : 0f);
        var moveY = (game.IsKeyDown(_bindings.Down) ? 1f : 0f) - (game.IsKeyDown(_bindings.Up) ? 1f : 0f);
        var run = game.IsKeyDown(_bindings.Run) || _bindings.AdditionalRunKeys?.Any(game.IsKeyDown) == true;
        return new(moveX, moveY, run, game.IsKeyPressed(_bindings.Jump), !pointerOverUi && game.IsMouseButtonPressed(Mouse.Button.Left) && aim.LengthSquared() > 0f, aim.X, aim.Y);
    }
    public IEnumerable<int> SkillSlots(Game game)
    {
        // Without configured skills, keys 1 to 4 map to slots 0 to 3.
        var keys = _bindings.Skills ?? [Keyboard.Key.Num1, Keyboard.Key.Num2, Keyboard.Key.Num3, Keyboard.Key.Num4];
        for (var slot = 0; slot < keys.Length; slot++) if (game.IsKeyPressed(keys[slot])) yield return slot;
    }
}
