/*
 * Draws one repeating floor texture as a single projected quad over Bounds. The texture is loaded
 * from the asset resolver in the constructor. During Draw it is reloaded whenever the resolver's
 * revision string differs from the one last loaded. Texture coordinates are world position times
 * TexelsPerMetre, so the pattern stays fixed to world coordinates.
 */
using System.IO;
using TalvoVia;
using Talnodor.TopDown.Content;
using Talnodor.TopDown.Core;
using SFML.Graphics;
using SFML.System;

namespace Talnodor.TopDown.Talnodor;

/// <summary>
/// Repeats one decoded floor image across exactly the surface bounds. Texture coordinates are
/// world-density based, so a later material substitution does not change layout.
/// </summary>
public sealed class FloorSurfaceLayer : IClientLayer, IDisposable
{
    private readonly IAssetResolver _assets;
    private readonly string _assetId;
    private readonly WorldProjection _projection;
    private readonly Vertex[] _quad = new Vertex[4];
    private Texture? _texture;
    private string? _revision;
    private bool _disposed;

    public FloorSurfaceLayer(
        IAssetResolver assets,
        string assetId,
        SurfaceRect bounds,
        WorldProjection? projection = null,
        float texelsPerMetre = 64)
    {
        if (!float.IsFinite(texelsPerMetre) || texelsPerMetre <= 0)
            throw new ArgumentOutOfRangeException(nameof(texelsPerMetre));
        _assets = assets;
        _assetId = assetId;
        Bounds = bounds;
        _projection = projection ?? new();
        TexelsPerMetre = texelsPerMetre;
        Reload();
    }

    /// <summary>Tint applied to the material. White leaves authored pixels unchanged.</summary>
    public Color Tint { get; set; } = Color.White;
    public SurfaceRect Bounds { get; set; }
    public float TexelsPerMetre { get; }

    private void Reload()
    {
        if (_assets.Revision == _revision) return;
        if (!_assets.TryResolve(_assetId, out var asset)) throw new InvalidDataException($"Missing floor material: {_assetId}");
        using var stream = asset.OpenRead();
        // The new texture is fully built before the old one is disposed, so a failed load throws
        // and leaves the previous texture in place.
        var texture = new Texture(stream, false) { Repeated = true, Smooth = true };
        texture.GenerateMipmap();
        _texture?.Dispose();
        _texture = texture;
        _revision = _assets.Revision;
    }

    public void Update(float seconds) { }

    public void Draw(Game game)
    {
        if (_disposed) return;
        Reload();
        var surface = Bounds;
        // Screen position and texture coordinates both come from the same world corner. For
        // example, at 64 texels per metre a corner at x = 2.5 m samples texel 160, and Repeated
        // wraps that over the image.
        void Corner(int index, float x, float z) => _quad[index] = new(
            _projection.ToScreen(x, z), Tint, new Vector2f(x * TexelsPerMetre, z * TexelsPerMetre));
        Corner(0, surface.X, surface.Y);
        Corner(1, surface.Right, surface.Y);
        Corner(2, surface.Right, surface.Bottom);
        Corner(3, surface.X, surface.Bottom);
        game.Target.Draw(_quad, PrimitiveType.Quads, new RenderStates(_texture));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _texture?.Dispose();
    }
}
