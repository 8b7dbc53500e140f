using System;

namespace Talnodor.TopDown.Core;

/// <summary>
/// Names of the procedural atlases for effect sprites.
/// </summary>
public static class EffectTexture
{
    public const string Soft = "soft";
    public const string Ring = "ring";
    public const string Streak = "streak";
    public const string Bar = "bar";
    public const string Disc = "disc";
    public const string Arc = "arc";

    /// <summary>Fraction of the ring atlas radius to its centre line.</summary>
    public const float RingRadius = 0.88f;

    /// <summary>Fraction of the atlas radius the disc reaches.</summary>
    public const float DiscRadius = 0.9f;

    /// <summary>Fraction of the atlas radius the arc reaches.</summary>
    public const float ArcRadius = 0.55f;

    /// <summary>Half the arc's opening, 60 degrees.</summary>
    public const float ArcHalfAngle = MathF.PI / 3f;
}
