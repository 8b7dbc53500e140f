/*
 * Bends two-segment arm chains of a 2D rig pose so that palms or hand directions land where the
 * caller asks. Each entry point reads bone world positions through a name-to-index map and lifts
 * them to z = 0 for TwoBoneIk and PivotRelationSignal. On success it returns a new frame, built
 * with `with` from a copied bone array, in which elbow, wrist, palm and grip positions are
 * rewritten. TrySolve is the shared search for a wrist and elbow: ConstrainShaft and
 * TryConstrainPalm call it, and StabilizeElbows and TryConstrainBow go through TryConstrainPalm.
 * TryConstrainHandAxis runs its own two-pole solve with rules that keep the elbow on one side. The
 * class is static and keeps no state between calls.
 */
using System.Numerics;
using ElvoLin.Core.IK;
using Talnodor.TopDown.Core;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Pure anatomical IK for the two linked arm chains.
/// </summary>
public static class ArmPoseIk
{
    /// <summary>
    /// Read-only test of whether the current pose already points the hand along axis: it reads
    /// elbow, wrist and palm (plus shoulder and body when the outward-elbow rule applies) and
    /// returns true or false.
    /// </summary>
    public static bool HandAxisFits(
        RigPoseFrame frame,
        IReadOnlyDictionary<string, int> indices,
        ArmBoneBinding arm,
        Vector2 axis,
        bool requireOutwardElbow = false)
    {
        // The shoulder is only needed for the body-crossing test, so it is required only when
        // requireOutwardElbow is set.
        if (requireOutwardElbow && !indices.ContainsKey(arm.Shoulder))
            return false;
        if (!indices.ContainsKey(arm.Elbow) || !indices.ContainsKey(arm.Wrist) || !indices.ContainsKey(arm.Palm))
            return false;
        Vector2 P(string name) { var b = frame.Bones[indices[name]]; return new Vector2(b.WorldX, b.WorldY); }
        // The crossing test runs only when a "body" bone exists; without one, requireOutwardElbow
        // adds no rejection here.
        if (requireOutwardElbow && indices.ContainsKey("body") && PivotRelationSignal.ClassifyRelative(
            V(P(arm.Shoulder)), V(P(arm.Elbow)), V(P(arm.Wrist)), V(P("body")),
            global::ElvoLin.Core.Math.Vec3.UnitZ, 0.02f) == RelativeAxisSide.Coincident)
            return false;
        Vector2 lower = P(arm.Wrist) - P(arm.Elbow), handAnchor = P(arm.Palm) - P(arm.Wrist);
        // A non-finite or near-zero axis, or a collapsed forearm or hand segment, has no usable
        // direction, so the test fails rather than normalising a zero vector.
        if (!float.IsFinite(axis.X) || !float.IsFinite(axis.Y) || axis.LengthSquared() < 1e-8f ||
            lower.LengthSquared() < 1e-8f || handAnchor.LengthSquared() < 1e-8f)
            return false;
        // Two thresholds must both hold: the hand within 0.5 degrees of the requested axis, and
        // the hand within 35 degrees of the forearm so the wrist is not folded.
        return Vector2.Dot(Vector2.Normalize(axis), Vector2.Normalize(handAnchor)) >= MathF.Cos(0.5f * MathF.PI / 180f) &&
            Vector2.Dot(Vector2.Normalize(lower), Vector2.Normalize(handAnchor)) >= MathF.Cos(35f * MathF.PI / 180f);
    }

