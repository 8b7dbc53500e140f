using TalvoVia;
using Talnodor.TopDown.Core;
using SFML.System;

namespace Talnodor.TopDown.Talnodor;

/// <summary>Prepares one exact local command after the client has learned the local actor identity.</summary>
public interface ICharacterInput
{
    /// <summary>
    /// pointerOverUi lets the implementation skip world actions for clicks the overlay claimed.
    /// </summary>
    CharacterInput Read(Game game, Vector2f actorWorld, WorldProjection projection,
        bool pointerOverUi);

    /// <summary>
    /// The slots are read from the game each call rather than fixed when the input is created.
    /// </summary>
    IEnumerable<int> SkillSlots(Game game);
}
