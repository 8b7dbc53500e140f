using System.Numerics;

namespace Talnodor.TopDown.Core;

/// <summary>An effect instance reference; stale handles are no-ops.</summary>
public readonly record struct EffectHandle(int Slot, uint Generation)
{
    /// <summary>
    /// Play never issues generation 0, so only default or None handles report IsNone.
    /// </summary>
    public bool IsNone => Generation == 0;
}

/// <summary>Backend-neutral, value-copied command item. Texture is resolved by the consumer.</summary>
public readonly record struct EffectDrawItem(
    Vector2 Position, Vector2 Size, float Rotation, EffectColor Color, string Texture, EffectBlend Blend);
