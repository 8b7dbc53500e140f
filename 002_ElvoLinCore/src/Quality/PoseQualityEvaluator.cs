/*
 * Scores a timed sequence of character poses, sampled at one or more named stages, against a
 * profile of rig rules, and returns a report of issues, merged findings, coverage notes, advisory
 * category scores and a pass/fail/unknown physical gate. Evaluate first checks the input schema,
 * the profile and several size budgets, then confirms that frame times increase. It then walks
 * every stage in StageOrder and, within each stage, every frame in order, carrying the previous
 * pose, previous frame and per-joint angular velocity so that rate, sweep and flip checks can
 * compare neighbouring samples. The local helpers Gate, AddIssue, Missing and AddSample write into
 * shared issue, note and score collections. After the loops, issues get a first stage, are merged
 * into time intervals and are summarised per code and subject, and Finish derives the gate.
 */
using ElvoLin.Core.Math;

namespace ElvoLin.Core.Quality;

using System;
using System.Collections.Generic;
using System.Linq;
using ElvoLin.Core.IK;

public static class PoseQualityEvaluator
{
    /// <summary>
    /// Upper length for every identifier checked by Identifier, and for frame phases.
    /// </summary>
    public const int MaxIdentifierLength = 256;
    /// <summary>
    /// Cap on the size of phase and stage lists and on allowed-contact lists within a rule.
    /// </summary>
    public const int MaxAuxiliaryEntries = 64;

