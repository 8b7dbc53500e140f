/*
 * Draws a figure from atlas pieces and reports false when it cannot, so the caller draws bones
 * instead. It checks its prerequisites and optionally validates every live slot. It then resolves
 * the loadout into a part selection, composes kit parts, and maps each part to a live attachment
 * bone. A shared squash transform for recoil and breath is built before each part is placed and
 * tinted. Pieces are then drawn in passes: a connected outline, body silhouettes, held-object
 * shadows, trails and silhouettes, and finally the tinted quads.
 */
using TalvoVia;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Aldeto;
using SFML.Graphics;
using SFML.System;
using Color = SFML.Graphics.Color;
using Math = System.Math;

namespace Talnodor.TopDown.ElvoLin;

public sealed partial class RigUnitPainter
{
    /// <summary>
    /// Whether composed pieces supplied and drew the figure. With <paramref name="requireAll"/> every live
    /// slot must resolve; without it, slots that do not are left out of the figure.
    /// </summary>
    bool TryPaintPieces(ElvoLinRigAdapter rig, ModularRigKit? kit, RigPoseFrame frame, in RigPaint paint, float ppm, bool requireAll)
    {
        var catalog = Catalog;
        var bones = frame.Bones;
        var liveSlots = frame.Attachments;
        // Any missing catalog, atlas, kit, target or attachment makes the caller fall back to
        // bones.
        if (catalog is null || _atlas is null || kit is null || liveSlots.Count == 0 || _target is null) return false;
        // In strict mode one bad slot declines the whole figure. A bad slot is one whose bone
        // index is out of range, or one that needs a skin, is not omitted by the kit and has none
        // in the catalog.
        if (requireAll)
        foreach (var slot in liveSlots)
            if (slot.BoneIndex < 0 || slot.BoneIndex >= bones.Count ||
                (slot.RequiresSkin && !kit.OmittedSlots.Contains(slot.AssetId, System.StringComparer.OrdinalIgnoreCase) &&
                 !catalog.TryGetSkin(kit, slot.AssetId, out _)))
                return false;
        // Players resolve parts from their equipped template ids, and no item resolver means no
        // items. Agents resolve from the kit and weapon type.
        var selection = paint.Loadout.IsPlayer
            ? Items?.ResolvePlayer(catalog, paint.Loadout.WeaponTemplateId, paint.Loadout.OffhandTemplateId,
                paint.Loadout.ArmorTemplateId, paint.Loadout.HelmetTemplateId) ?? []
            : AldetoItemArtResolver.ResolveAgent(catalog, kit, paint.Loadout.AgentWeaponType);
        var parts = catalog.Compose(kit, selection);
        if (parts.Count == 0) return false;
        // Only slots with an in-range bone are kept. A repeated asset id keeps the last slot.
        var attachmentBySlot = new Dictionary<string, RigAssetSlot>(liveSlots.Count, System.StringComparer.OrdinalIgnoreCase);
        foreach (var slot in liveSlots)
            if (slot.BoneIndex >= 0 && slot.BoneIndex < bones.Count)
                attachmentBySlot[slot.AssetId] = slot;
        // Bones already queued for earlier figures are drawn before this figure's pieces.
        Flush();
        // Ratio of this figure's scale to the catalog's authored scale: 40 against 80 pixels per
        // rig metre gives 0.5.
        var scale = ppm / catalog.PixelsPerRigMetre;
        // Recoil is normalised over 7 and capped at 1, so 3.5 gives 0.5. A fallen figure has none.
        var recoil = paint.Fallen ? 0f : Math.Clamp(paint.Recoil / 7f, 0f, 1f);
        var motion = CharacterMotion.Impact(recoil, ImpactStyle);
        var breath = Math.Clamp(paint.Breath, 0.99f, 1.01f);
        // Translates to the figure centre and rotates into its facing, then pushes back by
        // motion.Back diameters. It scales along and across the facing, clamped to ±2%, and
        // rotates and translates back, so the squash is about the figure centre.
        _bodyTransform = Transform.Identity;
        _bodyTransform.Translate(paint.Screen);
        _bodyTransform.Rotate(paint.FacingDegrees);
        _bodyTransform.Translate(-motion.Back * paint.RadiusPixels * 2f, 0f);
        _bodyTransform.Scale(Math.Clamp(motion.Along * breath, .98f, 1.02f),
            Math.Clamp(motion.Across * breath, .98f, 1.02f));
        _bodyTransform.Rotate(-paint.FacingDegrees);
        _bodyTransform.Translate(-paint.Screen.X, -paint.Screen.Y);
        _placed.Clear();
        foreach (var selected in parts)
        {
            // Parts on omitted slots, or on slots with no live attachment, are dropped.
            if (kit.OmittedSlots.Contains(selected.BoneSlot, System.StringComparer.OrdinalIgnoreCase) ||
                !attachmentBySlot.TryGetValue(selected.BoneSlot, out var liveSlot)) continue;
            var bone = bones[liveSlot.BoneIndex];
            var part = selected.Part;
            // A named aim bone is used only if the rig has it and it is in range. Otherwise the
            // part aims at its own bone.
            var aimed = !string.IsNullOrWhiteSpace(part.AimAtBone) &&
                        rig.BoneIndices.TryGetValue(part.AimAtBone!, out var aimIndex) &&
                        aimIndex >= 0 && aimIndex < bones.Count;
            var aim = aimed ? bones[rig.BoneIndices[part.AimAtBone!]] : bone;
            // Palm parts on hand slots anchor at the hand bone and aim one forearm length past it.
            // With hand (2,0) and front arm (1,0), the aim point is (3,0).
            if (part.Landmarks.ContainsKey("palm") && selected.BoneSlot.StartsWith("hand-", System.StringComparison.Ordinal))
            {
                var prefix = selected.BoneSlot.EndsWith("left", System.StringComparison.Ordinal) ? "l" : "r";
                if (rig.BoneIndices.TryGetValue(prefix + "_hand", out var hand) &&
                    rig.BoneIndices.TryGetValue(prefix + "_frontarm", out var arm))
                {
                    bone = bones[hand];
                    var mirrored = bone;
                    mirrored.WorldX = bone.WorldX * 2 - bones[arm].WorldX;
                    mirrored.WorldY = bone.WorldY * 2 - bones[arm].WorldY;
                    aim = mirrored;
                    aimed = true;
                }
            }
            var effect = RigPartPlacement.EffectFor(part.Effect, selected.BoneSlot);
            var phaseRotation = 0f;
            // Sway applies only to a posed actor that is neither swinging nor fallen.
            if (frame.ActorId is { } actorId && _naturalActors.TryGetValue(actorId, out var state) &&
                paint.Swing is null && !paint.Fallen)
            {
                // Cadence is a sine of travel phase shifted by 0.08 of a cycle, weighted by speed
                // up to 6: speed 3 halves it. Hair sway is capped at 3 degrees and cloth at 2.
                var cadence = System.MathF.Sin((state.State.TravelPhase - .08f) * System.MathF.Tau)
                              * Math.Clamp(state.State.Speed / 6f, 0, 1);
                // A part's own SecondaryMotion wins. Otherwise hair items sway as hair, chest
                // items as cloth, and the rest not at all.
                var sway = part.SecondaryMotion
                           ?? (selected.ItemSlot == "hair" ? "hair" : selected.ItemSlot == "chest" ? "cloth" : null);
                if (sway == "hair") phaseRotation += cadence * Math.Clamp(Presentation.HairSwayDegrees, 0f, 3f);
                else if (sway == "cloth") phaseRotation += cadence * Math.Clamp(Presentation.ClothSwayDegrees, 0f, 2f);
            }
            var input = new RigPartInput(
                bone.WorldX, bone.WorldY, bone.QuatX, bone.QuatY, bone.QuatZ, bone.QuatW, aimed,
                aim.WorldX, aim.WorldY, ppm, scale, paint.FacingDegrees, part.Scale,
                selected.ScaleX, selected.ScaleY, part.Mirror, part.OffsetAlong, part.OffsetAcross,
                part.RotationDegrees, string.Equals(part.Fit, "bone", System.StringComparison.OrdinalIgnoreCase),
                part.PaintedLength);
            var placed = RigPartPlacement.Place(in input);
            var held = RigArtStyle.IsHeldObject(selected.BoneSlot);
            // A fallen figure's held objects lie at the dropped offset, turned 65 degrees past the
            // facing.
            if (held && paint.Fallen)
            {
                var (droppedX, droppedY) = RigPartPlacement.DroppedWeaponOffset(
                    paint.RadiusPixels, selected.BoneSlot == "weapon-left", paint.FacingDegrees);
                placed = placed with { OffsetX = droppedX, OffsetY = droppedY,
                    RotationDegrees = paint.FacingDegrees + 65f };
            }
            else if (held)
            {
                // The frame's per-hand weapon scale stretches only the X scale.
                var handScale = selected.BoneSlot == "weapon-left" ? frame.LeftWeaponScale : frame.RightWeaponScale;
                placed = placed with { ScaleX = placed.ScaleX * handScale };
            }
            // The tint is the saturation-adjusted colour, shaded by contact recoil, then faded by
            // the paint alpha.
            _placed.Add(new PlacedPiece(part, placed,
                paint.Screen + new Vector2f(placed.OffsetX, placed.OffsetY),
                placed.RotationDegrees + phaseRotation,
                WithAlpha(ContactTint(RigArtStyle.Tint(selected.Tint, catalog.TintSaturation), recoil), paint.Alpha),
                held, effect == RigPartEffect.Head,
                frame.VirtualHeight > 0 && effect == RigPartEffect.Arm
                    ? selected.BoneSlot.EndsWith("left", System.StringComparison.Ordinal) ? 65 : 75
                    : part.Layer,
                selected.AuthoredOrder, selected.RarityTier, selected.BoneSlot));
        }
        // Pieces are sorted by layer and then authored order only when airborne. Held objects then
        // get a shadow lowered by height × radius × 0.3 with alpha 42 × height: height 0.5 and
        // radius 20 give 3 pixels and alpha 21.
        if (frame.VirtualHeight > 0)
        {
            _placed.Sort((a, b) => a.Layer == b.Layer ? a.Order.CompareTo(b.Order) : a.Layer.CompareTo(b.Layer));
            foreach (var piece in _placed.Where(p => p.Held))
            {
                var shadow = new Color(15, 17, 20, (byte)(42 * frame.VirtualHeight));
                DrawQuad(piece.Part.Source, new Vector2f(piece.Part.OriginX, piece.Part.OriginY),
                    piece.Position + new Vector2f(0, frame.VirtualHeight * paint.RadiusPixels * .3f),
                    piece.Place.ScaleX, piece.Place.ScaleY, piece.Rotation, shadow, piece.Part.AtlasPage);
            }
        }
        // The outline and body silhouettes go beneath everything. Held silhouettes are drawn in
        // the loop below, in each held piece's own turn.
        var outlineWidth = RigArtStyle.OutlineWidth(paint.RadiusPixels, catalog.OutlineOfRadius);
        DrawConnectedOutline(outlineWidth, paint.Alpha);
        var black = WithAlpha(Color.Black, paint.Alpha);
        foreach (var piece in _placed.Where(p => !p.Held))
            DrawSilhouette(in piece, catalog.OutlinePixels, black);
        foreach (var piece in _placed)
        {
            if (piece.Held)
            {
                // During an active swing, two ghosts trail at −18 and −9 degrees, with 6% and 14%
                // of the paint alpha raised 25% per rarity tier. Alpha 255 at tier 2 gives 255 ×
                // 0.14 × 1.5 = 53 for the nearer ghost.
                if (!paint.Fallen && RigPartPlacement.ShowsWeaponTrail(paint.Clip) &&
                    paint.Swing is { Stage: SwingStage.Active, Progress: > 0 })
                    for (var trail = 2; trail >= 1; trail--)
                    {
                        var alpha = (byte)(paint.Alpha * (trail == 1 ? .14f : .06f) *
                            (1f + piece.RarityTier * .25f));
                        DrawQuad(piece.Part.Source, new Vector2f(piece.Part.OriginX, piece.Part.OriginY),
                            piece.Position, piece.Place.ScaleX, piece.Place.ScaleY, piece.Rotation - trail * 9,
                            new Color(piece.Tint.R, piece.Tint.G, piece.Tint.B, alpha), piece.Part.AtlasPage);
                    }
                DrawSilhouette(in piece, catalog.OutlinePixels, black);
            }
            DrawQuad(piece.Part.Source, new Vector2f(piece.Part.OriginX, piece.Part.OriginY),
                piece.Position, piece.Place.ScaleX, piece.Place.ScaleY, piece.Rotation, piece.Tint, piece.Part.AtlasPage);
        }
        // The accepted geometry is kept, so a later frame whose keys do not all resolve can borrow it.
        if (requireAll && frame.ActorId is { } paintedActor && _naturalActors.TryGetValue(paintedActor, out var painted))
        {
            painted.Painted = frame;
            painted.PaintedLoadout = paint.Loadout;
        }
        // LastPaintedPose is set on every successful composed paint, strict or not.
        LastPaintedPose = frame;
        return true;
    }
}
