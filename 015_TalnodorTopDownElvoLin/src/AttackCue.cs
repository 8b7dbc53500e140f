namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// An own-attack cue around the body: a wedge from <see cref="Inner"/> to <see cref="Outer"/> metres over
/// ±<see cref="HalfArc"/> radians, with a faint fill, a bright edge at the reach and a sweep between
/// <see cref="SweepTail"/> and <see cref="SweepHead"/> (shares of the arc from its leading side).
/// </summary>
public readonly record struct AttackCueShape(float Inner, float Outer, float HalfArc, float Fill, float Edge,
    float Sweep = 0f, float SweepTail = 0f, float SweepHead = 0f);

/// <summary>Shapes of the own-attack cue: the resting aim, a melee swing and a ranged shot, by swing stage.</summary>
public static class AttackCue
{
    const int Windup = 0, Strike = 1;
    /// <summary>A shot's lane is never wider than this many degrees.</summary>
    const float ShotLaneDegrees = 8f;

    /// <summary>The resting wedge: the swing's footprint, before any attack.</summary>
    public static AttackCueShape Aim(float radiusMetres, float reachMetres, float arcDegrees) =>
        new(radiusMetres, radiusMetres + Reach(reachMetres), HalfArc(arcDegrees), .18f, .6f);

    /// <summary>
    /// A melee swing: the windup gathers the wedge, the strike sweeps through the arc with its head at
    /// the progress, and the recovery lets the swept arc fade.
    /// </summary>
    public static AttackCueShape Swing(float radiusMetres, float reachMetres, float arcDegrees, int stage, float progress)
    {
        float p = Progress(progress);
        var shape = Aim(radiusMetres, reachMetres, arcDegrees);
        return stage switch
        {
            Windup => shape with { Fill = .18f + .22f * p, Edge = .6f + .4f * p },
            Strike => shape with { Edge = 1f, Sweep = 1f, SweepTail = Math.Max(0f, p - .4f), SweepHead = p },
            _ => shape with { Fill = .18f * (1f - p), Edge = 1f - p, Sweep = 1f - p, SweepTail = Math.Min(1f, .6f + .4f * p), SweepHead = 1f }
        };
    }

    /// <summary>A ranged shot: a narrow lane that fills while drawn and flashes whole on release.</summary>
    public static AttackCueShape Shot(float radiusMetres, float reachMetres, float arcDegrees, int stage, float progress)
    {
        float p = Progress(progress);
        var shape = Aim(radiusMetres, reachMetres, Math.Min(arcDegrees, ShotLaneDegrees));
        return stage switch
        {
            Windup => shape with { Fill = .12f + .2f * p, Edge = .5f + .5f * p },
            Strike => shape with { Edge = 1f, Sweep = 1f, SweepTail = 0f, SweepHead = 1f },
            _ => shape with { Fill = .12f * (1f - p), Edge = 1f - p, Sweep = 1f - p, SweepTail = 0f, SweepHead = 1f }
        };
    }

    static float Reach(float metres) => float.IsFinite(metres) ? Math.Max(0f, metres) : 0f;
    static float HalfArc(float degrees) => (float.IsFinite(degrees) ? Math.Clamp(degrees, 0f, 360f) : 0f) * MathF.PI / 360f;
    static float Progress(float progress) => float.IsFinite(progress) ? Math.Clamp(progress, 0f, 1f) : 0f;
}
