namespace ElvoLin.Core.Math;

/// <summary>
/// Rotation quaternion (x, y, z, w). Products compose right to left: (a * b).Rotate(v) is
/// a.Rotate(b.Rotate(v)).
/// </summary>
public readonly struct Quaternion
{
    public float X { get; }
    public float Y { get; }
    public float Z { get; }
    public float W { get; }

    public Quaternion(float x, float y, float z, float w)
    {
        X = x; Y = y; Z = z; W = w;
    }

    public static Quaternion Identity => new(0f, 0f, 0f, 1f);

    public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z + W * W);

    /// <summary>A zero-length quaternion normalizes to <see cref="Identity"/>.</summary>
    public Quaternion Normalized()
    {
        float length = Length();
        return length > 1e-12f ? new(X / length, Y / length, Z / length, W / length) : Identity;
    }

    public Quaternion Conjugated() => new(-X, -Y, -Z, W);

    public Vec3 Rotate(Vec3 v)
    {
        // v + 2w(q × v) + 2 q × (q × v), with q the vector part.
        var q = new Vec3(X, Y, Z);
        var t = Vec3.Cross(q, v) * 2f;
        return v + t * W + Vec3.Cross(q, t);
    }

    public static float Dot(Quaternion a, Quaternion b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;

    /// <summary>
    /// Euler angles in degrees applied as X, then Y, then Z about the rotating axes
    /// (q = qx * qy * qz), the decomposition the stance angles are read back with.
    /// </summary>
    public static Quaternion FromEulerDegrees(float x, float y, float z)
    {
        const float half = MathF.PI / 360f;
        var qx = new Quaternion(MathF.Sin(x * half), 0f, 0f, MathF.Cos(x * half));
        var qy = new Quaternion(0f, MathF.Sin(y * half), 0f, MathF.Cos(y * half));
        var qz = new Quaternion(0f, 0f, MathF.Sin(z * half), MathF.Cos(z * half));
        return qx * qy * qz;
    }

    /// <summary>Spherical interpolation along the shorter arc.</summary>
    public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
    {
        float dot = Dot(a, b);
        if (dot < 0f)
        {
            b = new(-b.X, -b.Y, -b.Z, -b.W);
            dot = -dot;
        }
        float wa, wb;
        if (dot > 0.9995f)
        {
            // Nearly parallel: linear blend, normalized below.
            wa = 1f - t;
            wb = t;
        }
        else
        {
            float theta = MathF.Acos(dot);
            float sin = MathF.Sin(theta);
            wa = MathF.Sin((1f - t) * theta) / sin;
            wb = MathF.Sin(t * theta) / sin;
        }
        return new Quaternion(
            a.X * wa + b.X * wb,
            a.Y * wa + b.Y * wb,
            a.Z * wa + b.Z * wb,
            a.W * wa + b.W * wb).Normalized();
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
        a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

}