    /// <summary>
    /// Places an arm reaching from shoulder toward palm, with the bend limited by limits, and
    /// returns elbow, wrist and palm; the palm lands on the clamped target, not necessarily on the
    /// requested palm.
    /// </summary>
    public static (Vector2 Elbow, Vector2 Wrist, Vector2 Palm) OpenArm(
        Vector2 shoulder, Vector2 palm, float upper, float forearm, float hand, int side, JointLimits limits)
    {
        // Forearm and hand are treated as one rigid segment, so the wrist always ends up on the
        // straight line from elbow to palm.
        float lower = forearm + hand;
        // Law of cosines with bend measured from straight: bend 0 gives upper + lower; for upper =
        // lower = 10 and a 179 degree bend, reach is about 0.17.
        float Reach(float bend) => MathF.Sqrt(upper * upper + lower * lower + 2 * upper * lower * MathF.Cos(bend));
        float min = Math.Clamp(limits.MinimumElbowBendDegrees, 0.1f, 170f) * MathF.PI / 180f;
        // The maximum is clamped to at least the minimum (converted back to degrees) and at most
        // 179, so min <= max always holds.
        float max = Math.Clamp(limits.MaximumElbowBendDegrees, min * 180f / MathF.PI, 179f) * MathF.PI / 180f;
        Vector2 direction = palm - shoulder;
        Vector2 unitDirection = direction.LengthSquared() > 1e-8f ? Vector2.Normalize(direction) : Vector2.UnitX;
        // Because reach shrinks as bend grows, Reach(max) is the shortest and Reach(min) the
        // longest distance; the target distance is clamped between them so the solver always gets
        // a reachable point.
        Vector2 target = shoulder + unitDirection * Math.Clamp(direction.Length(), Reach(max), Reach(min));
        global::ElvoLin.Core.Math.Vec3 e = default, w = default;
        // The pole is the reach direction turned 90 degrees counter-clockwise, flipped when side
        // is negative, and picks which way the elbow bends; solver failure is reported as bad
        // segment lengths.
        if (!TwoBoneIk.Solve(new(shoulder.X, shoulder.Y, 0), new(target.X, target.Y, 0), upper, lower,
            new global::ElvoLin.Core.Math.Vec3(-unitDirection.Y * side, unitDirection.X * side, 0), out e, out w))
            throw new ArgumentOutOfRangeException(nameof(upper), "Arm segments must be finite and positive.");
        Vector2 elbow = new(e.X, e.Y), end = new(w.X, w.Y);
        // The wrist is found by stepping back hand units from the chain end toward the elbow.
        return (elbow, end - Vector2.Normalize(end - elbow) * hand, end);
    }

    /// <summary>
    /// Searches hand directions for a wrist and elbow that put the palm on target while keeping the
    /// current bone lengths; lengths come from the input pose, so a degenerate pose gives
    /// degenerate lengths.
    /// </summary>
    public static bool TrySolve(
        Vector2 shoulder, Vector2 elbow, Vector2 wrist, Vector2 palm, Vector2 target, int side,
        float maximumWristRadians, out Vector2 nextElbow, out Vector2 nextWrist,
        Vector2? bodyReference = null, Vector2? previousElbow = null)
    {
        // The outputs start as the input positions, so a false return leaves the caller with the
        // unchanged elbow and wrist.
        nextElbow = elbow;
        nextWrist = wrist;
        float upper = Vector2.Distance(shoulder, elbow), lower = Vector2.Distance(elbow, wrist), hand = Vector2.Distance(wrist, palm);
        float previousHand = MathF.Atan2(palm.Y - wrist.Y, palm.X - wrist.X);
        Vector2 outward = target - shoulder;
        var naturalPole = new global::ElvoLin.Core.Math.Vec3(-outward.Y * side, outward.X * side, 0);
        float targetAngle = MathF.Atan2(outward.Y, outward.X);
        float best = float.PositiveInfinity;
        bool found = false;
        global::ElvoLin.Core.Math.Vec3 solvedElbow = default, solvedWrist = default;
        // Candidate 0 keeps the current hand angle and 1 points the hand along shoulder-to-target;
        // the rest alternate +1, -1, +2, -2 ... up to ±32 steps of pi/32 around the current angle,
        // covering the whole circle.
        for (int candidate = 0; candidate < 66; candidate++)
        {
            float requestedHand = candidate switch
            {
                0 => previousHand,
                1 => targetAngle,
                _ => previousHand + ((candidate - 2) / 2 + 1) * MathF.PI / 32f * (candidate % 2 == 0 ? 1 : -1),
            };
            // The wrist target sits hand units back from the palm target along the requested hand
            // direction.
            Vector2 wristTarget = target - new Vector2(MathF.Cos(requestedHand), MathF.Sin(requestedHand)) * hand;
            // With a body reference, both elbow bend directions are tried and side is ignored;
            // without one, a single pass uses the pole from side.
            for (int startingSide = 0;
                startingSide < (bodyReference.HasValue ? 2 : 1);
                startingSide++)
            {
                Vector2 solvedOutward = wristTarget - shoulder;
                var pole = bodyReference.HasValue
                    ? new global::ElvoLin.Core.Math.Vec3(-solvedOutward.Y * (startingSide == 0 ? 1 : -1), solvedOutward.X * (startingSide == 0 ? 1 : -1), 0)
                    : naturalPole;
                // A wrist landing more than 1e-4 from its target means the point was out of reach,
                // so the candidate is dropped.
                if (!TwoBoneIk.Solve(new(shoulder.X, shoulder.Y, 0), new(wristTarget.X, wristTarget.Y, 0),
                    upper, lower, pole, out solvedElbow, out solvedWrist) ||
                    Vector2.Distance(wristTarget, new(solvedWrist.X, solvedWrist.Y)) >= 1e-4f)
                    continue;
                var elbowPoint = new Vector2(solvedElbow.X, solvedElbow.Y);
                var wristPoint = new Vector2(solvedWrist.X, solvedWrist.Y);
                // Poses whose arm chain PivotRelationSignal classifies as Coincident with the body
                // point are discarded.
                if (bodyReference is { } reference && PivotRelationSignal.ClassifyRelative(
                    new(shoulder.X, shoulder.Y, 0), new(elbowPoint.X, elbowPoint.Y, 0),
                    new(wristPoint.X, wristPoint.Y, 0), new(reference.X, reference.Y, 0),
                    global::ElvoLin.Core.Math.Vec3.UnitZ, 0.02f) == RelativeAxisSide.Coincident)
                    continue;
                float forearmAngle = MathF.Atan2(wristPoint.Y - solvedElbow.Y, wristPoint.X - solvedElbow.X);
                // Wrist bend is the angle between requested hand and forearm, wrapped into [-pi,
                // pi] through atan2 of sin and cos so a 350 degree difference counts as 10.
                float overshoot = MathF.Abs(MathF.Atan2(MathF.Sin(requestedHand - forearmAngle), MathF.Cos(requestedHand - forearmAngle)));
                if (overshoot > maximumWristRadians + 1e-4f)
                    continue;
                // Without a body reference the first passing candidate wins, so the search order
                // matters: the current hand angle is preferred, then the direction toward the
                // target.
                if (bodyReference is null)
                {
                    nextElbow = elbowPoint;
                    nextWrist = wristPoint;
                    return true;
                }
                var deviation = MathF.Atan2(MathF.Sin(requestedHand - previousHand), MathF.Cos(requestedHand - previousHand));
                // Lower scores win: squared elbow travel plus a small penalty on turning the hand;
                // with hand = 2 and one pi/32 step the penalty is 0.05 * 4 * 0.0096, about 0.002.
                var score = Vector2.DistanceSquared(elbowPoint, previousElbow ?? elbow) + hand * hand * deviation * deviation * 0.05f;
                if (score < best)
                {
                    best = score;
                    found = true;
                    nextElbow = elbowPoint;
                    nextWrist = wristPoint;
                }
            }
        }
        return found;
    }

