/*
 * Draws a 4-pixel health bar centred on a point, as a dark background with a green fill
 * proportional to health.
 */
using System;
using SFML.Graphics;
using SFML.System;

namespace Talnodor.TopDown.Talnodor;

public sealed class HealthOverlayRenderer:IDisposable {
	readonly RectangleShape _bar=new();

	public void Draw(RenderTarget target, Vector2f point, float width, float health, float maxHealth) {
		// Written this way so that zero, negative and NaN maximums all return without drawing.
		if(!(maxHealth>0))
			return;
		_bar.Position=new Vector2f(point.X-width/2, point.Y);
		_bar.Size=new Vector2f(width, 4);
		_bar.FillColor=new Color(25, 27, 33);
		target.Draw(_bar);
		// Health 30 of 120 at width 40 gives a 10-pixel fill. The ratio is clamped to 0–1.
		_bar.Size=new Vector2f(width*Math.Clamp(health/maxHealth, 0, 1), 4);
		_bar.FillColor=new Color(100, 220, 130);
		target.Draw(_bar);
	}

	public void Dispose()=>_bar.Dispose();
}
