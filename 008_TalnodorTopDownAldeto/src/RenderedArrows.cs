/*
 * Keeps the 16 most recent valid arrow poses by tick so a release tick can be matched to a recent
 * pose.
 */
using System.Numerics;
using Talnodor.TopDown.UI;

namespace Talnodor.TopDown.Aldeto;

public readonly record struct RenderedArrowRelease(Vector2 Nock, Vector2 Axis, float Length);

public sealed class ArrowReleaseHistory
{
    private readonly Queue<(float Tick, RenderedArrowRelease Pose)> _samples = [];
    public void Record(float tick, RenderedArrowRelease pose)
    {
        // Drops non-finite values, an axis shorter than 0.01 and a zero or negative length.
        if (!float.IsFinite(tick) || !float.IsFinite(pose.Nock.X) || !float.IsFinite(pose.Nock.Y)
            || !float.IsFinite(pose.Axis.X) || !float.IsFinite(pose.Axis.Y) || pose.Axis.LengthSquared() < .0001f
            || !float.IsFinite(pose.Length) || pose.Length <= 0f) return;
        _samples.Enqueue((tick, pose));
        while (_samples.Count > 16) _samples.Dequeue();
    }
    public RenderedArrowRelease? Resolve(int releaseTick)
    {
        foreach ((float tick, RenderedArrowRelease pose) in _samples.Reverse())
            if (tick <= releaseTick + .001f && releaseTick - tick <= 8f) return pose;
        return null;
    }
    public void Clear() => _samples.Clear();
}
