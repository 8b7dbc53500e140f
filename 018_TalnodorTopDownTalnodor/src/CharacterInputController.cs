/*
 * Turns one frame of character input into a PlayerActionFrame for the action controller. Update
 * stops all actions when the actor is unavailable or the keyboard is taken elsewhere. Otherwise it
 * reads the injectable input source, packs run, jump and attack into motion flags, and adds the
 * cursor's world position and the current skill slots.
 */
using TalvoVia;
using Talnodor.TopDown.Core;
using SFML.System;

namespace Talnodor.TopDown.Talnodor;

/// <summary>Local controller; another input source may be injected.</summary>
public sealed class CharacterInputController
{
    private readonly WorldProjection _projection;
    public ICharacterInput Input { get; set; }
    public PlayerActionController Actions { get; }
    public WorldProjection Projection => _projection;

    public CharacterInputController(ICommandSink<PlayerAction> commands, int slots, ICharacterInput? input = null, WorldProjection? projection = null)
    {
        Input = input ?? new DefaultCharacterInput();
        _projection = projection ?? new();
        Actions = new(commands, slots);
    }

    public void Update(Game game, Vector2f actorWorld, bool actorAvailable, bool pointerConsumed, bool keyboardConsumed)
    {
        if (!actorAvailable) { Actions.Stop(); return; }
        if (keyboardConsumed) { Actions.Stop(); return; }
        var input = Input.Read(game, actorWorld, _projection, pointerConsumed);
        // The cursor is converted with the same projection that the input source received, so aim
        // and cursor share one world scale.
        var cursor = _projection.ToWorld(game.MouseWorldPosition);
        var flags = (input.Run ? PlayerMotionFlags.Run : 0) | (input.Jump ? PlayerMotionFlags.Jump : 0) | (input.Attack ? PlayerMotionFlags.Attack : 0);
        Actions.Update(new PlayerActionFrame(
            new(input.X, input.Z), flags, new(input.AimX, input.AimZ), new(cursor.X, cursor.Z), [.. Input.SkillSlots(game)]));
    }
}
