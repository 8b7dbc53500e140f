/*
 * Draws the short-lived flashes that TrackHealth adds to _flashes when an actor's health drops.
 * Each flash lives StrikeFlashSeconds and is drawn as a fading core, an expanding ring and six
 * sparks, all sized from its normalised age. Expired flashes are removed during the same walk that
 * draws the rest. The team colour accessors map the style's friendly, hostile and boss colours
 * onto the names the draw code uses.
 */
using SFML.Graphics;
using SFML.System;
using Talnodor.TopDown.Talnodor;
using System;

namespace Talnodor.TopDown.ElvoLin;

public sealed partial class SnapshotActorLayer : IClientLayer, IDisposable
{
    /// <summary>
    /// Friendly units draw in the Challenger colour, hostile ones in the Master colour, and bosses
    /// in the Boss colour.
    /// </summary>
    private SFML.Graphics.Color ChallengerColor => _style.Friendly;
    private SFML.Graphics.Color MasterColor => _style.Hostile;
    private SFML.Graphics.Color BossColor => _style.Boss;

    private const float StrikeFlashSeconds = 0.22f;

    /// <summary>Draws each live hit flash: a bright core, an expanding ring and six sparks, fading with age.</summary>
    private void DrawStrikeFlashes(float nowSeconds)
    {
        // The list is walked backwards so that RemoveAt on an expired flash does not skip the next
        // entry.
        for (var index = _flashes.Count - 1; index >= 0; index--)
        {
            var flash = _flashes[index];
            var age = (nowSeconds - flash.BornAtSeconds) / StrikeFlashSeconds;
            if (age >= 1f)
            {
                _flashes.RemoveAt(index);
                continue;
            }
            age = Math.Clamp(age, 0f, 1f);
            // A non-finite or non-positive strength counts as full strength 1, and anything above
            // 1 is capped at 1.
            var strength = float.IsFinite(flash.Strength) && flash.Strength > 0f ? Math.Min(1f, flash.Strength) : 1f;
            var fade = (1f - age) * strength;
            var centre = _projection.ToScreen(flash.X, flash.Z);
            // The core fades twice as fast as the ring: at age 0.25 it is at half strength, and
            // from age 0.5 it is zero and is not drawn.
            var core = Math.Clamp(1f - age * 2f, 0f, 1f) * strength;
            // At full strength the core grows from 0.18 m at age 0 to 0.48 m at age 1; at strength
            // 0 the whole size is scaled by 0.7.
            var coreRadius = ToPixels((0.18f + 0.3f * age) * (0.7f + 0.3f * strength));
            _flashShape.Radius = coreRadius;
            _flashShape.Origin = new(coreRadius, coreRadius);
            _flashShape.Position = centre;
            _flashShape.FillColor = new Color(255, 246, 222, (byte)(220f * core));
            _flashShape.OutlineThickness = 0f;
            if (core > 0f) Engine.Target.Draw(_flashShape);

            var ringRadius = ToPixels(0.35f + 0.85f * age);
            _flashShape.Radius = ringRadius;
            _flashShape.Origin = new(ringRadius, ringRadius);
            _flashShape.FillColor = Color.Transparent;
            // A negative outline thickness draws the ring inward from its radius; it thins with
            // age but never goes below 2 px.
            _flashShape.OutlineThickness = -MathF.Max(2f, ToPixels(0.08f) * (1f - age));
            _flashShape.OutlineColor = new Color(255, 232, 186, (byte)(190f * fade));
            Engine.Target.Draw(_flashShape);
            // The outline is cleared so the next flash's core starts without one.
            _flashShape.OutlineThickness = 0f;

            // A per-flash pseudo-random spin so neighbouring sparks do not line up.
            var spin = MathF.Abs(MathF.Sin(flash.X * 12.9898f + flash.Z * 78.233f + flash.BornAtSeconds * 37.719f)) * MathF.Tau;
            // Sparks shorten as they age while their reach grows, so they read as flying outward.
            var sparkLength = ToPixels(0.08f + 0.3f * (1f - age) * strength);
            var reach = ToPixels(0.25f + 0.8f * age);
            _sparkShape.Size = new(sparkLength, MathF.Max(2f, ToPixels(0.05f)));
            // The origin is at the left-middle edge, so each spark extends outward from its
            // position.
            _sparkShape.Origin = new(0f, _sparkShape.Size.Y * 0.5f);
            _sparkShape.FillColor = new Color(255, 250, 232, (byte)(235f * fade));
            for (var spark = 0; spark < 6; spark++)
            {
                // Six evenly spaced directions, each nudged by up to ±0.35 rad so the pattern is
                // not perfectly regular.
                var angle = spin + spark * MathF.Tau / 6f + 0.35f * MathF.Sin(spin * (spark + 1));
                _sparkShape.Position = centre + new Vector2f(MathF.Cos(angle), MathF.Sin(angle)) * reach;
                _sparkShape.Rotation = angle * 180f / MathF.PI;
                Engine.Target.Draw(_sparkShape);
            }
        }
    }

    /// <summary>
    /// Strength is stored as reported and is only cleaned up when drawn.
    /// </summary>
    private readonly record struct StrikeFlash(float X, float Z, float BornAtSeconds, float Strength);
}
