using System.Numerics;
using BrileTec.Simulation.Snapshot;
using Talnodor.TopDown.Aldeto;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Pixel registration for human-sized prop authoring frames. One compatible atlas part means one
/// head-width of authored length, independent of its source resolution.
/// </summary>
public static class RigObjectPlacement
{
    /// <summary>
    /// Every object needs a grip. Bows also need limbs, string and nock; every other family,
    /// including crossbow and shield, needs tip and butt.
    /// </summary>
    public static bool HasObjectLandmarks(ModularRigPart part)
    {
        if (!part.Landmarks.ContainsKey("grip"))
        {
            return false;
        }
        return part.ObjectFamily == "bow"
            ? part.Landmarks.ContainsKey("limbTop") && part.Landmarks.ContainsKey("limbBottom") &&
              part.Landmarks.ContainsKey("string") && part.Landmarks.ContainsKey("nock")
            : part.Landmarks.ContainsKey("tip") && part.Landmarks.ContainsKey("butt");
    }

    /// <summary>
    /// A ranged marker's idle trim and sprite art often differ by a few degrees. While the item is
    /// in its aiming rest group, its owner frame replaces that residual only after physical hand
    /// attachment has finished. <see cref="TryPlace"/> supplies the magnitude: the bowstring's
    /// bottom-to-top vector registers exactly to the frame axis, so Bow and Crossbow need no
    /// facing-specific tables.
    /// </summary>
    public static RigPartPlace AimFrame(ModularRigPart part, in RigPartPlace place, float facingDegrees) =>
        part.ObjectFamily is "bow" or "crossbow" or "shield"
            ? place with { FrameDegrees = facingDegrees } : place;

    /// <summary>
    /// Converts anchor-local pixel deltas through the authored frame, scale, and rotation.
    /// Mirroring also reverses the rotation sense, keeping mirrored prop drawings consistent.
    /// </summary>
    public static bool TryPlace(
        ModularRigPart part,
        in RigPartPlace original,
        float headWidthPixels,
        float scaleX,
        float scaleY,
        float projection,
        out RigPartPlace result)
    {
        // Result starts as the input, so every false return leaves placement unchanged.
        result = original;
        var family = part.ObjectFamily;
        if (family is null || !HasObjectLandmarks(part) ||
            !float.IsFinite(headWidthPixels) || headWidthPixels <= 0f ||
            !float.IsFinite(scaleX) || scaleX <= 0f || !float.IsFinite(scaleY) || scaleY <= 0f ||
            !float.IsFinite(projection) || projection <= 0f)
        {
            return false;
        }
        Vector2 P(string name)
        {
            var p = part.Landmarks[name];
            return new Vector2(p.X, p.Y);
        }
        var grip = P("grip");
        var bow = family == "bow";
        // The handle runs from limbTop to limbBottom for bows and from butt to tip otherwise.
        var handle = bow ? P("limbBottom") - P("limbTop") : P("tip") - P("butt");
        var handleLength = handle.Length();
        if (handleLength < .001f)
        {
            return false;
        }
        // Product scale is carried by the routed body frame only. The source atlas's native scale
        // owns only the authored head-relative proportion; multiplying product scale by atlas
        // resolution would shrink or enlarge the object as a function of the asset source.
        var authored = headWidthPixels * LengthInHeads(family) / handleLength;
        // Equal X and Y extents count as horizontal.
        var vertical = MathF.Abs(handle.Y) > MathF.Abs(handle.X);
        var component = vertical ? scaleY : scaleX;
        var cross = vertical ? scaleX : scaleY;
        // Local X is the authored handle direction and follows HandleScale. Local Y is the
        // cross-section, so HandleLength must not also thin the grip or tip. Shield faces draw
        // with Sprite.Scale.X = 2 * Projection, so the routed third component is the squash axis.
        var depth = authored * component * projection;
        var width = authored * cross;
        var scale = vertical ? new Vector2(width, depth) : new Vector2(depth, width);
        // Negating Y also flips the atan2 below, which reverses the rotation sense for mirrored
        // parts.
        scale.Y *= part.Mirror ? -1f : 1f;
        // Bows aim from string through grip, shields perpendicular to the handle, and other items
        // from grip to tip.
        var direction = bow ? grip - P("string") :
            family == "shield" ? new Vector2(-handle.Y, handle.X) : P("tip") - grip;
        var vector = new Vector2(direction.X * scale.X, direction.Y * scale.Y);
        if (vector.LengthSquared() < 1e-6f)
        {
            return false;
        }
        result = original with
        {
            RotationDegrees = original.FrameDegrees + part.RotationDegrees -
                MathF.Atan2(vector.Y, vector.X) * 180f / MathF.PI,
            ScaleX = scale.X,
            ScaleY = scale.Y
        };
        return true;
    }

