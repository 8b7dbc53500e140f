/*
 * Wraps another character input so that holding the left mouse button after an attack keeps the
 * attack going while its aim turns toward the cursor at a bounded rate. Read samples the inner
 * input and decides whether a draw is active. It then passes everything to the static Step, which
 * keeps the last aim in _aim between frames, and Turn does the rate-limited rotation.
 */
using System.Numerics;
using TalvoVia;
using Talnodor.TopDown.Core;
using SFML.System;
using SFML.Window;

namespace Talnodor.TopDown.Talnodor;

/// <summary>Gives an authored ranged action one smoothed cursor-aim contract while drawn.</summary>
public sealed class BowDrawInput(ICharacterInput inner, Func<bool> drawingBow, float turnDegreesPerSecond = BowDrawInput.HalfStrikeReaim) : ICharacterInput
{
    /// <summary>Default turn rate in degrees per second.</summary>
    public const float HalfStrikeReaim = 225f;

    /// <summary>
    /// Non-finite or non-positive rates fall back to the default, so the stored turn rate is always
    /// positive.
    /// </summary>
    private readonly float _turnDegreesPerSecond = float.IsFinite(turnDegreesPerSecond) && turnDegreesPerSecond > 0
        ? turnDegreesPerSecond
        : HalfStrikeReaim;
    private Vector2? _aim;

    /// <summary>Bounded per-second direction-set rate for a drawn ranged aim.</summary>
    public float TurnDegreesPerSecond => _turnDegreesPerSecond;

    public CharacterInput Read(Game game, Vector2f actorWorld, WorldProjection projection, bool pointerOverUi)
    {
        var sample = inner.Read(game, actorWorld, projection, pointerOverUi);
        var held = !pointerOverUi && game.IsMouseButtonDown(Mouse.Button.Left);
        // A draw needs the button held, no fresh attack this frame, an aim left from an earlier
        // attack, and the drawingBow callback agreeing.
        var drawing = !sample.Attack && held && _aim is not null && drawingBow();
        var wanted = Vector2.Zero;
        if (drawing)
        {
            var cursor = projection.ToWorld(game.MouseWorldPosition);
            wanted = CharacterMotion.Aim(new(actorWorld.X, actorWorld.Y), new(cursor.X, cursor.Z));
        }
        return Step(ref _aim, sample, held, drawing, wanted, game.DeltaSeconds, _turnDegreesPerSecond);
    }

    public IEnumerable<int> SkillSlots(Game game) => inner.SkillSlots(game);

    /// <summary>Pure transform of one sampled frame.</summary>
    public static CharacterInput Step(ref Vector2? aim, CharacterInput sample, bool held, bool drawing,
        Vector2 wanted, float seconds, float turnDegreesPerSecond = HalfStrikeReaim)
    {
        if (sample.Attack)
        {
            aim = new(sample.AimX, sample.AimZ);
            return sample;
        }
        if (!held)
        {
            aim = null;
            return sample;
        }
        // With no stored aim, no active draw, or a wanted direction that is near zero or
        // non-finite, the sample passes through unchanged and the stored aim is kept.
        if (aim is not { } current || !drawing || !Valid(wanted)) return sample;
        var next = Turn(current, wanted, seconds, turnDegreesPerSecond);
        aim = next;
        return sample with { Attack = true, AimX = next.X, AimZ = next.Y };
    }

    /// <summary>Rotates toward the cursor by at most <paramref name="turnDegreesPerSecond"/>.</summary>
    public static Vector2 Turn(Vector2 current, Vector2 wanted, float seconds, float turnDegreesPerSecond = HalfStrikeReaim)
    {
        var hasCurrent = Valid(current);
        var hasWanted = Valid(wanted);
        if (!hasCurrent) return hasWanted ? Vector2.Normalize(wanted) : Vector2.Zero;
        if (!hasWanted) return Vector2.Normalize(current);
        var currentAngle = MathF.Atan2(current.Y, current.X);
        var delta = MathF.Atan2(wanted.Y, wanted.X) - currentAngle;
        while (delta > MathF.PI) delta -= MathF.PI * 2;
        while (delta < -MathF.PI) delta += MathF.PI * 2;
        // The rate is converted to radians and multiplied by the frame time clamped to 0–0.1 s;
        // for example, 225°/s over 0.016 s allows about 0.063 rad (3.6°) of turn.
        var speed = (float.IsFinite(turnDegreesPerSecond) && turnDegreesPerSecond > 0
            ? turnDegreesPerSecond
            : HalfStrikeReaim) * MathF.PI / 180 * (float.IsFinite(seconds)
            ? Math.Clamp(seconds, 0, .1f)
            : 0);
        var angle = currentAngle + Math.Clamp(delta, -speed, speed);
        return new(MathF.Cos(angle), MathF.Sin(angle));
    }

    private static bool Valid(Vector2 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) && value.LengthSquared() > 1e-6f;
}
