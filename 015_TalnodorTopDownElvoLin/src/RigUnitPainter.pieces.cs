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
    readonly record struct PlacedPiece(ModularRigPart Part, RigPartPlace Place, Vector2f Position,
        float Rotation, Color Tint, bool Held, bool Head, int Layer, int Order, byte RarityTier);

    /// <summary>Whether composed pieces supplied and drew the figure.</summary>
    bool TryPaintPieces(ElvoLinRigAdapter rig, ModularRigKit? kit, RigPoseFrame frame, in RigPaint paint, float ppm)
    {
        var catalog = Catalog;
        var bones = frame.Bones;
        var liveSlots = frame.Attachments;
        if (catalog is null || _atlas is null || kit is null || liveSlots.Count == 0 || _target is null) return false;
        // Any slot with a bone outside the frame, or a skinned slot that is neither omitted nor
        // skinned by the kit, rejects the whole figure and sends it to bone lines.
        foreach (var slot in liveSlots)
            if (slot.BoneIndex < 0 || slot.BoneIndex >= bones.Count ||
                (slot.RequiresSkin && !kit.OmittedSlots.Contains(slot.AssetId, System.StringComparer.OrdinalIgnoreCase) &&
                 !catalog.TryGetSkin(kit, slot.AssetId, out _)))
                return false;
        var selection = paint.Loadout.IsPlayer
            ? Items?.ResolvePlayer(catalog, paint.Loadout.WeaponTemplateId, paint.Loadout.OffhandTemplateId,
                paint.Loadout.ArmorTemplateId, paint.Loadout.HelmetTemplateId) ?? []
            : AldetoItemArtResolver.ResolveAgent(catalog, kit, paint.Loadout.AgentWeaponType);
        var parts = catalog.Compose(kit, selection);
        if (parts.Count == 0) return false;
        var attachmentBySlot = new Dictionary<string, RigAssetSlot>(liveSlots.Count, System.StringComparer.OrdinalIgnoreCase);
        foreach (var slot in liveSlots)
            attachmentBySlot[slot.AssetId] = slot;
        // Pending bone lines are drawn first so they stay beneath these sprites in draw order.
        Flush();
        var scale = ppm / catalog.PixelsPerRigMetre;
        // Recoil maps 0..7 onto 0..1, so 3.5 gives 0.5. Fallen figures take no impact.
        var recoil = paint.Fallen ? 0f : Math.Clamp(paint.Recoil / 7f, 0f, 1f);
        var motion = CharacterMotion.Impact(recoil, ImpactStyle);
        var breath = Math.Clamp(paint.Breath, 0.99f, 1.01f);
        // The squash is applied about the figure's screen position along its facing. The figure is
        // turned to facing, pushed back, scaled within ±2 percent and turned back again.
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
            if (kit.OmittedSlots.Contains(selected.BoneSlot, System.StringComparer.OrdinalIgnoreCase) ||
                !attachmentBySlot.TryGetValue(selected.BoneSlot, out var liveSlot)) continue;
            var bone = bones[liveSlot.BoneIndex];
            var part = selected.Part;
            var aimed = !string.IsNullOrWhiteSpace(part.AimAtBone) &&
                        rig.BoneIndices.TryGetValue(part.AimAtBone!, out var aimIndex) &&
                        aimIndex >= 0 && aimIndex < bones.Count;
            var aim = aimed ? bones[rig.BoneIndices[part.AimAtBone!]] : bone;
            // A hand with a palm landmark aims at a point mirrored from the forearm through the
            // hand. The hand bone keeps pointing outward along the arm.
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
            if (frame.ActorId is { } actorId && _naturalActors.TryGetValue(actorId, out var state) &&
                paint.Swing is null && !paint.Fallen)
            {
                // The cadence is a sine of the travel phase, weighted by speed up to full strength
                // at 6. Hair sway is capped at 3 degrees and cloth sway at 2.
                var cadence = System.MathF.Sin((state.State.TravelPhase - .08f) * 6.2831855f)
                              * Math.Clamp(state.State.Speed / 6f, 0, 1);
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
            // A fallen unit's weapon is laid on the ground beside the body, turned 65 degrees from
            // the facing.
            if (held && paint.Fallen)
            {
                var (grooveX, grooveY) = RigPartPlacement.DroppedWeaponOffset(
                    paint.RadiusPixels, selected.BoneSlot == "weapon-left", paint.FacingDegrees);
                placed = placed with { OffsetX = grooveX, OffsetY = grooveY,
                    RotationDegrees = paint.FacingDegrees + 65f };
            }
            else if (held)
            {
                var handScale = selected.BoneSlot == "weapon-left" ? frame.LeftWeaponScale : frame.RightWeaponScale;
                placed = placed with { ScaleX = placed.ScaleX * handScale };
            }
            _placed.Add(new PlacedPiece(part, placed,
                paint.Screen + new Vector2f(placed.OffsetX, placed.OffsetY),
                placed.RotationDegrees + phaseRotation,
                WithAlpha(ContactTint(RigArtStyle.Tint(selected.Tint, catalog.TintSaturation), recoil), paint.Alpha),
                held, effect == RigPartEffect.Head,
                frame.VirtualHeight > 0 && effect == RigPartEffect.Arm
                    ? selected.BoneSlot.EndsWith("left", System.StringComparison.Ordinal) ? 65 : 75
                    : part.Layer,
                selected.AuthoredOrder, selected.RarityTier));
        }
        if (frame.VirtualHeight > 0)
        {
            // Pieces are only sorted while the figure is raised. Otherwise they stay in composed
            // order.
            _placed.Sort((a, b) => a.Layer == b.Layer ? a.Order.CompareTo(b.Order) : a.Layer.CompareTo(b.Layer));
            foreach (var piece in _placed.Where(p => p.Held))
            {
                // The held item's shadow darkens with height and drops by 0.3 radius per unit of
                // height.
                var shadow = new Color(15, 17, 20, (byte)(42 * frame.VirtualHeight));
                DrawQuad(piece.Part.Source, new Vector2f(piece.Part.OriginX, piece.Part.OriginY),
                    piece.Position + new Vector2f(0, frame.VirtualHeight * paint.RadiusPixels * .3f),
                    piece.Place.ScaleX, piece.Place.ScaleY, piece.Rotation, shadow, piece.Part.AtlasPage);
            }
        }
        var body = RigArtStyle.OutlineWidth(paint.RadiusPixels, catalog.OutlineOfRadius);
        // The joined body outline goes beneath every piece. Held items get their own silhouettes
        // later so they outline over the body.
        DrawConnectedOutline(body, paint.Alpha);
        var black = WithAlpha(Color.Black, paint.Alpha);
        foreach (var piece in _placed.Where(p => !p.Held))
            DrawSilhouette(in piece, catalog.OutlinePixels, black);
        foreach (var piece in _placed)
        {
            if (piece.Held)
            {
                if (!paint.Fallen && RigPartPlacement.ShowsWeaponTrail(paint.Clip) &&
                    paint.Swing is { Stage: SwingStage.Active, Progress: > 0 })
                    for (var trail = 2; trail >= 1; trail--)
                    {
                        // The near trail copy is at 14 percent alpha and the far one at 6 percent.
                        // Each rarity tier adds a quarter, so tier 2 gives 21 and 9 percent.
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
        return true;
    }

    void DrawSilhouette(in PlacedPiece piece, int outlinePixels, Color color)
    {
        if (!Presentation.DrawContours || outlinePixels <= 0 || !piece.Part.HasOutline) return;
        DrawQuad(piece.Part.OutlineSource(outlinePixels),
            new Vector2f(piece.Part.OriginX + outlinePixels, piece.Part.OriginY + outlinePixels),
            piece.Position, piece.Place.ScaleX, piece.Place.ScaleY, piece.Rotation, color, piece.Part.AtlasPage);
    }

    void DrawConnectedOutline(float width, byte alpha)
    {
        if (!Presentation.DrawContours || width <= 0)
            return;
        foreach (var page in _atlasPages)
        {
            var count = 0;
            foreach (var piece in _placed)
            {
                if (piece.Held || piece.Part.AtlasPage != page.Key) continue;
                // Each piece adds 16 vertices, four offset quads for the four outline directions.
                // The buffer doubles whenever it could overflow.
                if (count + 16 > _outlineVertices.Length)
                    System.Array.Resize(ref _outlineVertices, _outlineVertices.Length * 2);
                var radians = piece.Rotation * System.MathF.PI / 180f;
                var cos = System.MathF.Cos(radians);
                var sin = System.MathF.Sin(radians);
                var source = piece.Part.Source;
                var color = new Color(0, 0, 0, (byte)(alpha * .72f));
                for (var dir = 0; dir < 4; dir++)
                {
                    var dx = dir == 0 ? width : dir == 1 ? -width : 0;
                    var dy = dir == 2 ? width : dir == 3 ? -width : 0;
                    void Corner(float x, float y)
                    {
                        var sx = (x - piece.Part.OriginX) * piece.Place.ScaleX;
                        var sy = (y - piece.Part.OriginY) * piece.Place.ScaleY;
                        _outlineVertices[count++] = new Vertex(
                            new Vector2f(piece.Position.X + sx * cos - sy * sin + dx,
                                         piece.Position.Y + sx * sin + sy * cos + dy),
                            color, new Vector2f(source.Left + x, source.Top + y));
                    }
                    Corner(0, 0);
                    Corner(source.Width, 0);
                    Corner(source.Width, source.Height);
                    Corner(0, source.Height);
                }
            }
            if (count == 0) continue;
            // One draw per atlas page, because a single draw can bind only one texture.
            _target!.Draw(_outlineVertices, 0, (uint)count, PrimitiveType.Quads,
                new RenderStates(_bodyTransform) { Texture = page.Value.Texture });
            Pieces += count / 4;
            Vertices += count;
        }
    }

    void DrawQuad(IntRect source, Vector2f origin, Vector2f position, float scaleX, float scaleY, float rotation, Color tint, string? page = null)
    {
        // A null page uses the main atlas. A named page must already be loaded, or the lookup
        // throws.
        var sprite = page is null ? _atlas! : _atlasPages[page];
        sprite.TextureRect = source;
        sprite.Origin = origin;
        sprite.Position = position;
        sprite.Scale = new Vector2f(scaleX, scaleY);
        sprite.Rotation = rotation;
        sprite.Color = tint;
        _target!.Draw(sprite, new RenderStates(_bodyTransform));
        Pieces++; Vertices += 4;
    }

    private static Color ContactTint(Color color, float recoil)
    {
        // The flash starts only above a recoil of 0.86 and reaches 38 percent at 1, blending the
        // colour toward a warm white.
        var strength = System.Math.Clamp((recoil - .86f) / .14f, 0, 1) * .38f;
        return new Color((byte)(color.R + (255 - color.R) * strength),
            (byte)(color.G + (248 - color.G) * strength),
            (byte)(color.B + (225 - color.B) * strength), color.A);
    }
}