    /// <summary>
    /// Throws ArgumentException on schema or budget violations. Missing data, by contrast, is
    /// recorded as coverage notes, and any note keeps the gate from reaching "pass".
    /// </summary>
    public static PoseQualityReport Evaluate(PoseQualitySequence input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Requires schema version 1, at most 4096 frames and 1 to 8 distinct, valid stage names;
        // Distinct uses the default string comparer, so duplicate names are compared ordinally.
        if (input.SchemaVersion != 1 || input.Frames is null || input.StageOrder is null || input.Frames.Count > 4096
            || input.StageOrder.Count is < 1 or > 8 || input.StageOrder.Any(static s => !Identifier(s))
            || input.StageOrder.Distinct().Count() != input.StageOrder.Count)
            throw new ArgumentException("Invalid quality sequence schema or bounded frame/stage limits.");
        // ProfileId becomes an empty string when no profile is supplied.
        var report = new PoseQualityReport
        {
            SourceRevision = input.SourceRevision,
            PreparedHash = input.PreparedHash,
            ProfileId = input.Profile?.Id ?? "",
            FrameCount = input.Frames.Count,
        };
        // Caller-supplied notes seed the set, and the ordinal set removes duplicates when the same
        // missing item recurs on many frames.
        var notes = new HashSet<string>(input.CoverageNotes ?? [], StringComparer.Ordinal);
        // A null score means no sample has reached that category; AddSample lowers each score
        // toward the worst sample seen.
        var scores = new Dictionary<string, double?> { ["smoothness"] = null, ["stability"] = null, ["contact"] = null, ["balance"] = null };
        if (!input.Complete) notes.Add("sequence_incomplete");
        if (input.Frames.Count < 2) notes.Add("insufficient_frames");
        // Without a profile, nothing can be measured, so the report returns at once with null
        // scores; the notes are non-empty, which makes the gate "unknown".
        if (input.Profile is null) { notes.Add("missing_profile"); return Finish(); }
        var profile = input.Profile;
        ValidateProfile(profile);
        // The budget multiplies rules by frames by stages in long arithmetic; for example, 10
        // rules times 100 frames times 3 stages is 3000 samples.
        if ((long)(profile.Segments.Count + profile.Collisions.Count + profile.Bends.Count
            + profile.Rotations.Count + profile.SwingTwists.Count + profile.Contacts.Count + profile.Balance.Count) * input.Frames.Count * input.StageOrder.Count > 250_000L)
            throw new ArgumentException("Quality evaluation exceeds 250000 rule samples; split the sequence into bounded batches.");
        // One surface-test budget is shared by every stage, frame and rule, so early stages can
        // use it up before later ones run.
        int surfaceBudget = profile.MaxSurfaceTests;
        if (profile.Segments.Count == 0) notes.Add("no_segment_rules");
        // A scope limit stating that collision volumes were not declared suppresses the
        // no_collision_rules note, leaving coverage unchanged.
        if (profile.Collisions.Count == 0 && input.ScopeLimits?.Contains("joints_only:collision_volumes_not_declared", StringComparer.Ordinal) != true)
            notes.Add("no_collision_rules");
        // Negative infinity makes the first frame pass the increase check, because any finite time
        // minus negative infinity is positive infinity.
        double previous = double.NegativeInfinity;
        foreach (var frame in input.Frames)
        {
            // Consecutive times must differ by at least 1e-6 seconds, so equal or decreasing times
            // are rejected rather than producing a zero dt later.
            if (frame is null || !double.IsFinite(frame.Seconds) || frame.Seconds - previous < 1e-6 || frame.Stages is null || frame.Stages.Count > 8
                || frame.Stages.Keys.Any(static k => !Identifier(k)) || frame.Phase?.Length > MaxIdentifierLength) throw new ArgumentException("Frames must have finite, strictly increasing times and stage data.");
            // A gap larger than MaxSampleGapSeconds only adds a note here; the per-stage loop also
            // resets history across such a gap. With a 0.1 s limit, frames at 0.0 and 0.25 produce
            // "sampling_gap".
            if (previous > double.NegativeInfinity && frame.Seconds - previous > profile.MaxSampleGapSeconds + 1e-6)
                notes.Add("sampling_gap");
            previous = frame.Seconds;
        }
        // Joint samples are counted across every stage of every frame, in long arithmetic, before
        // any per-pose work starts.
        if (input.Frames.Sum(static f => (long)f.Stages.Values.Sum(static p => p?.Joints?.Count ?? 0)) > 250_000L)
            throw new ArgumentException("Quality sequence exceeds 250000 joint samples; use bounded overlapping windows.");
        // Vertex and triangle totals across all surfaces are capped separately, at 2,000,000 and
        // 12,000,000 array entries.
        if (input.Frames.Sum(static f => f.Stages.Values.Sum(static p => p?.Surfaces?.Values.Sum(static s => (long)(s?.Vertices?.Length ?? 0)) ?? 0)) > 2_000_000L
            || input.Frames.Sum(static f => f.Stages.Values.Sum(static p => p?.Surfaces?.Values.Sum(static s => (long)(s?.Triangles?.Length ?? 0)) ?? 0)) > 12_000_000L)
            throw new ArgumentException("Quality sequence exceeds bounded geometry samples; use overlapping review windows.");
        // Issues are appended stage by stage in StageOrder, so the earliest stage reporting a
        // problem appears first; the first-stage pass below relies on this order.
        foreach (var stage in input.StageOrder)
        {
            QualityPose? previousPose = null;
            QualityFrame? previousFrame = null;
            // sampleIndex counts frames, including frames whose stage is missing, so it equals the
            // frame's position in Frames; Merge uses it to decide adjacency.
            int sampleIndex = -1;
            // Holds each joint's previous angular velocity and the dt it was measured over;
            // angular acceleration needs two consecutive velocities.
            var previousVelocity = new Dictionary<string, (ElvoLin.Core.Math.Vec3 Omega, double Dt)>();
            foreach (var frame in input.Frames)
            {
                sampleIndex++;
                // A missing stage pose breaks continuity, so all history is cleared and rate
                // checks restart at the next frame that has the pose.
                if (!frame.Stages.TryGetValue(stage, out var pose) || pose is null) { notes.Add("missing_stage:" + stage); previousPose = null; previousFrame = null; previousVelocity.Clear(); continue; }
                if (pose.Joints is null || pose.Contacts is null || pose.Surfaces is null || pose.Joints.Count > 512 || pose.Contacts.Count > 128 || pose.Surfaces.Count > 128
                    || pose.Joints.Keys.Any(static k => !Identifier(k)) || pose.Contacts.Keys.Any(static k => !Identifier(k)) || pose.Surfaces.Keys.Any(static k => !Identifier(k)))
                    throw new ArgumentException("Invalid pose or bounded joint/contact/surface limits.");
                // dt is zero when there is no previous frame; previousPose is then null too, so no
                // rate computation divides by it.
                double dt = previousFrame is null ? 0 : frame.Seconds - previousFrame.Seconds;
                // After an explicit reset or a gap beyond the profile limit, previous values are
                // dropped so that velocities, sweeps and flips are not computed across the break.
                if (frame.ResetHistory || dt > profile.MaxSampleGapSeconds + 1e-6)
                {
                    previousPose = null;
                    previousVelocity.Clear();
                }
                // Rotations count as required when any rotation rule exists or when any joint in
                // this pose carries a rotation; only then does a missing rotation produce a note.
                bool exactRotations = profile.Rotations.Count + profile.SwingTwists.Count > 0 || pose.Joints.Values.Any(static j => j?.LocalRotation?.Length > 0);
                foreach (var pair in pose.Joints)
                {
                    if (pair.Value is null) { Missing("transform", pair.Key); continue; }
                    bool missingPosition = pair.Value.Position is null || pair.Value.Position.Length == 0;
                    bool missingRotation = pair.Value.LocalRotation is null || pair.Value.LocalRotation.Length == 0;
                    if (missingPosition) Missing("position", pair.Key);
                    if (missingRotation && exactRotations) Missing("rotation", pair.Key);
                    // A present but invalid position or rotation produces a gate-severity issue
                    // with value 1 against threshold 0, which fails the physical gate.
                    if ((!missingPosition && !QualityGeometry.Vector(pair.Value.Position)) || (!missingRotation && !QualityGeometry.Rotation(pair.Value.LocalRotation)))
                        AddIssue("invalid_transform", "gate", "stability", pair.Key, 1, 0, "invalid"); // Measurement fault, not exhaustive non-finite coverage.
                }
                foreach (var rule in profile.Segments)
                {
                    // An empty Stages list applies the rule to every stage.
                    if (rule.Stages.Count > 0 && !rule.Stages.Contains(stage)) continue;
                    if (!Point(pose, rule.Start, out var a) || !Point(pose, rule.End, out var b))
                        Missing("segment", rule.Start + "/" + rule.End);
                    else Gate("segment_length", "gate", "stability", rule.Start + "/" + rule.End, MathF.Abs((b - a).Length() - rule.RestLength), rule.Tolerance, "rig");
                }
                foreach (var rule in profile.Collisions)
                {
                    // Rules whose allowed phases include the frame's phase, or whose stage filter
                    // excludes this stage, are skipped entirely, including their sweep check.
                    if (rule.AllowedPhases.Contains(frame.Phase) || (rule.Stages.Count > 0 && !rule.Stages.Contains(stage))) continue;
                    // Surface-only rules have no capsule endpoints, so points stays empty and no
                    // capsule clearance is computed for them.
                    var points = Array.Empty<ElvoLin.Core.Math.Vec3>();
                    if (!rule.SurfaceOnly && !Capsules(pose, rule, out points))
                        Missing("collision", rule.Id);
                    else
                    {
                        // Every allowed-contact joint must resolve before contact can be judged;
                        // otherwise the whole rule is noted as unmeasured for this frame.
                        if (rule.AllowedContacts.Any(c => !Point(pose, c.Joint, out _)))
                            Missing("allowed_contact", rule.Id);
                        else
                        {
                            // A point is an allowed contact when it lies within the declared
                            // radius of any allowed-contact joint.
                            bool AllowedContact(ElvoLin.Core.Math.Vec3 p) => rule.AllowedContacts.Any(c => Point(pose, c.Joint, out var q) && (q - p).Length() <= c.Radius);
                            // Among capsule rules with the same surface pair that apply to this
                            // phase and stage, finds the one whose A segment lies closest to the
                            // point. The point belongs to this rule when that nearest rule is this
                            // one or when no candidate resolves, and surface-only rules own every
                            // point.
                            bool OwnedByRule(ElvoLin.Core.Math.Vec3 p)
                            {
                                if (rule.SurfaceOnly) return true;
                                float bestDistance = float.MaxValue;
                                QualityCollisionRule? best = null;
                                foreach (var candidate in profile.Collisions)
                                {
                                    if (candidate.SurfaceOnly || candidate.A.Surface != rule.A.Surface || candidate.B.Surface != rule.B.Surface || candidate.AllowedPhases.Contains(frame.Phase)) continue;
                                    if (candidate.Stages.Count > 0 && !candidate.Stages.Contains(stage)) continue;
                                    if (!Point(pose, candidate.A.Start, out var start) || !Point(pose, candidate.A.End, out var end)) continue;
                                    float distance = QualityGeometry.SegmentDistance(p, p, start, end, out _);
                                    if (distance < bestDistance) { bestDistance = distance; best = candidate; }
                                }
                                return best is null || ReferenceEquals(best, rule);
                            }
                            // point receives the closest point reported by Clearance and is used
                            // in the allowed-contact tests.
                            var point = ElvoLin.Core.Math.Vec3.Zero;
                            // Negative clearance is overlap depth; surface-only rules use 0
                            // because they have no capsules.
                            float clearance = rule.SurfaceOnly ? 0f : Clearance(points, rule, out point);
                            // For exact primitives, overlap depth is gated directly: a clearance
                            // of -0.03 gives value 0.03, which fails against tolerance 0.01.
                            // Positive clearance gives a negative value, which scores 100.
                            if (rule.ExactPrimitives)
                            {
                                if (!AllowedContact(point))
                                    Gate("self_penetration", "gate", "contact", rule.Id, -clearance, rule.Tolerance, "rig");
                            }
                            else
                            {
                                // Authored proxies cannot establish physical overlap by
                                // themselves.
                                if (rule.A.Surface is not null && rule.B.Surface is not null
                                    && pose.Surfaces.TryGetValue(rule.A.Surface, out var sa) && pose.Surfaces.TryGetValue(rule.B.Surface, out var sb)
                                    && QualityGeometry.ValidSurface(sa) && QualityGeometry.ValidSurface(sb))
                                {
                                    // The predicate holds for points inside an allowed contact or
                                    // owned by another rule; the call receives the shared budget
                                    // and reports how much of it it used.
                                    var contact = QualityGeometry.SurfaceContact(sa, sb, surfaceBudget, p => AllowedContact(p) || !OwnedByRule(p), rule.CrossingsOnly);
                                    // Clamped at zero so a call that reports more use than
                                    // remained cannot drive the shared budget negative.
                                    surfaceBudget = Math.Max(0, surfaceBudget - contact.Used);
                                    if (contact.Hit)
                                    {
                                        // The value is at least 1 against a threshold of 0, so
                                        // every reported hit exceeds its threshold even when
                                        // Crossings is zero.
                                        AddIssue("surface_intersection", "gate", "contact", rule.Id, Math.Max(1, contact.Crossings), 0, "crossings", "surface");
                                        // The issue just added is the last element, so the surface
                                        // details can be attached to it.
                                        var issue = report.Issues[^1];
                                        issue.SurfacePoint = [contact.Point.X, contact.Point.Y, contact.Point.Z];
                                        issue.SurfaceSpan = contact.Span;
                                        issue.SurfaceMeasured = contact.Measured;
                                        if (!rule.SurfaceOnly) issue.CapsuleClearance = clearance;
                                        // Records the joint with a resolvable position nearest to
                                        // the contact point; the first such joint initialises the
                                        // comparison.
                                        foreach (var other in pose.Joints)
                                            if (Point(pose, other.Key, out var p) && (issue.NearestJoint is null || (p - contact.Point).Length() < issue.NearestJointDistance))
                                            { issue.NearestJoint = other.Key; issue.NearestJointDistance = (p - contact.Point).Length(); }
                                    }
                                    else if (contact.Complete)
                                        // Bounded executed evidence, not unmeasured debt.
                                        // This measurement never increases the physical gate.
                                        AddSample("contact", 0, 1);
                                    // An incomplete surface test leaves a coverage note even when
                                    // a hit was found.
                                    if (!contact.Complete)
                                        Missing("surface_coverage", rule.Id);
                                    // A separate note marks incompleteness caused by this call
                                    // exhausting the shared budget, as opposed to incompleteness
                                    // for other reasons.
                                    if (contact.Used > 0 && surfaceBudget == 0 && !contact.Complete)
                                        Missing("surface_budget_exhausted", rule.Id);
                                }
                                else
                                {
                                    // Without both valid surfaces, capsule overlap alone can only
                                    // raise a warning, so the gate stays unaffected by proxies.
                                    Missing("surface_geometry", rule.Id);
                                    if (clearance < -rule.Tolerance && !AllowedContact(point))
                                        AddIssue("proxy_overlap", "warning", "contact", rule.Id, -clearance, rule.Tolerance, "rig", "proxy");
                                }
                            }
                            // Sweeps the capsule endpoints from the previous sample to this one,
                            // which requires history and the same four joints in both poses.
                            if (!rule.SurfaceOnly && previousPose is not null && previousFrame is not null && Capsules(previousPose, rule, out var before))
                            {
                                var (crossed, complete) = Sweep(before, points, rule, 0, profile.MaxSweepDepth);
                                // The crossing warning is raised only when both sampled clearances
                                // are within tolerance, meaning the contact happened between
                                // samples, and it is backed by a note that it still needs
                                // confirmation.
                                if (crossed && Clearance(before, rule, out _) >= -rule.Tolerance && clearance >= -rule.Tolerance)
                                {
                                    Missing("between_sample_confirmation", rule.Id);
                                    AddIssue("between_sample_crossing", "warning", "contact", rule.Id, 1, 0, "risk", "interpolated", previousFrame.Seconds);
                                }
                                // The sweep reports incomplete when bisection reached
                                // MaxSweepDepth without deciding.
                                if (!complete) Missing("sweep_budget", rule.Id);
                            }
                        }
                    }
                }
                foreach (var rule in profile.Bends)
                {
                    // Unknown means one of the four joints did not resolve; OnAxis is a measured
                    // result but has no side.
                    var sign = Bend(pose, rule);
                    if (sign == RelativeAxisSide.Unknown) Missing("bend_reference", rule.Pivot);
                    else
                    {
                        // Adds a perfect stability sample so that the category gets a score
                        // whenever a bend is measured.
                        AddSample("stability", 0, 1);
                        // A flip needs both the previous and current sides to be measured and off
                        // the axis, so passing through straight does not count.
                        if (previousPose is not null && sign != RelativeAxisSide.OnAxis)
                        {
                            var old = Bend(previousPose, rule);
                            if (old != RelativeAxisSide.Unknown && old != RelativeAxisSide.OnAxis && old != sign)
                                AddIssue("bend_branch_flip", "warning", "stability", rule.Pivot, 1, 0, "flip", "measured", previousFrame!.Seconds);
                        }
                    }
                }
                foreach (var rule in profile.Rotations)
                {
                    // Joint requires both a valid position and a valid rotation.
                    if (!Joint(pose, rule.Joint, out var joint)) { Missing("rotation", rule.Joint); continue; }
                    Gate("rotation_envelope", "warning", "stability", rule.Joint, QualityGeometry.Angle(joint.LocalRotation, rule.NeutralRotation), rule.MaxAngleDegrees, "degrees");
                    if (previousPose is not null && Joint(previousPose, rule.Joint, out var old))
                    {
                        // Angular velocity between the previous and current local rotation over
                        // dt; dt is positive here because frame times strictly increase.
                        var omega = QualityGeometry.AngularVelocity(old.LocalRotation, joint.LocalRotation, dt);
                        double speed = omega.Length();
                        Gate("angular_speed", "warning", "smoothness", rule.Joint, speed, rule.MaxSpeedDegreesPerSecond, "degrees/second", previousFrame!.Seconds);
                        if (previousVelocity.TryGetValue(rule.Joint, out var previousSpeed))
                            Gate("angular_acceleration", "warning", "smoothness", rule.Joint, (omega - previousSpeed.Omega).Length() / ((dt + previousSpeed.Dt) * .5), rule.MaxAccelerationDegreesPerSecondSquared, "degrees/second^2", previousFrame!.Seconds);
                        // Stored only after a velocity was measured, so acceleration starts on the
                        // third consecutive sample.
                        previousVelocity[rule.Joint] = (omega, dt);
                    }
                }
                foreach (var rule in profile.SwingTwists)
                {
                    if (!Joint(pose, rule.Joint, out var joint)) { Missing("swing_twist_rotation", rule.Joint); continue; }
                    // Decomposition fails when the rotation has no component about the twist axis,
                    // as in a half-turn about a perpendicular axis.
                    if (!SwingTwist(joint.LocalRotation, rule, out float swing, out float twist)) { Missing("swing_twist_singularity", rule.Joint); continue; }
                    Gate("swing_envelope", "warning", "stability", rule.Joint, swing, rule.MaxSwingDegrees, "degrees");
                    // Violation is how far the twist lies outside [Min, Max]; for example, with
                    // limits -30 to 30 and twist 45, the violation is 15.
                    float violation = MathF.Max(0, MathF.Max(rule.MinTwistDegrees - twist, twist - rule.MaxTwistDegrees));
                    // Normalising by the range, at least 1, gives 1 + 15/60 = 1.25 against
                    // threshold 1, an excess of 0.25 and a score of 80.
                    AddSample("stability", 1 + violation / MathF.Max(1, rule.MaxTwistDegrees - rule.MinTwistDegrees), 1);
                    // The score was already recorded from the normalised value above, so these
                    // issues pass scoreAlreadyRecorded to avoid a second, unnormalised sample.
                    if (twist < rule.MinTwistDegrees) AddIssue("twist_lower_limit", "warning", "stability", rule.Joint, twist, rule.MinTwistDegrees, "degrees", "measured", comparison: "less_than", scoreAlreadyRecorded: true);
                    else if (twist > rule.MaxTwistDegrees) AddIssue("twist_upper_limit", "warning", "stability", rule.Joint, twist, rule.MaxTwistDegrees, "degrees", "measured", scoreAlreadyRecorded: true);
                }
                foreach (var rule in profile.Contacts)
                {
                    // && binds tighter than ||, so the rule is skipped when either its phase
                    // filter or its stage filter excludes this frame; empty filters match
                    // everything.
                    if (rule.Phases.Count > 0 && !rule.Phases.Contains(frame.Phase) || rule.Stages.Count > 0 && !rule.Stages.Contains(stage)) continue;
                    if (!pose.Contacts.TryGetValue(rule.Id, out var contact) || contact is null) Missing("contact", rule.Id);
                    else if (!contact.Active)
                    {
                        // An inactive contact needs no measurement but must state a reason, or it
                        // is noted as missing.
                        if (string.IsNullOrWhiteSpace(contact.InactiveReason)) Missing("inactive_contact_reason", rule.Id);
                    }
                    else if (!QualityGeometry.Vector(contact.Actual) || !QualityGeometry.Vector(contact.Target)) Missing("contact_transform", rule.Id);
                    else
                    {
                        var d = QualityGeometry.V(contact.Actual) - QualityGeometry.V(contact.Target);
                        // Rules of kind "plant" gate support displacement and all other kinds gate
                        // grip drift, both as the distance between the actual and target
                        // positions.
                        Gate(rule.Kind == "plant" ? "support_displacement" : "grip_drift", "gate", "contact", rule.Id, d.Length(), rule.Tolerance, rule.Units);
                        if (rule.Kind == "plant" && previousPose is not null && previousPose.Contacts.TryGetValue(rule.Id, out var old) && old is not null && old.Active && QualityGeometry.Vector(old.Actual) && QualityGeometry.Vector(old.Target))
                        {
                            // Slide is the change in the actual-minus-target offset between two
                            // consecutive active samples.
                            var slide = d - (QualityGeometry.V(old.Actual) - QualityGeometry.V(old.Target));
                            // Converted to a speed and compared with tolerance per maximum gap;
                            // for example, 0.02 units over a 0.1 s gap allows 0.2 units/second.
                            Gate("foot_slide", "warning", "contact", rule.Id, slide.Length() / dt, rule.Tolerance / profile.MaxSampleGapSeconds, rule.Units + "/second", previousFrame!.Seconds);
                        }
                    }
                }
                foreach (var rule in profile.Balance)
                {
                    // Balance rules always list phases, enforced by ValidateProfile, so they apply
                    // only to frames in one of those phases.
                    if (!rule.Phases.Contains(frame.Phase)) continue;
                    if (!Point(pose, rule.LeftStart, out var la) || !Point(pose, rule.LeftEnd, out var lb) || !Point(pose, rule.RightStart, out var ra) || !Point(pose, rule.RightEnd, out var rb))
                        Missing("balance", rule.LeftEnd + "/" + rule.RightEnd);
                    else Gate("bilateral_reach", "warning", "balance", rule.LeftEnd + "/" + rule.RightEnd, MathF.Abs((lb - la).Length() - (rb - ra).Length()), rule.Tolerance, "rig");
                }
                // History advances only after every rule has read the previous values for this
                // frame.
                previousPose = pose;
                previousFrame = frame;

                // Every measured value becomes a score sample, while an issue is added only when
                // the value strictly exceeds the tolerance.
                void Gate(string code, string severity, string category, string subject, double value, double tolerance, string units, double? start = null)
                {
                    AddSample(category, value, tolerance);
                    if (value > tolerance) AddIssue(code, severity, category, subject, value, tolerance, units, start: start, scoreAlreadyRecorded: true);
                }
                // StartSeconds defaults to this frame's time; rate checks pass the previous
                // frame's time so the issue spans both samples. FirstStage starts as this stage
                // and is recomputed after the loops.
                void AddIssue(string code, string severity, string category, string subject, double value, double threshold, string units, string confidence = "measured", double? start = null, string comparison = "greater_than", bool scoreAlreadyRecorded = false)
                {
                    if (!scoreAlreadyRecorded) AddSample(category, value, threshold);
                    report.Issues.Add(new QualityIssue { Code = code, Severity = severity, Category = category, Subject = subject, Stage = stage, FirstStage = stage,
                        StartSeconds = start ?? frame.Seconds, EndSeconds = frame.Seconds, WorstSeconds = frame.Seconds, Value = value, Threshold = threshold, Units = units,
                        Confidence = confidence, Comparison = comparison, FirstSample = sampleIndex, LastSample = sampleIndex });
                }
            }

            // The note format "kind:stage:id" is matched by suffix when first stages are assigned.
            void Missing(string kind, string id) => notes.Add($"{kind}:{stage}:{id}");
        }
        // Within a key of code, subject and worst time, the first stage seen is the earliest in
        // StageOrder, because issues were appended in that order.
        var firstStages = new Dictionary<(string Code, string Subject, double WorstSeconds), string>();
        foreach (var issue in report.Issues)
        {
            var key = (issue.Code, issue.Subject, issue.WorstSeconds);
            if (!firstStages.TryGetValue(key, out var current)) firstStages[key] = current = issue.Stage;
            // The first stage becomes "unknown" when stage timing alignment was noted, or when an
            // earlier stage was missing entirely or had a missing-data note for this subject,
            // since the problem could have begun there unobserved.
            issue.FirstStage = notes.Any(n => n.StartsWith("stage_time_alignment_unknown", StringComparison.Ordinal))
                || input.StageOrder.Take(input.StageOrder.IndexOf(current)).Any(s => notes.Contains("missing_stage:" + s) || notes.Any(n => n.EndsWith(":" + s + ":" + issue.Subject, StringComparison.Ordinal)))
                ? "unknown" : current;
        }
        report.Issues = Merge(report.Issues, profile.MaxSampleGapSeconds);
        report.Findings = Summarise(report.Issues, input.StageOrder);
        return Finish();

        // Notes and scope limits are sorted ordinally so the report does not depend on set or
        // input order.
        PoseQualityReport Finish()
        {
            report.CoverageNotes = notes.OrderBy(static s => s, StringComparer.Ordinal).ToList();
            report.ScopeLimits = (input.ScopeLimits ?? []).Where(static s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.Ordinal).OrderBy(static s => s, StringComparer.Ordinal).ToList();
            report.AdvisoryScores = scores;
            // Any gate issue gives "fail"; otherwise the result is "pass" only when no coverage
            // note exists at all, including notes that came from the input.
            report.PhysicalGate = report.Issues.Any(static i => i.Severity == "gate") ? "fail" : notes.Count == 0 ? "pass" : "unknown";
            return report;
        }

        void AddSample(string category, double value, double threshold)
        {
            // Excess is the relative overshoot; value 3 with threshold 2 gives 0.5 and a score of
            // 66.7. With a zero threshold, any positive value counts as an excess of 1, a score of
            // 50.
            double excess = threshold > 0 ? Math.Max(0, value / threshold - 1) : value > 0 ? 1 : 0;
            double score = 100 / (1 + excess);
            scores[category] = Math.Min(scores[category] ?? 100, score);
        }
    }

