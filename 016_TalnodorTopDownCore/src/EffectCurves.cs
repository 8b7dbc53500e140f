namespace Talnodor.TopDown.Core;

/// <summary>
/// An RGBA colour sampled by effect colour curves.
/// </summary>
public readonly record struct EffectColor(float R, float G, float B, float A = 1f)
{
    /// <summary>Componentwise lerp; t clamping is the caller's job.</summary>
    public static EffectColor Lerp(EffectColor from, EffectColor to, float t)
        => new(
            from.R + (to.R - from.R) * t, from.G + (to.G - from.G) * t,
            from.B + (to.B - from.B) * t, from.A + (to.A - from.A) * t);
}

/// <summary>
/// Piecewise-linear float curve sampled over an envelope's life (NEW-11): keys
/// rise in time from 0 to 1, values are finite, count is 1–32. Life past the
/// last key holds the last value.
/// </summary>
public sealed class EffectCurve
{
    private readonly (float Time, float Value)[] _keys;

    /// <summary>Validating constructor; inputs are true argument errors.</summary>
    public EffectCurve(params (float Time, float Value)[] keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        if (keys.Length is < 1 or > 32)
        {
            throw new ArgumentException("A curve has 1 to 32 keys.", nameof(keys));
        }
        for (var i = 0; i < keys.Length; i++)
        {
            // The range pattern also rejects a NaN time. Times must strictly rise, so Sample never
            // divides by a zero span. The first key need not sit at 0, nor the last at 1.
            if (!float.IsFinite(keys[i].Value) || keys[i].Time is not (>= 0f and <= 1f)
                || (i > 0 && keys[i].Time <= keys[i - 1].Time))
            {
                throw new ArgumentException(
                    "Curve times rise from 0 to 1 and values are finite.", nameof(keys));
            }
        }
        // Copying the array means later changes to the caller's array cannot bypass the checks
        // above.
        _keys = keys.ToArray();
    }

    /// <summary>One-key constant curve.</summary>
    public static EffectCurve Constant(float value) => new((0f, value));

    /// <summary>Two-key straight line from <paramref name="from"/> to <paramref name="to"/>.</summary>
    public static EffectCurve Line(float from, float to) => new((0f, from), (1f, to));

    /// <summary>Value at normalized life (&lt;= first key time → first key; &gt; last → last key).</summary>
    public float Sample(float life)
    {
        // A NaN life fails every comparison, so it falls through to the last key's value.
        if (life <= _keys[0].Time) { return _keys[0].Value; }
        for (var i = 1; i < _keys.Length; i++)
        {
            if (life <= _keys[i].Time)
            {
                var (t0, v0) = _keys[i - 1];
                // With keys (0, 0) and (0.5, 1), a life of 0.25 gives 0.5.
                return v0 + (_keys[i].Value - v0) * ((life - t0) / (_keys[i].Time - t0));
            }
        }
        return _keys[^1].Value;
    }

    /// <summary>Largest key value — the renderer sizes pool capacity from this for scale curves.</summary>
    public float Peak => _keys.Max(key => key.Value);
}

/// <summary>
/// <see cref="EffectCurve"/> for colours: keys rise in time, channels stay in
/// 0..1, repeated times are rejected — a colour-interpolating renderer can never
/// receive out-of-gamut production data (NEW-11).
/// </summary>
public sealed class EffectColorCurve
{
    private readonly (float Time, EffectColor Color)[] _keys;

    /// <summary>Validating constructor.</summary>
    public EffectColorCurve(params (float Time, EffectColor Color)[] keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        if (keys.Length is < 1 or > 32)
        {
            throw new ArgumentException("A curve has 1 to 32 keys.", nameof(keys));
        }
        for (var i = 0; i < keys.Length; i++)
        {
            var c = keys[i].Color;
            // The range patterns reject NaN channels as well as out-of-range ones.
            if (c.R is not (>= 0f and <= 1f) || c.G is not (>= 0f and <= 1f) || c.B is not (>= 0f and <= 1f)
                || c.A is not (>= 0f and <= 1f) || keys[i].Time is not (>= 0f and <= 1f)
                || (i > 0 && keys[i].Time <= keys[i - 1].Time))
            {
                throw new ArgumentException(
                    "Curve times rise from 0 to 1 and channels stay in 0..1.", nameof(keys));
            }
        }
        // The copy keeps the validated keys out of the caller's reach.
        _keys = keys.ToArray();
    }

    /// <summary>One-key constant curve.</summary>
    public static EffectColorCurve Constant(EffectColor value) => new((0f, value));

    /// <summary>Colour at normalized life.</summary>
    public EffectColor Sample(float life)
    {
        // A NaN life falls through to the last colour, as in EffectCurve.
        if (life <= _keys[0].Time) { return _keys[0].Color; }
        for (var i = 1; i < _keys.Length; i++)
        {
            if (life <= _keys[i].Time)
            {
                var (t0, c0) = _keys[i - 1];
                // Here life is above t0 and at most this key's time, so t lies in (0, 1]. Lerp
                // between two in-range colours therefore stays in 0..1 without clamping.
                return EffectColor.Lerp(c0, _keys[i].Color, (life - t0) / (_keys[i].Time - t0));
            }
        }
        return _keys[^1].Color;
    }
}
