/*
 * Batches effect sprites into textured quads. Draw walks the items in order, groups each run of
 * neighbours that share a resolved texture and blend into one vertex-array draw call, and counts
 * those calls in LastDrawCalls. Textures come from EffectTextures, are created lazily, and are
 * released by Dispose.
 */
using System.Numerics;
using TalvoVia;
using Talnodor.TopDown.Core;
using SFML.Graphics;
using SFML.System;

namespace Talnodor.TopDown.Talnodor;

/// <summary>Paints alpha textures, not white pixels, so authored red is red.</summary>
public sealed class EffectRenderer : IDisposable
{
    private Dictionary<string, Texture>? _textures;
    private Vertex[] _vertices = new Vertex[1024];
    private bool _disposed;
    public int LastDrawCalls { get; private set; }

    /// <summary>
    /// Draws the prepared items in their given order. Neighbouring items that share a texture and
    /// blend go out in one call.
    /// </summary>
    public void Draw(RenderTarget target, ReadOnlySpan<EffectDrawItem> items)
    {
        LastDrawCalls = 0;
        if (_disposed || items.IsEmpty) return;
        // Textures are painted on the first draw, when a graphics context is sure to exist.
        _textures ??= EffectTextures.Create();
        // Each item needs four vertices; the buffer only grows, so it stays large after a big
        // frame.
        if (_vertices.Length < items.Length * 4) Array.Resize(ref _vertices, items.Length * 4);
        int start = 0;
        while (start < items.Length)
        {
            var texture = Resolve(items[start].Texture);
            var blend = items[start].Blend;
            int count = 0, index = start;
            // Comparing resolved textures lets different unknown names, which all fall back to
            // "soft", still share one batch.
            for (; index < items.Length && items[index].Blend == blend && Resolve(items[index].Texture) == texture; index++)
            {
                ref readonly var item = ref items[index];
                var color = new Color(Channel(item.Color.R), Channel(item.Color.G), Channel(item.Color.B), Channel(item.Color.A));
                float c = MathF.Cos(item.Rotation), s = MathF.Sin(item.Rotation);
                float halfX = item.Size.X / 2, halfY = item.Size.Y / 2;
                // Texture coordinates are in pixels and span the whole texture on every quad.
                float u = texture.Size.X, v = texture.Size.Y;
                _vertices[count++] = Corner(in item, -halfX, -halfY, c, s, color, 0, 0);
                _vertices[count++] = Corner(in item, halfX, -halfY, c, s, color, u, 0);
                _vertices[count++] = Corner(in item, halfX, halfY, c, s, color, u, v);
                _vertices[count++] = Corner(in item, -halfX, halfY, c, s, color, 0, v);
            }
            target.Draw(_vertices, 0, (uint)count, PrimitiveType.Quads, new RenderStates(texture)
            {
                BlendMode = blend == EffectBlend.Additive ? BlendMode.Add : BlendMode.Alpha
            });
            LastDrawCalls++;
            start = index;
        }
    }

    /// <summary>
    /// Unknown texture names fall back to the soft texture instead of throwing.
    /// </summary>
    private Texture Resolve(string name) => _textures!.TryGetValue(name, out var value) ? value : _textures["soft"];

    /// <summary>
    /// Rotates the corner offset by the item's angle using the precomputed cos and sin, then moves
    /// it to the item position.
    /// </summary>
    private static Vertex Corner(in EffectDrawItem item, float x, float y, float c, float s, Color color, float u, float v) =>
        new(new(item.Position.X + x * c - y * s, item.Position.Y + x * s + y * c), color, new(u, v));

    /// <summary>
    /// Maps a 0–1 colour channel to a byte; for example, 0.5 becomes 128. Out-of-range values clamp
    /// to 0 or 255.
    /// </summary>
    private static byte Channel(float value) => (byte)Math.Clamp((int)MathF.Round(value * 255), 0, 255);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_textures is null) return;
        foreach (var texture in _textures.Values) texture.Dispose();
        _textures = null;
    }
}
