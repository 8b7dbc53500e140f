/*
 * Converts stored bone Euler angles, in degrees, between a legacy convention and the current one
 * by passing each triple through a quaternion, so the orientation stays the same while the three
 * numbers change. The project-level methods walk every stance's D3 rotations and overwrite Rx, Ry
 * and Rz in place, and the degree helpers wrap the radian builders and extractors. Legacy to
 * current builds with LegacyFromEulerRadians and reads back with ExtractXyzRadians. Current to
 * legacy builds with Quaternion.FromEulerDegrees and reads back with ExtractLegacyZyxRadians.
 */
using ElvoLin.Core.Math;
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Interop;

using Math = System.Math;

public static class LegacyEulerCompat
{
    private const float DegToRad = MathF.PI / 180f;
    private const float RadToDeg = 180f / MathF.PI;

    /// <summary>
    /// Mutates the project in place and returns at once for a null project or Stances map. Null
    /// stances, null D3 tables and null rotation entries are skipped, and nothing marks a rotation
    /// as converted, so a second call converts again.
    /// </summary>
    public static void ConvertProjectLegacyToCurrent(ElvoLinProject project)
    {
        if (project?.Stances is null)
            return;

        foreach (StanceData stance in project.Stances.Values)
        {
            if (stance?.D3 is null)
                continue;

            foreach (BoneRotation3D rotation in stance.D3.Values)
            {
                if (rotation is null)
                    continue;

                var converted = ConvertDegreesLegacyToCurrent(rotation.Rx, rotation.Ry, rotation.Rz);
                rotation.Rx = converted.Rx;
                rotation.Ry = converted.Ry;
                rotation.Rz = converted.Rz;
            }
        }
    }

    public static void ConvertProjectCurrentToLegacy(ElvoLinProject project)
    {
        if (project?.Stances is null)
            return;

        foreach (StanceData stance in project.Stances.Values)
        {
            if (stance?.D3 is null)
                continue;

            foreach (BoneRotation3D rotation in stance.D3.Values)
            {
                if (rotation is null)
                    continue;

                // The stored triple is read through Quaternion.FromEulerDegrees as
                // current-convention angles, then re-expressed as legacy angles.
                Quaternion q = Quaternion.FromEulerDegrees(rotation.Rx, rotation.Ry, rotation.Rz);
                (float legacyRx, float legacyRy, float legacyRz) = LegacyDegreesFromQuaternion(q);
                rotation.Rx = legacyRx;
                rotation.Ry = legacyRy;
                rotation.Rz = legacyRz;
            }
        }
    }

    /// <summary>
    /// A pure 90° X turn comes back unchanged. The legacy quaternion is (sin45°, 0, 0, cos45°), so
    /// m02 is 0, m12 is -1 and m22 is 0, and rx is atan2(1, 0) = 90°. Mixed turns yield a different
    /// triple for the same orientation.
    /// </summary>
    public static (float Rx, float Ry, float Rz) ConvertDegreesLegacyToCurrent(float rxDeg, float ryDeg, float rzDeg)
    {
        Quaternion legacy = LegacyFromEulerRadians(rxDeg * DegToRad, ryDeg * DegToRad, rzDeg * DegToRad);
        var (rx, ry, rz) = ExtractXyzRadians(legacy);
        return (rx * RadToDeg, ry * RadToDeg, rz * RadToDeg);
    }

    /// <summary>
    /// Builds a quaternion from Euler radians in the legacy <c>ZYX</c> convention.
    /// </summary>
    public static Quaternion LegacyFromEulerRadians(float rx, float ry, float rz)
    {
        float cx = MathF.Cos(rx * 0.5f), sx = MathF.Sin(rx * 0.5f);
        float cy = MathF.Cos(ry * 0.5f), sy = MathF.Sin(ry * 0.5f);
        float cz = MathF.Cos(rz * 0.5f), sz = MathF.Sin(rz * 0.5f);
        return new Quaternion(
            sx * cy * cz - cx * sy * sz,
            cx * sy * cz + sx * cy * sz,
            cx * cy * sz - sx * sy * cz,
            cx * cy * cz + sx * sy * sz
        ).Normalized();
    }