    /// <summary>
    /// Projects the support palm onto the line of a straight shaft held by the
    /// primary hand and re-solves the support arm to reach it.
    /// </summary>
    public static RigPoseFrame ConstrainShaft(
        RigPoseFrame frame, IReadOnlyDictionary<string, int> indices, ArmBoneBinding primary, ArmBoneBinding support,
        float wristLimit = 1.35f)
    {
        if (new[] { primary.Palm, primary.Grip, support.Shoulder, support.Elbow, support.Wrist, support.Palm, support.Grip }
            .Any(name => !indices.ContainsKey(name)))
            return frame;
        Vector2 P(string name) { var b = frame.Bones[indices[name]]; return new Vector2(b.WorldX, b.WorldY); }

        // The shaft runs from the primary palm through the primary grip; a near-zero shaft has no
        // direction, so the frame is returned unchanged.
        var direction = P(primary.Grip) - P(primary.Palm);
        if (direction.LengthSquared() < 1e-7f)
            return frame;
        direction = Vector2.Normalize(direction);
        var oldSupport = P(support.Palm);
        // advance is the signed distance of the support palm along the shaft; e.g. primary palm
        // (0,0), shaft (1,0), support palm (3,2) gives advance 3 and target (3,0).
        float advance = Vector2.Dot(oldSupport - P(primary.Palm), direction);
        var target = P(primary.Palm) + direction * advance;
        if (Vector2.DistanceSquared(target, oldSupport) < 1e-8f)
            return frame;

        // The bend side comes from the support arm's current elbow, falling back to 1 for the left
        // binding and -1 otherwise; no body reference is passed, so the first candidate within the
        // wrist limit is taken.
        if (!TrySolve(P(support.Shoulder), P(support.Elbow), P(support.Wrist), oldSupport, target,
            Pole(P(support.Shoulder), P(support.Elbow), P(support.Wrist), support == ArmBoneBinding.Left ? 1 : -1),
            wristLimit, out var elbow, out var wrist))
            return frame;

        // Changes are made on a copy of the bone array and returned through `with`.
        var bones = frame.Bones.ToArray();
        void Put(string name, Vector2 p)
        {
            int i = indices[name];
            var b = bones[i]; b.WorldX = p.X; b.WorldY = p.Y; bones[i] = b;
        }
        Put(support.Elbow, elbow);
        Put(support.Wrist, wrist);
        Put(support.Palm, target);
        // The grip moves by the same offset as the palm, so the held item keeps its position
        // relative to the hand.
        Put(support.Grip, P(support.Grip) + target - oldSupport);
        return frame with { Bones = bones };
    }

