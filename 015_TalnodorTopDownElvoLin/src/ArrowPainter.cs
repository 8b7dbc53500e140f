/*
 * Builds a flat arrow from five coloured triangles in a reusable vertex buffer and draws them on
 * an SFML render target in one triangle-list call, optionally under a caller transform.
 */
using System;
using System.Numerics;
using SFML.Graphics;
using SFML.System;
using Color = SFML.Graphics.Color;
using PrimitiveType = SFML.Graphics.PrimitiveType;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Draws one ammunition token along its firing axis.
/// </summary>
internal sealed class ArrowPainter
{
    /// <summary>
    /// Reused on every call: 18 slots hold the 15 vertices the five triangles need, so the vertex
    /// storage is not reallocated per draw.
    /// </summary>
    private readonly Vertex[] _vertices = new Vertex[18];

    public void Draw(RenderTarget target, Vector2 nock, Vector2 axis, float length,
        byte alpha = 255, Transform? transform = null)
    {
        // Non-finite or non-positive length, non-finite coordinates, or a near-zero axis draw
        // nothing, so a degenerate vector is never normalised.
        if (!float.IsFinite(length) || length <= 0f ||
            !float.IsFinite(axis.X) || !float.IsFinite(axis.Y) ||
            !float.IsFinite(nock.X) || !float.IsFinite(nock.Y) ||
            axis.LengthSquared() < 0.0001f)
        {
            return;
        }

        axis = Vector2.Normalize(axis);
        Vector2 side = new(-axis.Y, axis.X);
        // Half-width of the shaft is at least 0.65, otherwise 2.5% of the length; for example,
        // length 40 gives 1.0.
        float shaft = Math.Max(0.65f, length * 0.025f);
        int count = 0;

        void Triangle(Vector2 a, Vector2 b, Vector2 c, Color colour)
        {
            foreach (Vector2 p in new[] { a, b, c })
                _vertices[count++] = new Vertex(new Vector2f(p.X, p.Y), colour);
        }

        // The shaft quad runs from the nock to 83% of the length, and the pale triangle reaches
        // 2.7 half-widths to each side of that point and closes at nock + axis * length.
        Vector2 fletchStart = nock + axis * (length * 0.83f);
        Color fletch = new(178, 139, 89, alpha);
        Triangle(nock - side * shaft, fletchStart - side * shaft,
            fletchStart + side * shaft, fletch);
        Triangle(nock - side * shaft, fletchStart + side * shaft,
            nock + side * shaft, fletch);
        Triangle(fletchStart - side * shaft * 2.7f, nock + axis * length,
            fletchStart + side * shaft * 2.7f, new Color(221, 229, 231, alpha));

        Color tip = new(223, 210, 177, alpha);
        // These two triangles flare 3 half-widths out from the nock at 22% of the length and meet
        // on the axis at 28%.
        Triangle(nock, nock + axis * (length * 0.22f) - side * shaft * 3f,
            nock + axis * (length * 0.28f), tip);
        Triangle(nock, nock + axis * (length * 0.22f) + side * shaft * 3f,
            nock + axis * (length * 0.28f), tip);
        target.Draw(_vertices, 0, (uint)count, PrimitiveType.Triangles,
            new RenderStates(transform ?? Transform.Identity));
    }
}
