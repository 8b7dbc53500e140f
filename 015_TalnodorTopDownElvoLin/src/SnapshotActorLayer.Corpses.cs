/*
 * Keeps a fading body on screen for actors that died and left the snapshot, and drops painter
 * state for ids no longer drawn. ForgetDepartedActors runs near the end of Draw: any render state
 * whose id was not seen this frame is removed, and if that id is in this frame's dead set it first
 * becomes a Corpse record copied from its last state. DrawCorpses runs before the living bodies. A
 * rigged corpse plays its death clip at full opacity for a hold, then fades; any other corpse
 * fades at once as a flattened, darkened disc. Both methods reuse the _departed scratch list and
 * clear it before use.
 */
using SFML.Graphics;
using Talnodor.TopDown.Talnodor;
using Talnodor.TopDown.Aldeto;
using System;
using System.Collections.Generic;

namespace Talnodor.TopDown.ElvoLin;

public sealed partial class SnapshotActorLayer : IClientLayer, IDisposable
{
    /// <summary>
    /// Applies only to rigged corpses; a disc corpse uses a hold of zero and starts fading the
    /// moment it dies.
    /// </summary>
    private const float CorpseHoldSeconds = 1.6f;
    private const float CorpseFadeSeconds = 1f;

    /// <summary>Turns unseen actors into corpses when they died, and forgets painter state nobody owns.</summary>
    private void ForgetDepartedActors(float nowSeconds)
    {
        _departed.Clear();
        // Ids are collected first because removing from _renderState while enumerating its keys
        // would throw.
        foreach (var id in _renderState.Keys)
            if (!_seen.Contains(id)) _departed.Add(id);
        foreach (var id in _departed)
        {
            var state = _renderState[id];
            // Only an actor reported dead this frame leaves a corpse; a living actor that merely
            // stopped being drawn loses its state with no body left behind.
            if (_dead.Contains(id))
                _corpses[id] = new(state.X, state.Z, state.RadiusMetres, state.Color, nowSeconds,
                    state.Selection, state.Loadout, state.FacingDegrees, state.Selection.Rig is not null);
            _renderState.Remove(id);
        }
        // Painter ids that belong to corpses are kept so the death clip keeps posing; every other
        // unseen id is forgotten, one rig at a time.
        foreach (var rig in _painter.Rigs)
        {
            _departed.Clear();
            foreach (var id in rig.TrackedActorIds)
                if (!_seen.Contains(id) && !_corpses.ContainsKey(id)) _departed.Add(id);
            foreach (var id in _departed) _painter.Forget(id);
        }
    }

    /// <summary>Draws each corpse: a rigged death pose held then faded, or a flattened disc otherwise.</summary>
    private void DrawCorpses(float nowSeconds, float delta)
    {
        if (_corpses.Count == 0) return;
        _departed.Clear();
        foreach (var (id, corpse) in _corpses)
        {
            var hold = corpse.Rigged ? CorpseHoldSeconds : 0f;
            // Worked example, rigged corpse dead at 10.0 s: at 11.0 fade is -0.6 and opacity
            // clamps to 1; at 12.1 fade is 0.5, opacity 0.5; at 12.6 fade reaches 1 and the corpse
            // is removed.
            var fade = (nowSeconds - corpse.DiedAtSeconds - hold) / CorpseFadeSeconds;
            if (fade >= 1f)
            {
                _departed.Add(id);
                continue;
            }
            var opacity = 1f - Math.Clamp(fade, 0f, 1f);
            var screen = _projection.ToScreen(corpse.X, corpse.Z);
            if (corpse.Rigged
                && _painter.Pose(corpse.Selection, id, UnitClipSelector.DeathChoice(id), null, delta, true) is { } pose)
            {
                var paint = new RigPaint(screen, ToPixels(corpse.RadiusMetres), corpse.Color, corpse.FacingDegrees,
                    corpse.Loadout, 1f, 0f, (byte)(255f * opacity), true, "", null, null);
                // If posing or painting fails, the corpse falls through to the disc below instead
                // of vanishing.
                if (_painter.Paint(corpse.Selection, pose, in paint)) continue;
            }
            // Pending painter output is flushed before drawing straight to the target, so draw
            // order is kept.
            _painter.Flush();
            // The disc shrinks from full radius to 80% as it fades, with colour halved and alpha
            // at most 140.
            var radius = ToPixels(corpse.RadiusMetres) * (0.8f + 0.2f * opacity);
            _corpseShape.Radius = radius;
            _corpseShape.Origin = new(radius, radius * 0.5f);
            _corpseShape.Scale = new(1f, 0.5f);
            _corpseShape.Position = screen;
            _corpseShape.FillColor = new Color((byte)(corpse.Color.R / 2), (byte)(corpse.Color.G / 2),
                (byte)(corpse.Color.B / 2), (byte)(140f * opacity));
            _corpseShape.OutlineThickness = 0f;
            Engine.Target.Draw(_corpseShape);
        }
        // Removal waits until after the loop because _corpses is being enumerated above.
        foreach (var id in _departed)
        {
            _corpses.Remove(id);
            _painter.Forget(id);
        }
    }

    private readonly record struct Corpse(float X, float Z, float RadiusMetres, Color Color, float DiedAtSeconds,
        RigKitSelection Selection, UnitRigLoadout Loadout, float FacingDegrees, bool Rigged);
}
