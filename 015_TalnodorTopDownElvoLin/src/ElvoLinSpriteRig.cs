using SFML.Graphics;
using SFML.System;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Batches flat bone segments of many figures into one vertex array per flush. Model points are in
/// metres (X forward, Y left) and are turned by the figure's facing around its screen point.
/// </summary>
public sealed class ElvoLinSpriteRig(float pixelsPerMetre)
{
    readonly List<Vertex> _vertices = new(1024);
    Vertex[] _buffer = new Vertex[1024];
    FloatRect _view;

    public float PixelsPerMetre { get; set; } = pixelsPerMetre;
    public int BoneCount { get; private set; }
    public int LastDrawnVertexCount { get; private set; }

    /// <summary>Starts a batch culled against <paramref name="view"/>.</summary>
    public void Begin(FloatRect view)
    {
        _view = view;
        _vertices.Clear();
        BoneCount = 0;
    }

    /// <summary>Whether a figure of this radius around the screen point touches the view.</summary>
    public bool IsActorVisible(Vector2f screen, float radiusPixels) =>
        screen.X + radiusPixels >= _view.Left && screen.X - radiusPixels <= _view.Left + _view.Width &&
        screen.Y + radiusPixels >= _view.Top && screen.Y - radiusPixels <= _view.Top + _view.Height;

    public void AddBoneSegment(Vector2f screen, float startX, float startY, float endX, float endY,
        float thickness, Color color, float facingDegrees)
    {
        var start = screen + Turn(startX, startY, facingDegrees);
        var end = screen + Turn(endX, endY, facingDegrees);
        var direction = end - start;
        float length = MathF.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
        // A zero-length bone has no direction to widen across.
        if (length < .001f) return;
        var across = new Vector2f(-direction.Y, direction.X) * (thickness * .5f / length);
        _vertices.Add(new Vertex(start + across, color));
        _vertices.Add(new Vertex(end + across, color));
        _vertices.Add(new Vertex(end - across, color));
        _vertices.Add(new Vertex(start - across, color));
        BoneCount++;
    }

    /// <summary>Draws and empties the batch.</summary>
    public void Draw(RenderTarget target)
    {
        LastDrawnVertexCount = _vertices.Count;
        if (_vertices.Count > 0)
        {
            if (_buffer.Length < _vertices.Count) _buffer = new Vertex[_vertices.Count * 2];
            _vertices.CopyTo(_buffer);
            target.Draw(_buffer, 0, (uint)_vertices.Count, PrimitiveType.Quads, RenderStates.Default);
        }
        _vertices.Clear();
        BoneCount = 0;
    }

    /// <summary>Model metres to screen pixels: Y is negated (model up is screen up), then the facing turns it.</summary>
    Vector2f Turn(float x, float y, float facingDegrees)
    {
        var (px, py) = RigPartPlacement.Rotate(x * PixelsPerMetre, -y * PixelsPerMetre, facingDegrees);
        return new Vector2f(px, py);
    }
}