    /// <summary>
    /// Landmarks are measured from the grip, so the grip itself maps exactly to the offset. Missing
    /// names throw.
    /// </summary>
    public static Vector2 Point(ModularRigPart part, in RigPartPlace place, string name)
    {
        var g = part.Landmarks["grip"];
        var p = part.Landmarks[name];
        var (xo, yo) = RigPartPlacement.Rotate((p.X - g.X) * place.ScaleX, (p.Y - g.Y) * place.ScaleY, place.RotationDegrees);
        return new Vector2(place.OffsetX + xo, place.OffsetY + yo);
    }

    /// <summary>Draw pull over the current nock→string direction, in authored limb pixels.</summary>
    public static float BowDraw(SwingSample? swing) => BowPresentationSample.From(swing).Draw;

    /// <summary>
    /// Rotates a hand-held object so its world handle axis obeys WRIST→PALM. This is the physical
    /// grip determinism for every one-handed item; the cacheable part identity remains a frame.
    /// </summary>
    public static RigPartPlace AlignHandleToHand(
        ModularRigPart item,
        in RigPartPlace place,
        ModularRigPart hand,
        bool left,
        Vector2 wristToPalm)
    {
        // Without both handle landmarks or a usable wrist-to-palm direction, the placement is
        // returned unchanged.
        if (!item.Landmarks.ContainsKey("handleStart") || !item.Landmarks.ContainsKey("handleEnd") ||
            wristToPalm.LengthSquared() < 1e-6f)
        {
            return place;
        }
        var handle = Point(item, in place, "handleEnd") - Point(item, in place, "handleStart");
        // Bows ask for the support grasp axis.
        var target = RigHandPlacement.ScreenAxisForHandle(hand, handle, left, item.ObjectFamily == "bow");
        if (target.LengthSquared() < 1e-6f)
        {
            return place;
        }
        // Signed angle from target to wrist-to-palm, from atan2 of the cross and dot products, in
        // degrees within (-180, 180].
        var angle = MathF.Atan2(
            target.X * wristToPalm.Y - target.Y * wristToPalm.X,
            Vector2.Dot(target, wristToPalm)) * 180f / MathF.PI;
        return place with { RotationDegrees = place.RotationDegrees + angle };
    }

    /// <summary>
    /// A palm is visible normally. A bow's nock hand instead cradles the grip behind the handle;
    /// the bowstring remains the opaque near element drawn by <see cref="BowPresentationSample"/>.
    /// The latest equip pass wins, so a fresh shield correctly replaces a gripped weapon.
    /// </summary>
    public static int PalmLayer(bool left) => left ? 58 : 78;

    /// <summary>
    /// Only a bow in the right hand takes the bowstring pose; any other held object closes the
    /// hand, and empty hands stay relaxed.
    /// </summary>
    public static string HandPose(bool hasObject, bool bow, bool left) =>
        hasObject ? bow && !left ? "bowstring" : "closed" : "relaxed";

    public static (float X, float Y) Root(ModularRigPart part)
    {
        var scalp = part.Landmarks.TryGetValue("scalp", out var p);
        // The scalp landmark takes precedence over the part origin.
        return !scalp ? (part.OriginX, part.OriginY) : (p!.X, p.Y);
    }

    /// <summary>
    /// Lengths are in head widths; unknown families use the axe length of 1.8.
    /// </summary>
    public static float LengthInHeads(string family) => family switch
    {
        "dagger" => 1.0f,
        "sword" => 2.4f,
        "greatsword" => 3.0f,
        "axe" => 1.8f,
        "mace" => 1.6f,
        "spear" => 4.0f,
        "staff" => 3.4f,
        "bow" => 2.3f,
        "shield" => 1.1f,
        _ => 1.8f
    };
}