    /// <summary>
    /// Returns the sign of the start-pivot-end bend from SignedSideOfAxis; a non-finite signal or
    /// one within 0.02 of zero (arm nearly straight) gives no clear side, so fallback is returned.
    /// </summary>
    public static int Pole(Vector2 start, Vector2 pivot, Vector2 end, int fallback)
    {
        float signal = PivotRelationSignal.SignedSideOfAxis(
            new(start.X, start.Y, 0), new(pivot.X, pivot.Y, 0), new(end.X, end.Y, 0), global::ElvoLin.Core.Math.Vec3.UnitZ);
        return float.IsFinite(signal) && MathF.Abs(signal) > 0.02f ? Math.Sign(signal) : fallback;
    }

    /// <summary>
    /// Measures which side of the shoulder-to-target line the body lies on and returns the opposite
    /// sign, so the elbow bends away from the body; an unclear reading returns fallback.
    /// </summary>
    public static int PoleAwayFromBody(Vector2 shoulder, Vector2 target, Vector2 body, int fallback)
    {
        float bodySide = PivotRelationSignal.SignedSideOfAxis(
            new(shoulder.X, shoulder.Y, 0), new(body.X, body.Y, 0),
            new(target.X, target.Y, 0), global::ElvoLin.Core.Math.Vec3.UnitZ);
        return float.IsFinite(bodySide) && MathF.Abs(bodySide) > 0.02f ? -Math.Sign(bodySide) : fallback;
    }

    public static bool TryConstrainPalm(
        RigPoseFrame frame, IReadOnlyDictionary<string, int> indices, ArmBoneBinding support,
        Vector2 target, out RigPoseFrame constrained, RigPoseFrame? lastPainted = null,
        float maximumWristRadians = 1.57f)
    {
        // Moves the support palm to target and re-solves the arm; true with constrained set means
        // the palm is placed, and false leaves constrained equal to the input frame.
        constrained = frame;
        if (new[] { support.Shoulder, support.Elbow, support.Wrist, support.Palm, support.Grip }
            .Any(name => !indices.ContainsKey(name)) || !float.IsFinite(target.X) || !float.IsFinite(target.Y))
            return false;
        Vector2 P(string name) { var b = frame.Bones[indices[name]]; return new Vector2(b.WorldX, b.WorldY); }

        var oldPalm = P(support.Palm);
        // An arm whose chain is classified Coincident with the body counts as crossing it, and
        // forces a re-solve even when the palm is already on target.
        bool staleCrossing =
            indices.ContainsKey("body") && PivotRelationSignal.ClassifyRelative(
                new(P(support.Shoulder).X, P(support.Shoulder).Y, 0),
                new(P(support.Elbow).X, P(support.Elbow).Y, 0),
                new(P(support.Wrist).X, P(support.Wrist).Y, 0),
                new(P("body").X, P("body").Y, 0),
                global::ElvoLin.Core.Math.Vec3.UnitZ, 0.02f) == RelativeAxisSide.Coincident;
        var oldForearm = Vector2.Normalize(P(support.Wrist) - P(support.Elbow));
        var oldHandAxis = Vector2.Normalize(oldPalm - P(support.Wrist));
        // True when the forearm-to-hand angle is within maximumWristRadians; a zero-length segment
        // normalises to NaN, the comparison is then false, and the arm is re-solved.
        bool alreadyReaching = Vector2.Dot(oldForearm, oldHandAxis) >= MathF.Cos(maximumWristRadians);
        // The early return reports success without copying bones, so constrained is the input
        // frame itself.
        if (Vector2.DistanceSquared(oldPalm, target) < 1e-8f && !staleCrossing && alreadyReaching)
            return true;

        // The side starts from the arm's current bend and, when a body bone exists, is replaced by
        // the side facing away from the body; TrySolve uses it only when no body reference is
        // passed.
        int side = Pole(P(support.Shoulder), P(support.Elbow), P(support.Wrist), support == ArmBoneBinding.Left ? 1 : -1);
        if (indices.ContainsKey("body"))
            side = PoleAwayFromBody(P(support.Shoulder), target, P("body"), side);
        var previousElbow = P(support.Elbow);
        // The painted pose is used only when its bone count matches, and its elbow offset from its
        // shoulder is re-applied at the current shoulder so shoulder motion alone does not count
        // as elbow travel.
        if (lastPainted is not null && lastPainted.Bones.Count == frame.Bones.Count)
        {
            var painted = lastPainted.Bones[indices[support.Elbow]];
            var paintedShoulder = lastPainted.Bones[indices[support.Shoulder]];
            previousElbow = P(support.Shoulder) + new Vector2(painted.WorldX - paintedShoulder.WorldX, painted.WorldY - paintedShoulder.WorldY);
        }
        if (!TrySolve(
            P(support.Shoulder), P(support.Elbow), P(support.Wrist), oldPalm, target,
            side, maximumWristRadians, out var elbow, out var wrist,
            bodyReference: indices.ContainsKey("body") ? P("body") : null, previousElbow: previousElbow))
            return false;

        var bones = frame.Bones.ToArray();
        void Put(string name, Vector2 value)
        {
            int index = indices[name];
            var b = bones[index]; b.WorldX = value.X; b.WorldY = value.Y; bones[index] = b;
        }

        Put(support.Elbow, elbow);
        Put(support.Wrist, wrist);
        Put(support.Palm, target);
        Put(support.Grip, P(support.Grip) + target - oldPalm);
        constrained = frame with { Bones = bones };
        return true;
    }

