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
    /// Unknown names fall back to "soft". This needs the textures to be loaded and to hold a "soft"
    /// entry.
    /// </summary>
    private Texture Resolve(string name) => _textures!.TryGetValue(name, out var value) ? value : _textures["soft"];

    /// <summary>
    /// The offset is rotated by the angle with cosine c and sine s, then moved to the item
    /// position.
    /// </summary>
    private static Vertex Corner(in EffectDrawItem item, float x, float y, float c, float s, Color color, float u, float v) =>
        new(new(item.Position.X + x * c - y * s, item.Position.Y + x * s + y * c), color, new(u, v));

    /// <summary>
    /// Values outside 0..1 clamp to 0 or 255.
    /// </summary>
    private static byte Channel(float value) => (byte)Math.Clamp((int)MathF.Round(value * 255), 0, 255);

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;
        _disposed = true;
        if (_textures is null) return;
        foreach (var texture in _textures.Values) texture.Dispose();
        _textures = null;
    }
}
