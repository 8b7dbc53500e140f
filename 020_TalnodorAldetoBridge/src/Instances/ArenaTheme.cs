namespace Talnodor.Aldeto.Bridge.Instances;

/// <summary>
/// Mirrors Godot <c>ArenaTheme</c> — do not renumber (F.6 table).
/// </summary>
public enum ArenaTheme
{
    /// <summary>
    /// Combined themes take their own numbers after the single themes; Custom stays last at 9.
    /// </summary>
    Fortress = 0,
    Forest = 1,
    Ice = 2,
    Lava = 3,
    FortressForest = 4,
    FortressIce = 5,
    WaystoneNeutral = 6,
    ForestLava = 7,
    IceLava = 8,
    Custom = 9,
}
