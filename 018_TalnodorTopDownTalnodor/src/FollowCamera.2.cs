/*
 * Camera policies. One follows the target smoothly, and one holds a fixed centre and size.
 */
using TalvoVia;
using SFML.System;

namespace Talnodor.TopDown.Talnodor;

public sealed class FollowCamera:ICameraPolicy {
	public void Update(Camera camera, SFML.System.Vector2f target, float seconds)=>camera.FollowSmooth(target, seconds, 400f, 5f);
}

public sealed class OverviewCamera:ICameraPolicy {
	readonly Vector2f _center, _size;
	public OverviewCamera(Vector2f center, Vector2f size) { _center=center;_size=size; }
	/// <summary>
	/// Ignores the target and resets the view on every update.
	/// </summary>
	public void Update(Camera camera, Vector2f target, float seconds) { camera.Position=_center; camera.Size=_size; }
}
