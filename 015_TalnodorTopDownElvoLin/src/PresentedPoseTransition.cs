/*
 * Eases a solved target pose out of an earlier frame for a short time after the owner changes. The
 * change is detected when the committed flag flips, or, while committed, when the clip or swing id
 * changes. A change makes the caller's last frame the blend source and restarts the clock. Each
 * call works out a blend amount from elapsed time or swing windup progress, then advances the
 * clock by a clamped step. It then either returns the target unchanged or rebuilds every bone
 * parent first, blending angle and distance relative to the parent along with rotation. State
 * carries across calls, so one instance should see one rig's consecutive frames.
 */
using System.Numerics;
using Talnodor.TopDown.Aldeto;
using Quaternion = System.Numerics.Quaternion;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Blends only transient presentation. The source frame belongs to the old owner, while the target is the
/// solved ElvoLin pose for the current stage.
/// </summary>
public sealed class PresentedPoseTransition
{
    public const float Seconds = .10f;
    /// <summary>
    /// A 0.5 s hitch advances the clock by only about 0.033 s, so the blend always spans at least
    /// three calls.
    /// </summary>
    public const float MaximumStepSeconds = 1f / 30f;
    private RigPoseFrame? _source;
    private string? _clip;
    private long? _swing;
    private bool _committed;
    private float _elapsed;

    public RigPoseFrame Apply(
        RigPoseFrame target,
        RigPoseFrame? last,
        IReadOnlyList<int> parents,
        string clip,
        SwingSample? swing,
        bool committed,
        float seconds)
    {
        // A restart needs a previous frame; without one the stored clip and flags still update,
        // but no source is taken.
        if (last is not null &&
            (_committed != committed || (committed && (_clip != clip || _swing != swing?.Swing))))
        {
            _source = last;
            _elapsed = 0f;
        }

        _clip = clip;
        _swing = swing?.Swing;
        _committed = committed;

        // Measured before this call's time is added, so the first call after a restart blends at
        // 0. After two 1/60 s steps, elapsed is about 0.033 s and amount is 0.33.
        var amount = Math.Clamp(_elapsed / Seconds, 0f, 1f);
        // During windup the amount is at least progress / 0.65, so progress 0.325 gives at least
        // half and 0.65 completes it. Any other stage forces 1 and ends the blend.
        if (swing is { } sample)
            amount = sample.Stage == SwingStage.Windup
                ? Math.Max(amount, Math.Clamp(sample.Progress / 0.65f, 0f, 1f))
                : 1f;
        // Non-finite time does not advance the clock, and negative time is clamped to 0.
        _elapsed += float.IsFinite(seconds)
            ? Math.Clamp(seconds, 0f, MaximumStepSeconds)
            : 0f;
        var source = _source;

        // Finishing, or a mismatch in bone or parent counts, drops the source, so later calls
        // return the target until the next restart.
        if (source is null || amount >= 1f ||
            source.Bones.Count != target.Bones.Count || parents.Count != target.Bones.Count)
        {
            _source = null;
            return target;
        }

        // Presentation only. Every emitted blend is a fresh ease-in-out sample.
        amount = amount * amount * (3f - 2f * amount);
        var bones = target.Bones.ToArray();
        var resolved = new bool[bones.Length];
        for (var index = 0; index < bones.Length; ++index) Resolve(index);
        return target with
        {
            Bones = bones,
            IsBlending = true,
            BlendFromCommittedAction = !committed,
            VirtualHeight = float.Lerp(source.VirtualHeight, target.VirtualHeight, amount),
            LeftWeaponScale = float.Lerp(source.LeftWeaponScale, target.LeftWeaponScale, amount),
            RightWeaponScale = float.Lerp(source.RightWeaponScale, target.RightWeaponScale, amount)
        };

        void Resolve(int index)
        {
            // Marked before the recursion, so each bone is computed once, and a parent loop stops
            // instead of recursing forever.
            if (resolved[index]) return;
            resolved[index] = true;
            var from = source.Bones[index];
            var to = target.Bones[index];
            var sourceWorld = Position(from);
            var targetWorld = Position(to);

            Vector2 world;
            var parent = parents[index];
            // An out-of-range or self parent is treated as a root and lerped linearly in world
            // space.
            if (parent >= 0 && parent < bones.Length && parent != index)
            {
                // The parent's blended position must exist first, because the child is placed
                // relative to it.
                Resolve(parent);
                sourceWorld -= Position(source.Bones[parent]);
                targetWorld -= Position(target.Bones[parent]);
                var startAngle = MathF.Atan2(sourceWorld.Y, sourceWorld.X);
                var delta = MathF.Atan2(targetWorld.Y, targetWorld.X) - startAngle;
                // Wraps the turn into [-π, π], so going from 170° to -170° turns 20° through 180°
                // instead of 340° the other way.
                startAngle += MathF.Atan2(MathF.Sin(delta), MathF.Cos(delta)) * amount;
                // Length is lerped separately from angle, so a bone whose length differs between
                // poses stretches smoothly.
                world = Position(bones[parent]) + new Vector2(MathF.Cos(startAngle), MathF.Sin(startAngle)) *
                    float.Lerp(sourceWorld.Length(), targetWorld.Length(), amount);
            }
            else
                world = Vector2.Lerp(sourceWorld, targetWorld, amount);

            var rotation = Quaternion.Slerp(
                new Quaternion(from.QuatX, from.QuatY, from.QuatZ, from.QuatW),
                new Quaternion(to.QuatX, to.QuatY, to.QuatZ, to.QuatW), amount);
            // Fields other than position and rotation come from the target bone.
            bones[index] = to with
            {
                WorldX = world.X,
                WorldY = world.Y,
                QuatX = rotation.X,
                QuatY = rotation.Y,
                QuatZ = rotation.Z,
                QuatW = rotation.W
            };
        }
    }

    internal static Vector2 Position(RigPoseBone bone) => new(bone.WorldX, bone.WorldY);
}
