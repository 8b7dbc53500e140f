using SFML.System;
using SFML.Window;
using TalvoVia;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Talnodor;

namespace Galtarex.Game;

/// <summary>
/// The challenger's keys as the legend shows them: the chosen layout's movement keys or the arrows, Shift to
/// run, Ctrl to jump, the left button to attack and 1–5 for the skill slots. The layout is read on every frame,
/// so a settings change applies at once.
/// </summary>
internal sealed class LayoutCharacterInput : ICharacterInput
{
    private static readonly Keyboard.Key[] Skills =
        [Keyboard.Key.Num1, Keyboard.Key.Num2, Keyboard.Key.Num3, Keyboard.Key.Num4, Keyboard.Key.Num5];

    public CharacterInput Read(TalvoVia.Game game, Vector2f actorWorld, WorldProjection projection, bool pointerOverUi)
    {
        var letters = Bound(KeyboardLayout.Move, Keyboard.Key.LControl).Read(game, actorWorld, projection, pointerOverUi);
        var arrowed = Bound(KeyboardLayout.Arrows, Keyboard.Key.RControl).Read(game, actorWorld, projection, pointerOverUi);
        return letters with
        {
            X = Math.Clamp(letters.X + arrowed.X, -1f, 1f),
            Z = Math.Clamp(letters.Z + arrowed.Z, -1f, 1f),
            Jump = letters.Jump || arrowed.Jump,
        };
    }

    public IEnumerable<int> SkillSlots(TalvoVia.Game game) => new DefaultCharacterInput(new InputBindings(Skills: Skills)).SkillSlots(game);

    private static DefaultCharacterInput Bound(IReadOnlyList<Keyboard.Key> keys, Keyboard.Key jump) =>
        new(new InputBindings(keys[0], keys[1], keys[2], keys[3], Keyboard.Key.LShift, jump,
            Skills: Skills, AdditionalRunKeys: [Keyboard.Key.RShift]));
}