    /// <summary>
    /// Re-constrains each arm's palm to where it already is with a 35 degree wrist limit, which
    /// re-solves only arms crossing the body or with a wrist bent beyond that limit; without a
    /// "body" bone nothing changes.
    /// </summary>
    public static RigPoseFrame StabilizeElbows(
        RigPoseFrame frame, IReadOnlyDictionary<string, int> indices, RigPoseFrame? lastPainted = null)
    {
        if (!indices.ContainsKey("body")) return frame;
        foreach (var side in new[] { ArmBoneBinding.Left, ArmBoneBinding.Right })
        {
            if (!indices.ContainsKey(side.Palm) || !indices.ContainsKey(side.Shoulder) || !indices.ContainsKey(side.Wrist))
                continue;
            var b = frame.Bones[indices[side.Palm]];
            // frame is replaced after the left arm, so the right arm is solved on the left arm's
            // result; a failed or skipped arm keeps its pose.
            if (TryConstrainPalm(frame, indices, side, new Vector2(b.WorldX, b.WorldY), out var next, lastPainted, 35f * MathF.PI / 180f))
                frame = next;
        }
        return frame;
    }

    /// <summary>
    /// Re-solves the upper arm and forearm so the hand points along the given
    /// world-space axis, optionally moving the palm to a target; with
    /// projectBlend it falls back to the nearest reachable pose.
    /// </summary>
    public static bool TryConstrainHandAxis(
        RigPoseFrame frame,
        IReadOnlyDictionary<string, int> indices,
        ArmBoneBinding arm,
        Vector2 handAxis,
        out RigPoseFrame result,
        bool projectBlend = false,
        Vector2? palmTarget = null,
        bool requireOutwardElbow = false,
        RigPoseFrame? lastPainted = null,
        PivotContinuation? continuation = null)
    {
        result = frame;
        if (!float.IsFinite(handAxis.X) || !float.IsFinite(handAxis.Y) || handAxis.LengthSquared() < 1e-8f)
            return false;
        foreach (string name in new[] { arm.Shoulder, arm.Elbow, arm.Wrist, arm.Palm, arm.Grip })
            if (!indices.TryGetValue(name, out int index) || index < 0 || index >= frame.Bones.Count)
                return false;
        if (palmTarget is { } requestedTarget && (!float.IsFinite(requestedTarget.X) || !float.IsFinite(requestedTarget.Y)))
            return false;
        Vector2 Position(string name)
        {
            var b = frame.Bones[indices[name]];
            return new(b.WorldX, b.WorldY);
        }
        Vector2 PaintedPosition(string name)
        {
            var b = lastPainted!.Bones[indices[name]];
            return new(b.WorldX, b.WorldY);
        }
        void Set(RigPoseBone[] bones, string name, Vector2 p)
        {
            int i = indices[name];
            var b = bones[i];
            b.WorldX = p.X;
            b.WorldY = p.Y;
            bones[i] = b;
        }
        Vector2 shoulder = Position(arm.Shoulder);
        var original = Position(arm.Palm);
        var target = palmTarget ?? original;
        float upper = Vector2.Distance(shoulder, Position(arm.Elbow)), fore = Vector2.Distance(Position(arm.Elbow), Position(arm.Wrist));
        Vector2 axis = Vector2.Normalize(handAxis), wrist = Position(arm.Wrist);
        float hand = Vector2.Distance(wrist, original);
        // The wrist is placed so the hand ends at the target along the axis: target (10,0), axis
        // (1,0) and hand 2 give a wrist at (8,0).
        var wristTarget = target - axis * hand;
        // grip is the palm and grip translation; it is zero when no palmTarget is given, and the
        // palm then only moves if the projection fallback shifts it.
        var grip = target - original;
        Vector2 previousElbow = Position(arm.Elbow);
        // NaN means no preferred elbow side; it is set from the painted pose only when the frame
        // is not blending.
        var side = float.NaN;
        if (lastPainted is not null && lastPainted.Bones.Count == frame.Bones.Count)
        {
            previousElbow = shoulder + PaintedPosition(arm.Elbow) - PaintedPosition(arm.Shoulder);
            if (!frame.IsBlending)
                side = PivotRelationSignal.SignedSideOfAxis(
                    new(PaintedPosition(arm.Shoulder).X, PaintedPosition(arm.Shoulder).Y, 0), new(PaintedPosition(arm.Elbow).X, PaintedPosition(arm.Elbow).Y, 0), new(PaintedPosition(arm.Wrist).X, PaintedPosition(arm.Wrist).Y, 0), global::ElvoLin.Core.Math.Vec3.UnitZ);
        }
        // When not blending, a finite reliable side from continuation overrides the painted one,
        // negated when its plane normal faces -Z.
        if (!frame.IsBlending && continuation is not null && float.IsFinite(continuation.ReliableSide))
            side = continuation.ReliableSide *
                (global::ElvoLin.Core.Math.Vec3.Dot(continuation.PlaneNormal, global::ElvoLin.Core.Math.Vec3.UnitZ) < 0 ? -1 : 1);
        Vector2? reference = indices.ContainsKey("body") ? Position("body") : null;
        // Rejects elbow positions that cross the body or bend to the other side from side.
        bool ValidCandidate(Vector2 elbow, Vector2 end)
        {
            if (requireOutwardElbow)
            {
                if (reference is not { } body)
                    return false;
                var relation = PivotRelationSignal.ClassifyRelative(
                    new(shoulder.X, shoulder.Y, 0), new(elbow.X, elbow.Y, 0), new(end.X, end.Y, 0),
                    new(body.X, body.Y, 0), global::ElvoLin.Core.Math.Vec3.UnitZ, 0.02f);
                if (relation == RelativeAxisSide.Coincident)
                    return false;
                // For an arm in line with the body, the body-to-shoulder offset is compared with a
                // reference from continuation, or else from the painted frame.
                if (relation == RelativeAxisSide.Inline)
                {
                    var inline = continuation?.ReliableReferenceOffset;
                    if (inline is null && lastPainted is not null && indices.ContainsKey("body"))
                    {
                        var paintedBody = lastPainted.Bones[indices["body"]];
                        var paintedShoulder = lastPainted.Bones[indices[arm.Shoulder]];
                        inline = new global::ElvoLin.Core.Math.Vec3(
                            paintedBody.WorldX - paintedShoulder.WorldX, paintedBody.WorldY - paintedShoulder.WorldY, 0);
                    }
                    // The inline pose is accepted if the current body offset lies within 10% of
                    // total arm length (upper + fore + hand) of that reference.
                    bool acceptedInline =
                        inline is { } offset &&
                        (V(body - shoulder) - offset).Length() <= (upper + fore + hand) * 0.1f;
                    if (!float.IsFinite(side) || acceptedInline || continuation?.ReliableRelation == RelativeAxisSide.Coincident)
                        return true;
                }
                // side is captured by this local function, so a value filled in here stays set for
                // every later candidate and fallback step in the same call.
                if (!float.IsFinite(side) && continuation is not null && float.IsFinite(continuation.ReliableSide))
                    side = continuation.ReliableSide *
                        (global::ElvoLin.Core.Math.Vec3.Dot(continuation.PlaneNormal, global::ElvoLin.Core.Math.Vec3.UnitZ) < 0 ? -1 : 1);
                if (!float.IsFinite(side))
                    side = PivotRelationSignal.SignedSideOfAxis(new(shoulder.X, shoulder.Y, 0), new(previousElbow.X, previousElbow.Y, 0), new(end.X, end.Y, 0),
                        global::ElvoLin.Core.Math.Vec3.UnitZ);
            }
            var currentSide = PivotRelationSignal.SignedSideOfAxis(new(shoulder.X, shoulder.Y, 0), new(elbow.X, elbow.Y, 0), new(end.X, end.Y, 0),
                global::ElvoLin.Core.Math.Vec3.UnitZ);
            // A candidate passes when its bend reading is finite and either no side is known,
            // either reading is within 0.02 of straight, or both signs agree.
            return float.IsFinite(currentSide) &&
                (!float.IsFinite(side) || MathF.Abs(side) <= 0.02f || MathF.Abs(currentSide) <= 0.02f ||
                 MathF.Sign(currentSide) == MathF.Sign(side));
        }
        // Tries both elbow bend directions toward wanted and keeps the valid one whose elbow is
        // closest to previousElbow.
        bool TrySolve(Vector2 wanted, out Vector2 candidate)
        {
            candidate = default;
            float best = float.PositiveInfinity;
            bool found = false;
            var outward = wanted - shoulder;
            global::ElvoLin.Core.Math.Vec3 solved = default, end = default;
            foreach (float pole in new[] { -1f, 1f })
            {
                if (!TwoBoneIk.Solve(new(shoulder.X, shoulder.Y, 0), new(wanted.X, wanted.Y, 0), upper, fore,
                    new global::ElvoLin.Core.Math.Vec3(-outward.Y * pole, outward.X * pole, 0), out solved, out end) ||
                    Vector2.Distance(wanted, new(end.X, end.Y)) > 1e-4f)
                    continue;
                var elbow = new Vector2(solved.X, solved.Y);
                var hand = Vector2.Normalize(wanted - elbow);
                // wanted minus elbow is the forearm direction; it must lie within 0.6109653
                // radians, just over 35 degrees, of the hand axis, which limits wrist bend.
                if (!ValidCandidate(elbow, wanted) ||
                    MathF.Acos(Math.Clamp(Vector2.Dot(hand, axis), -1, 1)) > 0.6109653f)
                    continue;
                float score = Vector2.DistanceSquared(elbow, previousElbow);
                if (score < best) { best = score; found = true; candidate = elbow; }
            }
            return found;
        }
        // Without projectBlend an unreachable wrist target fails outright; with it, the nearest
        // reachable wrist is searched for.
        if (!TrySolve(wristTarget, out var planned))
        {
            if (!projectBlend)
                return false;
            float projectedError = float.PositiveInfinity;
            var projectedTarget = default(Vector2);
            // The forearm direction is swept from -35 to +35 degrees off the hand axis in 1 degree
            // steps.
            for (int step = -35; step <= 35; step++)
            {
                float overshoot = step * MathF.PI / 180f;
                float c = MathF.Cos(overshoot), s = MathF.Sin(overshoot);
                var wanted = new Vector2(axis.X * c - axis.Y * s, axis.X * s + axis.Y * c);
                // For each forearm direction the elbow is put upper units from the shoulder toward
                // the point where that forearm would need to start, which gives the nearest chain
                // end to the wrist target.
                var vector = wristTarget - shoulder - wanted * fore;
                if (vector.LengthSquared() < 1e-8f) continue;
                var candidate = shoulder + Vector2.Normalize(vector) * upper;
                var end = candidate + wanted * fore;
                if (!ValidCandidate(candidate, end))
                    continue;
                // The score is mostly distance from the wrist target, with a 0.05 weight on elbow
                // travel to keep motion continuous.
                float score = Vector2.DistanceSquared(end, wristTarget) + 0.05f * Vector2.DistanceSquared(candidate, previousElbow);
                if (score < projectedError) { projectedError = score; projectedTarget = end; planned = candidate; }
            }
            // Results whose miss distance exceeds 30% of upper + fore are rejected, as is a sweep
            // with no valid candidate.
            if (!float.IsFinite(projectedError) || MathF.Sqrt(projectedError) > (upper + fore) * 0.3f)
                return false;
            // Palm and grip shift by the same correction as the wrist, so the hand keeps its
            // length and still points along the axis.
            grip += projectedTarget - wristTarget;
            wristTarget = projectedTarget;
        }
        var bones = frame.Bones.ToArray();
        Set(bones, arm.Elbow, planned);
        Set(bones, arm.Wrist, wristTarget);
        // Palm and grip are translated, not rotated; since the palm ends at target plus any
        // correction and the wrist sits hand units behind it, the hand lies along the axis.
        if (grip != Vector2.Zero)
            foreach (var name in new[] { arm.Palm, arm.Grip })
            {
                int index = indices[name];
                bones[index].WorldX += grip.X;
                bones[index].WorldY += grip.Y;
            }
        result = frame with { Bones = bones };
        return true;
    }

