/*
 * Names the three tools a master can select: possess, spawn, trap.
 */
namespace Galtarex.Game;

public enum MasterTool
{
    Possess,
    Spawn,
    Trap
}
