using ElvoLin.Core.Models;
using Quaternion = ElvoLin.Core.Math.Quaternion;

namespace ElvoLin.Core.Interop;

/// <summary>
/// Conversions between ElvoLin's legacy 3-axis euler angles (applied as
/// <c>q = qZ · qY · qX</c>) and the current XYZ euler readback
/// (<c>q = qX · qY · qZ</c>).
/// </summary>
public static class LegacyEulerCompat
{
    private const float DegToRad = MathF.PI / 180f;
    private const float RadToDeg = 180f / MathF.PI;

    /// <summary>
    /// Rewrites every stance rotation of <paramref name="project"/> in place from the
    /// legacy convention to the current one.
    /// </summary>
    public static void ConvertProjectLegacyToCurrent(ElvoLinProject project)
    {
        // A null project or stance table is ignored, not treated as an error.
        if (project?.Stances is null)
        {
            return;
        }

        foreach (var stance in project.Stances.Values)
        {
            if (stance?.D3 is null)
            {
                continue;
            }

            foreach (var pose in stance.D3.Values)
            {
                if (pose is null)
                {
                    continue;
                }

                // Goes through a quaternion, so the angles that come back may differ from the
                // input while describing the same pose, especially near ±90° Ry.
                var (rx, ry, rz) = ConvertDegreesLegacyToCurrent(pose.Rx, pose.Ry, pose.Rz);
                pose.Rx = rx;
                pose.Ry = ry;
                pose.Rz = rz;
            }
        }
    }

    /// <summary>
    /// Rewrites every stance rotation of <paramref name="project"/> in place from the
    /// current convention back to the legacy one.
    /// </summary>
    public static void ConvertProjectCurrentToLegacy(ElvoLinProject project)
    {
        if (project?.Stances is null)
        {
            return;
        }

        foreach (var stance in project.Stances.Values)
        {
            if (stance?.D3 is null)
            {
                continue;
            }

            foreach (var pose in stance.D3.Values)
            {
                if (pose is null)
                {
                    continue;
                }

                // Reads the stored angles as the current XYZ order before re-extracting them in
                // the legacy order.
                var (rx, ry, rz) = LegacyDegreesFromQuaternion(
                    Quaternion.FromEulerDegrees(pose.Rx, pose.Ry, pose.Rz));
                pose.Rx = rx;
                pose.Ry = ry;
                pose.Rz = rz;
            }
        }
    }

    /// <summary>
    /// Converts one legacy angle triple (degrees) to the current convention's readback (degrees).
    /// </summary>
    public static (float Ax, float Ay, float Az) ConvertDegreesLegacyToCurrent(float rxDeg, float ryDeg, float rzDeg)
    {
        var (ex, ey, ez) = ExtractXyzRadians(LegacyFromEulerRadians(rxDeg * DegToRad, ryDeg * DegToRad, rzDeg * DegToRad));
        return (ex * RadToDeg, ey * RadToDeg, ez * RadToDeg);
    }

    /// <summary>
    /// The quaternion a legacy angle triple (radians) stands for, applied as
    /// <c>q = qZ · qY · qX</c>.
    /// </summary>
    public static Quaternion LegacyFromEulerRadians(float rx, float ry, float rz)
    {
        var cx = MathF.Cos(rx * 0.5f);
        var sx = MathF.Sin(rx * 0.5f);
        var cy = MathF.Cos(ry * 0.5f);
        var sy = MathF.Sin(ry * 0.5f);
        var cz = MathF.Cos(rz * 0.5f);
        var sz = MathF.Sin(rz * 0.5f);

        // Half-angle product of qZ · qY · qX, written out term by term. Normalizing removes float
        // drift.
        return new Quaternion(
            sx * cy * cz - cx * sy * sz,
            cx * sy * cz + sx * cy * sz,
            cx * cy * sz - sx * sy * cz,
            cx * cy * cz + sx * sy * sz).Normalized();
    }

