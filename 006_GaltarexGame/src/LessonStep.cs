/*
 * Names four lesson steps: move, attack, skill and boss.
 */
namespace Galtarex.Game;

public enum LessonStep
{
    Move,
    Attack,
    Skill,
    Boss
}
