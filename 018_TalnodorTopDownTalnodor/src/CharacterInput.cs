namespace Talnodor.TopDown.Talnodor;

/// <summary>Smoothed local motion and optional combat state. An injected source may override every member.</summary>
public readonly record struct CharacterInput(float X, float Z, bool Run, bool Jump, bool Attack, float AimX, float AimZ);