    /// <inheritdoc cref="LegacyFromEulerRadians"/>
    public static Quaternion LegacyFromEulerDegrees(float rxDeg, float ryDeg, float rzDeg)
        => LegacyFromEulerRadians(rxDeg * DegToRad, ryDeg * DegToRad, rzDeg * DegToRad);

    /// <summary>
    /// Extracts the current convention's XYZ euler angles (radians) from a quaternion,
    /// for <c>q = qX · qY · qZ</c>. Near gimbal lock Rx is pinned to 0 and the remaining
    /// rotation goes to Rz.
    /// </summary>
    public static (float Rx, float Ry, float Rz) ExtractXyzRadians(Quaternion q)
    {
        q = q.Normalized();
        var x = q.X;
        var y = q.Y;
        var z = q.Z;
        var w = q.W;

        var m00 = 1f - 2f * (y * y + z * z);
        var m01 = 2f * (x * y - z * w);
        var m02 = 2f * (x * z + y * w);

        var m10 = 2f * (x * y + z * w);
        var m11 = 1f - 2f * (x * x + z * z);
        var m12 = 2f * (y * z - x * w);

        var m22 = 1f - 2f * (x * x + y * y);

        // Ry comes from asin, so it always lies in [-90°, 90°]. The clamp protects asin from
        // values just past ±1.
        var sy = MathF.Asin(System.Math.Clamp(m02, -1f, 1f));
        float rx, rz;
        // Below this cosine, Rx and Rz lose their separate meaning. The cut-off is roughly Ry
        // beyond ±89.4°.
        if (MathF.Cos(sy) > 0.01f)
        {
            rx = MathF.Atan2(-m12, m22);
            rz = MathF.Atan2(-m01, m00);
        }
        else
        {
            rx = 0f;
            // With Rx fixed at 0, this single angle still rebuilds the same orientation.
            rz = MathF.Atan2(m10, m11);
        }

        return (rx, sy, rz);
    }

    /// <inheritdoc cref="ExtractXyzRadians"/>
    public static (float Rx, float Ry, float Rz) ExtractXyzDegrees(Quaternion q)
    {
        var (rx, ry, rz) = ExtractXyzRadians(q);
        return (rx * RadToDeg, ry * RadToDeg, rz * RadToDeg);
    }

    /// <summary>
    /// Inverse of <see cref="LegacyFromEulerRadians"/>: the legacy angles (radians)
    /// that would produce this quaternion.
    /// </summary>
    public static (float Rx, float Ry, float Rz) ExtractLegacyZyxRadians(Quaternion q)
    {
        q = q.Normalized();
        var x = q.X;
        var y = q.Y;
        var z = q.Z;
        var w = q.W;

        var m00 = 1f - 2f * (y * y + z * z);
        var m01 = 2f * (x * y - z * w);

        var m10 = 2f * (x * y + z * w);
        var m11 = 1f - 2f * (x * x + z * z);

        var m20 = 2f * (x * z - y * w);
        var m21 = 2f * (y * z + x * w);
        var m22 = 1f - 2f * (x * x + y * y);

        // Same range and clamp as in the XYZ extraction, with the pitch read from the opposite
        // matrix corner for the ZYX order.
        var sy = MathF.Asin(System.Math.Clamp(-m20, -1f, 1f));
        float rx, rz;
        if (MathF.Cos(sy) > 0.01f)
        {
            rx = MathF.Atan2(m21, m22);
            rz = MathF.Atan2(m10, m00);
        }
        else
        {
            rx = 0f;
            // Gimbal-lock branch for the legacy order. Rx is pinned to 0 and the whole remaining
            // twist is put in Rz.
            rz = MathF.Atan2(-m01, m11);
        }

        return (rx, sy, rz);
    }

    /// <inheritdoc cref="ExtractLegacyZyxRadians"/>
    public static (float Rx, float Ry, float Rz) LegacyDegreesFromQuaternion(Quaternion q)
    {
        var (rx, ry, rz) = ExtractLegacyZyxRadians(q);
        return (rx * RadToDeg, ry * RadToDeg, rz * RadToDeg);
    }
}
