using System.Numerics;

namespace Talnodor.TopDown.Core;

/// <summary>One particle emitter of an authored effect.</summary>
public sealed record EmitterSpec
{
    public string Id { get; init; } = "emitter";
    public string Texture { get; init; } = "soft";
    public EffectShape Shape { get; init; } = EffectShape.Point;
    /// <summary>
    /// For Circle shapes, X and Y are radii. Both must be non-negative and Y no larger than X.
    /// </summary>
    public Vector2 Extent { get; init; }
    public Vector2 Offset { get; init; }
    public float Delay { get; init; }
    /// <summary>0 means until the effect stops.</summary>
    public float Duration { get; init; }
    public int Burst { get; init; }
    public float Rate { get; init; }
    /// <summary>
    /// The defaults pass the definition's lifetime check: the minimum is at least 0.001 and the
    /// maximum is not below it.
    /// </summary>
    public float LifetimeMin { get; init; } = 0.3f;
    public float LifetimeMax { get; init; } = 0.6f;
    public float SpeedMin { get; init; }
    public float SpeedMax { get; init; }
    public float Direction { get; init; }
    /// <summary>
    /// A full circle by default, so particles leave in every direction. The definition accepts up
    /// to 2π.
    /// </summary>
    public float Spread { get; init; } = MathF.PI * 2f;
    public Vector2 Gravity { get; init; }
    public float Drag { get; init; } = 2f;
    public float Rotation { get; init; }
    public float AngularVelocity { get; init; }
    public Vector2 Size { get; init; } = new(8, 8);
    /// <summary>
    /// Must lie between 0 and 1.
    /// </summary>
    public float SizeFloor { get; init; } = 1f;
    public EffectCurve SizeOverLife { get; init; } = EffectCurve.Constant(1);
    public EffectCurve OpacityOverLife { get; init; } = EffectCurve.Line(1, 0);
    public EffectColorCurve ColorOverLife { get; init; } =
        EffectColorCurve.Constant(new EffectColor(1, 1, 1, 1));
    public EffectBlend Blend { get; init; } = EffectBlend.Additive;
    public EffectAttachment Attachment { get; init; }
    /// <summary>Draw order among the effect's emitters. Ascending = back to front.</summary>
    public int Layer { get; init; }
    public bool AlignToVelocity { get; init; }
    /// <summary>Emit outward from the shape's centre.</summary>
    public bool Radial { get; init; }
    /// <summary>A constant velocity added to every particle.</summary>
    public Vector2 Drift { get; init; }
    /// <summary>Keep flat billboards upright in the pitched view.</summary>
    public bool Upright { get; init; }
}
