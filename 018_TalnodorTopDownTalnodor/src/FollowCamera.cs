/*
 * Two camera policies: one smoothly follows the target each update, and the other pins position
 * and size to fixed values, ignoring the target.
 */
using TalvoVia;
using SFML.System;

namespace Talnodor.TopDown.Talnodor;

public sealed class FollowCamera : ICameraPolicy
{
    public void Update(Camera camera, Vector2f target, float seconds) => camera.FollowSmooth(target, seconds, 400f, 5f);
}
public sealed class OverviewCamera(Vector2f center, Vector2f size) : ICameraPolicy
{
    public void Update(Camera camera, Vector2f target, float seconds) { camera.Position = center; camera.Size = size; }
}