    public static Quaternion LegacyFromEulerDegrees(float rxDeg, float ryDeg, float rzDeg)
        => LegacyFromEulerRadians(rxDeg * DegToRad, ryDeg * DegToRad, rzDeg * DegToRad);

    public static (float X, float Y, float Z) ExtractXyzRadians(Quaternion q)
    {
        // Normalizing first keeps the matrix entries those of a true rotation, so m02 stays close
        // to the range Asin accepts.
        q = q.Normalized();
        float x = q.X, y = q.Y, z = q.Z, w = q.W;
        // Only the entries the X-then-Y-then-Z decomposition needs are built. Here m02 equals
        // sin(ry).
        float m00 = 1f - 2f * (y * y + z * z);
        float m01 = 2f * (x * y - z * w);
        float m02 = 2f * (x * z + y * w);
        float m10 = 2f * (x * y + z * w);
        float m11 = 1f - 2f * (x * x + z * z);
        float m12 = 2f * (y * z - x * w);
        float m22 = 1f - 2f * (x * x + y * y);

        // The clamp stops Asin returning NaN when float rounding pushes m02 just past ±1.
        float ry = MathF.Asin(Math.Clamp(m02, -1f, 1f));
        float rx;
        float rz;
        // Below cos 0.01, about |ry| > 89.4°, the X and Z axes line up (gimbal lock). rx is fixed
        // at 0, and the whole remaining turn is read into rz from m10 and m11.
        if (MathF.Cos(ry) > 0.01f)
        {
            rx = MathF.Atan2(-m12, m22);
            rz = MathF.Atan2(-m01, m00);
        }
        else
        {
            rx = 0f;
            rz = MathF.Atan2(m10, m11);
        }
        return (rx, ry, rz);
    }

    public static (float Rx, float Ry, float Rz) ExtractXyzDegrees(Quaternion q)
    {
        var (rx, ry, rz) = ExtractXyzRadians(q);
        return (rx * RadToDeg, ry * RadToDeg, rz * RadToDeg);
    }

    /// <summary>
    /// Inverse of <see cref="LegacyFromEulerRadians"/> for the legacy ZYX convention.
    /// </summary>
    public static (float X, float Y, float Z) ExtractLegacyZyxRadians(Quaternion q)
    {
        q = q.Normalized();
        float x = q.X, y = q.Y, z = q.Z, w = q.W;
        float m00 = 1f - 2f * (y * y + z * z);
        float m01 = 2f * (x * y - z * w);
        float m02 = 2f * (x * z + y * w);
        float m10 = 2f * (x * y + z * w);
        float m11 = 1f - 2f * (x * x + z * z);
        float m20 = 2f * (x * z - y * w);
        float m22 = 1f - 2f * (x * x + y * y);
        float m21 = 2f * (y * z + x * w);

        // For the Z-Y-X order, sin(ry) sits in -m20 rather than m02, so pitch is taken from the
        // bottom-left entry.
        float ry = MathF.Asin(Math.Clamp(-m20, -1f, 1f));
        float rx;
        float rz;
        // This uses the same 0.01 gimbal threshold as ExtractXyzRadians. In lock, rx is 0 and rz
        // absorbs the combined turn from m01 and m11.
        if (MathF.Cos(ry) > 0.01f)
        {
            rx = MathF.Atan2(m21, m22);
            rz = MathF.Atan2(m10, m00);
        }
        else
        {
            rx = 0f;
            rz = MathF.Atan2(-m01, m11);
        }
        return (rx, ry, rz);
    }

    public static (float Rx, float Ry, float Rz) LegacyDegreesFromQuaternion(Quaternion q)
    {
        var (rx, ry, rz) = ExtractLegacyZyxRadians(q);
        return (rx * RadToDeg, ry * RadToDeg, rz * RadToDeg);
    }
}
