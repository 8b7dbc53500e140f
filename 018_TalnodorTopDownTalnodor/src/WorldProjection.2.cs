/*
 * Converts between world metres and screen pixels by scaling uniformly, with world z mapping to
 * screen y.
 */
using System.Numerics;
using SFML.System;

namespace Talnodor.TopDown.Talnodor;

public sealed class WorldProjection {
	public float PixelsPerMetre { get; }

	public WorldProjection(float pixelsPerMetre=32) {
		if(!float.IsFinite(pixelsPerMetre)||pixelsPerMetre<=0)
			throw new System.ArgumentOutOfRangeException(nameof(pixelsPerMetre));
		PixelsPerMetre=pixelsPerMetre;
	}

	/// <summary>
	/// At 32 pixels per metre, (2, 3) becomes (64, 96). ToWorld reverses this.
	/// </summary>
	public Vector2f ToScreen(float x, float z)=>new Vector2f(x*PixelsPerMetre, z*PixelsPerMetre);
	public (float X, float Z) ToWorld(Vector2f screen)=>(screen.X/PixelsPerMetre, screen.Y/PixelsPerMetre);
}
