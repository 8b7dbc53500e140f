/*
 * Draws one textured quad over a world rectangle. The texture repeats, so it tiles by world
 * distance rather than stretching. The material is loaded from the asset resolver and loaded again
 * whenever the resolver's revision changes, which is checked at construction and before each draw.
 */
using System;
using SFML.System;
using Core=Talnodor.TopDown.Core;
using Talnodor.TopDown.Content;
using TalvoVia;
using SFML.Graphics;

namespace Talnodor.TopDown.Talnodor;

public sealed class FloorSurfaceLayer:IClientLayer, IDisposable {
	readonly IAssetResolver _assets;
	readonly string _assetId;
	readonly WorldProjection _projection;
	Texture? _texture;
	string? _revision;
	readonly Vertex[] _quad=new Vertex[4];
	bool _disposed;

	public Core.SurfaceRect Bounds { get; set; }
	public float TexelsPerMetre { get; }

	public FloorSurfaceLayer(IAssetResolver assets, string assetId, Core.SurfaceRect bounds, WorldProjection? projection=null, float texelsPerMetre=64) {
		if(!float.IsFinite(texelsPerMetre)||texelsPerMetre<=0)
			throw new System.ArgumentOutOfRangeException(nameof(texelsPerMetre));
		_assets=assets;
		_assetId=assetId;
		Bounds=bounds;
		_projection=projection??new WorldProjection();
		TexelsPerMetre=texelsPerMetre;
		Reload();
	}

	void Reload() {
		// Loading is skipped while the resolver's revision matches the revision last loaded.
		if(_assets.Revision==_revision)
			return;
		if(!_assets.TryResolve(_assetId, out var asset))
			throw new System.IO.InvalidDataException("Missing floor material: "+_assetId);
		using var stream=asset.OpenRead();
		// The new texture is fully built before the old one is disposed, so a failing read leaves
		// the previous texture in place.
		var texture=new Texture(stream, false){Repeated=true, Smooth=true};
		texture.GenerateMipmap();
		_texture?.Dispose();
		_texture=texture;
		_revision=_assets.Revision;
	}

	public void Update(float seconds) { }

	public void Draw(Game game) {
		if(_disposed)
			return;
		Reload();
		var b=Bounds;
		Corner(0, b.X, b.Y);
		Corner(1, b.Right, b.Y);
		Corner(2, b.Right, b.Bottom);
		Corner(3, b.X, b.Bottom);
		game.Target.Draw(_quad, PrimitiveType.Quads, new RenderStates(_texture));

		// Texture coordinates are world metres times texels per metre. At 64, a 256-texel texture
		// repeats every 4 metres.
		void Corner(int index, float x, float z)=>_quad[index]=new Vertex(_projection.ToScreen(x, z), Color.White, new Vector2f(x*TexelsPerMetre, z*TexelsPerMetre));
	}

	public void Dispose() {
		if(_disposed)
			return;
		_disposed=true;
		_texture?.Dispose();
	}
}