    /// <summary>
    /// Total chain length from shoulder through elbow and wrist to palm, measured in the current
    /// pose; 0 if any of those bones is missing.
    /// </summary>
    public static float Reach(RigPoseFrame frame, IReadOnlyDictionary<string, int> indices, ArmBoneBinding arm)
    {
        if (new[] { arm.Shoulder, arm.Elbow, arm.Wrist, arm.Palm }.Any(n => !indices.ContainsKey(n)))
            return 0;
        Vector2 Position(string n) { var b = frame.Bones[indices[n]]; return new(b.WorldX, b.WorldY); }
        return Vector2.Distance(Position(arm.Shoulder), Position(arm.Elbow)) +
            Vector2.Distance(Position(arm.Elbow), Position(arm.Wrist)) +
            Vector2.Distance(Position(arm.Wrist), Position(arm.Palm));
    }

    /// <summary>
    /// Puts the right palm on the bow string; when that is out of reach it carries the left palm
    /// and the string target away from stringTarget toward the right shoulder until both arms fit.
    /// </summary>
    public static bool TryConstrainBow(RigPoseFrame frame, IReadOnlyDictionary<string, int> indices,
        Vector2 stringTarget, float maximumCarryShift, out RigPoseFrame constrained,
        bool graspString = true, RigPoseFrame? lastPainted = null)
    {
        constrained = frame;
        // With graspString false nothing is constrained and the input frame is returned as
        // success.
        if (!graspString) return true;
        const float wristLimit = 1.57f;
        // The 1.57 radian limit allows about a right-angle wrist bend.
        if (TryConstrainPalm(frame, indices, ArmBoneBinding.Right, stringTarget, out constrained, lastPainted, wristLimit))
        {
            if (!graspString) constrained = frame;
            return true;
        }
        constrained = frame;
        // The carry fallback needs a positive finite shift and the left palm and right shoulder
        // bones.
        if (!float.IsFinite(maximumCarryShift) || maximumCarryShift <= 0 ||
            !indices.ContainsKey(ArmBoneBinding.Left.Palm) || !indices.ContainsKey(ArmBoneBinding.Right.Shoulder))
            return false;
        var left = frame.Bones[indices[ArmBoneBinding.Left.Palm]];
        var right = frame.Bones[indices[ArmBoneBinding.Right.Shoulder]];
        var away = new Vector2(right.WorldX, right.WorldY) - stringTarget;
        if (away.LengthSquared() < 1e-7f) return false;
        away = Vector2.Normalize(away);
        // The shift is capped at the left arm's full reach.
        maximumCarryShift = Math.Min(maximumCarryShift, Reach(frame, indices, ArmBoneBinding.Left));
        const int steps = 32;
        // Shifts grow in 32 equal steps, so with a maximum of 8 the first try moves 0.25; the
        // first step where both arms solve is returned, and the right arm is solved on the frame
        // with the left palm already moved.
        for (int step = 1; step <= steps; step++)
        {
            var shift = away * (maximumCarryShift * step / steps);
            if (TryConstrainPalm(frame, indices, ArmBoneBinding.Left, new Vector2(left.WorldX, left.WorldY) + shift,
                out var stateWithShiftedPalm, lastPainted, wristLimit) &&
                TryConstrainPalm(stateWithShiftedPalm, indices, ArmBoneBinding.Right, stringTarget + shift,
                    out constrained, lastPainted, wristLimit))
            {
                if (!graspString) constrained = stateWithShiftedPalm;
                return true;
            }
        }
        constrained = frame;
        return false;
    }

    /// <summary>
    /// Lifts a 2D point onto the z = 0 plane that the 3D solver and side tests use.
    /// </summary>
    private static global::ElvoLin.Core.Math.Vec3 V(Vector2 p) => new(p.X, p.Y, 0);
}
