using SFML.Window;

namespace Talnodor.TopDown.Talnodor;

/// <summary>Player controls. Keys are configuration; intent and action rules stay in Core.</summary>
public sealed record InputBindings(
    Keyboard.Key Up = Keyboard.Key.W,      Keyboard.Key Left = Keyboard.Key.A,
    Keyboard.Key Down = Keyboard.Key.S,     Keyboard.Key Right = Keyboard.Key.D,
    Keyboard.Key Run = Keyboard.Key.LShift, Keyboard.Key Jump = Keyboard.Key.Space,
    Keyboard.Key[]? Skills = null, Keyboard.Key[]? AdditionalRunKeys = null);
