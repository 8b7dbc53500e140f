using System.Numerics;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>Measures painted regions once placed: where a landmark lands and how far two outlines are apart.</summary>
public static class PaintedContact
{
    /// <summary>An art-pixel point of a part, placed as the part is: scaled about its origin, turned and offset.</summary>
    public static Vector2 Transform(RigAttachmentLandmark local, ModularRigPart part, in RigPartPlace place)
    {
        var (x, y) = RigPartPlacement.Rotate((local.X - part.OriginX) * place.ScaleX,
            (local.Y - part.OriginY) * place.ScaleY, place.RotationDegrees);
        return new Vector2(place.OffsetX + x, place.OffsetY + y);
    }

    /// <summary>The gap between two closed outlines; zero when they touch or overlap.</summary>
    public static float Distance(ReadOnlySpan<Vector2> a, ReadOnlySpan<Vector2> b)
    {
        if (a.IsEmpty || b.IsEmpty) return float.PositiveInfinity;
        foreach (var point in a) if (Contains(b, point)) return 0f;
        foreach (var point in b) if (Contains(a, point)) return 0f;
        float best = float.PositiveInfinity;
        for (int i = 0; i < a.Length; i++)
            for (int j = 0; j < b.Length; j++)
            {
                best = MathF.Min(best, ToSegment(a[i], b[j], b[(j + 1) % b.Length]));
                best = MathF.Min(best, ToSegment(b[j], a[i], a[(i + 1) % a.Length]));
            }
        return best;
    }

    /// <summary>Even-odd test of a point against a closed outline.</summary>
    public static bool Contains(ReadOnlySpan<Vector2> polygon, Vector2 point)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            var p = polygon[i];
            var q = polygon[j];
            if ((p.Y > point.Y) != (q.Y > point.Y) &&
                point.X < (q.X - p.X) * (point.Y - p.Y) / (q.Y - p.Y) + p.X)
                inside = !inside;
        }
        return inside;
    }

    static float ToSegment(Vector2 point, Vector2 start, Vector2 end)
    {
        var along = end - start;
        float length = along.LengthSquared();
        float t = length > 1e-12f ? Math.Clamp(Vector2.Dot(point - start, along) / length, 0f, 1f) : 0f;
        return Vector2.Distance(point, start + along * t);
    }
}