    /// <summary>
    /// Merges issues that recur on consecutive samples into intervals, then sorts the result by
    /// priority.
    /// </summary>
    private static List<QualityIssue> Merge(List<QualityIssue> source, double maxGap)
    {
        var result = new List<QualityIssue>();
        // Only issues that agree on code, subject, stage, first stage and confidence can merge.
        foreach (var group in source.GroupBy(static i => (i.Code, i.Subject, i.Stage, i.FirstStage, i.Confidence)))
        {
            QualityIssue? current = null;
            foreach (var issue in group.OrderBy(static i => i.StartSeconds))
            {
                // A new interval starts when a sample index is skipped or when the time gap
                // exceeds maxGap.
                if (current is null || issue.FirstSample > current.LastSample + 1 || issue.StartSeconds - current.EndSeconds > maxGap + 1e-6)
                { result.Add(issue); current = issue; }
                else
                {
                    current.EndSeconds = Math.Max(current.EndSeconds, issue.EndSeconds); current.SampleCount += issue.SampleCount; current.LastSample = issue.LastSample;
                    // For "less_than" comparisons a lower value is worse; the worst sample's
                    // value, time and surface details replace the interval's.
                    if (issue.Comparison == "less_than" ? issue.Value < current.Value : issue.Value > current.Value) { current.Value = issue.Value; current.WorstSeconds = issue.WorstSeconds;
                        current.SurfacePoint = issue.SurfacePoint; current.SurfaceSpan = issue.SurfaceSpan; current.CapsuleClearance = issue.CapsuleClearance;
                        current.NearestJoint = issue.NearestJoint; current.NearestJointDistance = issue.NearestJointDistance; }
                    // Once any merged sample reports an unmeasured surface, the interval stays
                    // marked that way.
                    if (issue.SurfaceMeasured == false) current.SurfaceMeasured = false;
                }
            }
        }
        // Gate issues come first, then larger relative violations, longer intervals, earlier
        // starts, and finally code and subject ordinally.
        return [.. result.OrderBy(static i => i.Severity == "gate" ? 0 : 1).ThenByDescending(static i => ViolationRank(i)).ThenByDescending(static i => i.EndSeconds - i.StartSeconds).ThenBy(static i => i.StartSeconds).ThenBy(static i => i.Code, StringComparer.Ordinal).ThenBy(static i => i.Subject, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Summarises merged issues per code and subject across all stages.
    /// </summary>
    private static List<QualityFinding> Summarise(List<QualityIssue> issues, List<string> stageOrder)
    {
        var findings = new List<QualityFinding>();
        foreach (var group in issues.GroupBy(static i => (i.Code, i.Subject)))
        {
            // GroupBy keeps source order, so first is the top-ranked interval after Merge's sort
            // and provides the worst value and time.
            var first = group.First(); var samples = new HashSet<int>();
            // Sample indices are frame positions shared by all stages, so the same frame seen in
            // two stages counts once.
            foreach (var issue in group) for (int i = issue.FirstSample; i <= issue.LastSample; i++) samples.Add(i);
            findings.Add(new QualityFinding {
                Code = first.Code, Subject = first.Subject, Severity = first.Severity, Category = first.Category, Confidence = first.Confidence,
                Units = first.Units, Comparison = first.Comparison, FirstStage = group.Any(static i => i.FirstStage == "unknown") ? "unknown" : group.Select(static i => i.FirstStage).OrderBy(s => stageOrder.IndexOf(s)).First(),
                Stages = group.Select(static i => i.Stage).Distinct(StringComparer.Ordinal).OrderBy(s => stageOrder.IndexOf(s)).ToList(), Intervals = group.Select(static i => (i.StartSeconds, i.EndSeconds)).Distinct().Count(), SampleCount = samples.Count,
                StartSeconds = group.Min(static i => i.StartSeconds), EndSeconds = group.Max(static i => i.EndSeconds), WorstSeconds = first.WorstSeconds, WorstStage = first.Stage,
                WorstValue = first.Value, Threshold = first.Threshold, SurfacePoint = first.SurfacePoint, SurfaceSpan = first.SurfaceSpan, CapsuleClearance = group.Min(static i => i.CapsuleClearance),
                SurfaceMeasured = group.Any(static i => i.SurfaceMeasured == false) ? false : first.SurfaceMeasured, NearestJoint = first.NearestJoint, NearestJointDistance = first.NearestJointDistance });
        }
        return findings;
    }

    /// <summary>
    /// Relative violation used for ranking; value 3 with threshold 2 gives 0.5, and a twist of -40
    /// against a minimum of -30 gives 10/30.
    /// </summary>
    private static double ViolationRank(QualityIssue issue)
    {
        var raw = issue.Comparison == "less_than" ? issue.Threshold - issue.Value : issue.Value - issue.Threshold;
        return issue.Threshold == 0 ? raw : raw / Math.Abs(issue.Threshold);
    }

    /// <summary>
    /// On failure the out value is a fresh QualityJoint, so callers never receive null.
    /// </summary>
    private static bool Joint(QualityPose pose, string name, out QualityJoint joint)
    {
        var found = pose.Joints.TryGetValue(name, out joint!) && joint is not null && QualityGeometry.Vector(joint.Position) && QualityGeometry.Rotation(joint.LocalRotation);
        if (!found) joint = new QualityJoint(); return found;
    }
    /// <summary>
    /// Only the position is required here; the rotation may be missing or invalid.
    /// </summary>
    private static bool Point(QualityPose pose, string name, out ElvoLin.Core.Math.Vec3 p)
    {
        var found = pose.Joints.TryGetValue(name, out var j) && j is not null && QualityGeometry.Vector(j.Position);
        p = found ? QualityGeometry.V(j!.Position) : ElvoLin.Core.Math.Vec3.Zero;
        return found;
    }
    /// <summary>
    /// Endpoint order is A start, A end, B start, B end, which Clearance and Sweep index directly.
    /// </summary>
    private static bool Capsules(QualityPose pose, QualityCollisionRule rule, out ElvoLin.Core.Math.Vec3[] points)
    {
        points = new ElvoLin.Core.Math.Vec3[4];
        return Point(pose, rule.A.Start, out points[0]) && Point(pose, rule.A.End, out points[1])
            && Point(pose, rule.B.Start, out points[2]) && Point(pose, rule.B.End, out points[3]);
    }
    /// <summary>
    /// Distance between the two axis segments minus both radii; for example, a distance of 0.1 with
    /// radii 0.06 and 0.06 gives -0.02, an overlap of 0.02.
    /// </summary>
    private static float Clearance(ElvoLin.Core.Math.Vec3[] p, QualityCollisionRule rule, out ElvoLin.Core.Math.Vec3 point)
        => QualityGeometry.SegmentDistance(p[0], p[1], p[2], p[3], out point) - rule.A.Radius - rule.B.Radius;
    /// <summary>
    /// Bisects the linear motion between two endpoint sets until it can rule a crossing in or out,
    /// or until the depth limit is reached.
    /// </summary>
    private static (bool Hit, bool Complete) Sweep(ElvoLin.Core.Math.Vec3[] a, ElvoLin.Core.Math.Vec3[] b, QualityCollisionRule rule, int depth, int limit)
    {
        // Upper bound on how much clearance can shrink: the largest endpoint movement of capsule A
        // plus that of capsule B.
        float movement = MathF.Max((a[0] - b[0]).Length(), (a[1] - b[1]).Length()) + MathF.Max((a[2] - b[2]).Length(), (a[3] - b[3]).Length());
        float start = Clearance(a, rule, out _);
        // If the starting clearance exceeds any possible shrinkage plus tolerance, no crossing can
        // occur; for example, clearance 0.5 with movement 0.3 and tolerance 0.01.
        if (start > movement + rule.Tolerance) return (false, true);
        if (start < -rule.Tolerance || Clearance(b, rule, out _) < -rule.Tolerance) return (true, true);
        // Motion within tolerance cannot hide a crossing between two endpoints that are both
        // clear.
        if (movement <= rule.Tolerance) return (false, true);
        // At the depth limit the result counts as a possible crossing but is flagged incomplete.
        if (depth >= limit) return (true, false);
        // The midpoint moves all four endpoints halfway, splitting the interval in two.
        var middle = a.Zip(b, static (x, y) => ElvoLin.Core.Math.Vec3.Lerp(x, y, .5f)).ToArray();
        var first = Sweep(a, middle, rule, depth + 1, limit);
        // The second half is examined only when the first half found no crossing.
        return first.Hit ? first : Sweep(middle, b, rule, depth + 1, limit);
    }
    private static RelativeAxisSide Bend(QualityPose pose, QualityBendRule rule)
    {
        // The plane normal is built from the start-to-end chord and the reference point.
        if (!Point(pose, rule.Start, out var a) || !Point(pose, rule.Pivot, out var p) || !Point(pose, rule.End, out var b) || !Point(pose, rule.Reference, out var r)) return RelativeAxisSide.Unknown;
        return IK.PivotRelationSignal.ClassifyRelative(a, p, b, r, ElvoLin.Core.Math.Vec3.Cross(b - a, r - a), rule.StraightTolerance);
    }
    /// <summary>
    /// Splits the rotation relative to neutral into swing times twist about the rule's axis and
    /// returns both angles in degrees.
    /// </summary>
    private static bool SwingTwist(float[] rotation, QualitySwingTwistRule rule, out float swing, out float twist)
    {
        var neutral = new ElvoLin.Core.Math.Quaternion(rule.NeutralRotation[0], rule.NeutralRotation[1], rule.NeutralRotation[2], rule.NeutralRotation[3]).Normalized();
        var current = new ElvoLin.Core.Math.Quaternion(rotation[0], rotation[1], rotation[2], rotation[3]).Normalized();
        var delta = (neutral.Conjugated() * current).Normalized();
        var axis = QualityGeometry.V(rule.Axis).Normalized();
        float projection = delta.X * axis.X + delta.Y * axis.Y + delta.Z * axis.Z;
        // Choosing the hemisphere with non-negative W, and a positive projection when W is near
        // zero, keeps twist within ±180 degrees and consistent in sign.
        if (delta.W < 0 || (MathF.Abs(delta.W) < 1e-7f && projection < 0)) delta = new ElvoLin.Core.Math.Quaternion(-delta.X, -delta.Y, -delta.Z, -delta.W);
        projection = delta.X * axis.X + delta.Y * axis.Y + delta.Z * axis.Z;
        float magnitude = MathF.Sqrt(projection * projection + delta.W * delta.W);
        if (magnitude < 1e-6f) { swing = twist = 0; return false; }
        // Twist is the delta projected onto the axis and renormalised; for a 90-degree turn about
        // the axis, W and projection are both 0.707, so twist is 90 and swing is 0.
        var twistQuat = new ElvoLin.Core.Math.Quaternion(axis.X * projection / magnitude, axis.Y * projection / magnitude, axis.Z * projection / magnitude, delta.W / magnitude);
        var swingQuat = (delta * twistQuat.Conjugated()).Normalized();
        swing = 2 * MathF.Acos(Math.Clamp(MathF.Abs(swingQuat.W), 0, 1)) * 180 / MathF.PI;
        twist = 2 * MathF.Atan2(projection / magnitude, delta.W / magnitude) * 180 / MathF.PI;
        return true;
    }
    /// <summary>
    /// Checks the profile fields, the rule lists and the 512-rule total before any rule is read.
    /// </summary>
    public static void ValidateProfile(PoseQualityProfile p)
    {
        if (!Identifier(p.Id) || p.Family is not ("humanoid" or "quadruped" or "spider" or "custom") || !double.IsFinite(p.MaxSampleGapSeconds) || p.MaxSampleGapSeconds <= 0
            || p.MaxSweepDepth is < 0 or > 12 || p.MaxSurfaceTests is < 1 or > PoseQualityProfile.SurfaceTestCeiling || p.Segments is null || p.Collisions is null || p.Bends is null || p.Rotations is null || p.SwingTwists is null || p.Contacts is null || p.Balance is null || p.Segments.Count + p.Collisions.Count + p.Bends.Count + p.Rotations.Count + p.SwingTwists.Count + p.Contacts.Count + p.Balance.Count > 512) throw new ArgumentException("Invalid quality profile or limits.");
        // Surface-only collision rules need surface names on both sides and cannot use exact
        // primitives; other rules need two valid capsules.
        if (p.Segments.Any(r => r is null || !Identifier(r.Start) || !Identifier(r.End) || !Positive(r.RestLength) || !Positive(r.Tolerance) || !Phases(r.Stages))
            || p.Collisions.Any(r => r is null || !Identifier(r.Id) || !Positive(r.Tolerance) || (r.SurfaceOnly ? r.ExactPrimitives || r.A is null || r.B is null || !Identifier(r.A!.Surface) || !Identifier(r.B!.Surface) : !Valid(r.A) || !Valid(r.B)) || !Phases(r.Stages) || !Phases(r.AllowedPhases) || r.AllowedContacts is null || r.AllowedContacts.Count > MaxAuxiliaryEntries || r.AllowedContacts.Any(c => c is null || !Identifier(c.Joint) || !Positive(c.Radius)))
            || p.Bends.Any(r => r is null || !Identifier(r.Start) || !Identifier(r.Pivot) || !Identifier(r.End) || !Identifier(r.Reference) || !Positive(r.StraightTolerance) || r.StraightTolerance >= 1)
            || p.Rotations.Any(r => r is null || !Identifier(r.Joint) || !QualityGeometry.Rotation(r.NeutralRotation) || !Positive(r.MaxAngleDegrees) || !Positive(r.MaxSpeedDegreesPerSecond) || !Positive(r.MaxAccelerationDegreesPerSecondSquared))
            || p.SwingTwists.Any(r => r is null || !Identifier(r.Joint) || !QualityGeometry.Vector(r.Axis) || QualityGeometry.V(r.Axis).LengthSquared() <= 1e-12f || !QualityGeometry.Rotation(r.NeutralRotation) || !float.IsFinite(r.MaxSwingDegrees) || r.MaxSwingDegrees is < 0 or > 180 || !float.IsFinite(r.MinTwistDegrees) || !float.IsFinite(r.MaxTwistDegrees) || r.MinTwistDegrees is < -180 or > 180 || r.MaxTwistDegrees is < -180 or > 180 || r.MinTwistDegrees > r.MaxTwistDegrees)
            || p.Contacts.Any(r => r is null || !Identifier(r.Id) || !Positive(r.Tolerance) || !Identifier(r.Units) || !Phases(r.Phases) || !Phases(r.Stages))
            || p.Balance.Any(r => r is null || !Identifier(r.LeftStart) || !Identifier(r.LeftEnd) || !Identifier(r.RightStart) || !Identifier(r.RightEnd) || !Positive(r.Tolerance) || !Phases(r.Phases) || r.Phases.Count == 0)) throw new ArgumentException("Invalid quality rule; explicit joints, tolerances and balance phases are required.");
        // Collision and contact IDs must be unique, since they key notes, issues and pose
        // contacts.
        if (p.Collisions.Select(static r => r.Id).Distinct().Count() != p.Collisions.Count || p.Contacts.Select(static r => r.Id).Distinct().Count() != p.Contacts.Count) throw new ArgumentException("Quality rule identities must be unique.");
    }
    private static bool Identifier(string value) => !string.IsNullOrWhiteSpace(value) && value.Length <= MaxIdentifierLength;
    internal static bool Positive(float f) => float.IsFinite(f) && f > 0;
    internal static bool ValidIdentifier(string? s) => Identifier(s!);
    /// <summary>
    /// A null list is invalid, so every rule must supply its phase and stage lists, even if they
    /// are empty.
    /// </summary>
    internal static bool Phases(List<string>? phases) => phases is not null && phases.Count <= MaxAuxiliaryEntries && phases.All(ValidIdentifier);
    /// <summary>
    /// A capsule's surface is optional, but when given it must be a valid identifier.
    /// </summary>
    internal static bool Valid(QualityCapsule? c) => c is not null && ValidIdentifier(c.Start) && ValidIdentifier(c.End) && Positive(c.Radius) && (string.IsNullOrEmpty(c.Surface) || ValidIdentifier(c.Surface));
}
