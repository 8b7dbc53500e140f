namespace ElvoLin.Core.Animation;
/// <summary>Shared finite locomotion cadence law: clips are authored at 2 u/s and 6 u/s.</summary>
public static class LocomotionPlayback
{
    public const float WalkSpeed = 2f, RunSpeed = 6f, ResponseSeconds = .12f;
    /// <summary>
    /// Nonfinite speed is ignored by the animation layer; other negative finite movement direction is clamped to zero.
    /// </summary>
    public static float Target(float speed,bool running)
    {
        // A non-finite speed plays at normal rate.
        if(!float.IsFinite(speed))return 1f;
        float reference = running?RunSpeed:WalkSpeed;
        // Example: running at 3 u/s gives 0.5. Walking at 0.2 u/s gives 0.1, which clamps to 0.25,
        // so even a stopped character keeps a slow cadence.
        return System.Math.Clamp(MathF.Max(0f,speed)/reference,.25f,1.6f);
    }
    public static float Step(float current,float target,float deltaSeconds)
    {
        // A non-finite or non-positive current rate restarts from 1.
        if(!float.IsFinite(current)||current<=0f)current=1f;
        if(!float.IsFinite(target))target=1f;
        if(!float.IsFinite(deltaSeconds)||deltaSeconds<=0f)return current;
        // Exponential approach that does not depend on frame rate. One response time of 0.12 s
        // closes about 63% of the gap, and no step overshoots the clamped target.
        return current+(System.Math.Clamp(target,.25f,1.6f)-current)*(1f-MathF.Exp(-deltaSeconds/ResponseSeconds));
    }
}
