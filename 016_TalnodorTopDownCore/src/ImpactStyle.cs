namespace Talnodor.TopDown.Core;

/// <summary>
/// An authored hit reaction (NEW-12): how long it lasts and how far the body squashes, bulges
/// and recoils. <see cref="CharacterMotion"/> caps each value, so no style can distort a body.
/// </summary>
public sealed record ImpactStyle(float Duration, float Compression, float Expansion, float Recoil);
