/*
 * Checks a pose quality sequence against a set of motion requirements and builds a report with a
 * pass, fail or unknown result for each requirement and stage. Evaluate validates every input
 * first. The code after it depends on those bounds and non-null checks. Each requirement is then
 * screened by family, action, loadout and scenario and sent to one of four evaluators: per-frame,
 * mirror, event-order or correlation. Each evaluator appends samples to a shared list, each with
 * an excess value where a positive number means a violation. EvaluateOne then folds these into a
 * status, a worst point and violation intervals, and Evaluate rolls the results up into an overall
 * status and a physical gate.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Text;

namespace ElvoLin.Core.Quality;

using ElvoLin.Core.Math;
using Math = System.Math;

/// <summary>
/// Stateless entry point. Every call builds its own observation index and result objects.
/// </summary>
public static class MotionRequirementEvaluator
{
    /// <summary>
    /// Web defaults plus named floating-point literals, so NaN or infinite values serialize as
    /// strings instead of throwing while hashing.
    /// </summary>
    private static readonly JsonSerializerOptions IdentityJson = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    /// <summary>
    /// Gives the same digest that Evaluate stores as RequirementSetSha256, so callers can match a
    /// report to its requirement set without evaluating.
    /// </summary>
    public static string Identity(MotionRequirementSet requirements) => Hash(requirements);

    public static MotionRequirementReport Evaluate(
        PoseQualitySequence sequence, MotionRequirementSet requirements,
        MotionEvaluationContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(sequence);
        ArgumentNullException.ThrowIfNull(requirements);
        // A missing context becomes a default one, so the hashing and validation below always have
        // an object to work on.
        context ??= new MotionEvaluationContext();
        // Must run before anything reads the inputs. Later code indexes frames, stage names and
        // bindings on the assumption that they passed these checks.
        Validate(sequence, requirements, context);
        // The context hash is taken after validation, so it covers the exact context used. Scope
        // limits are trimmed of blanks, de-duplicated and sorted ordinally, so their order in the
        // input does not matter.
        var report = new MotionRequirementReport
        {
            RequirementSetId = requirements.Id,
            RequirementSetRevision = requirements.Revision,
            RequirementSetSha256 = Hash(requirements),
            ContextSha256 = Hash(context),
            SourceRevision = sequence.SourceRevision,
            PreparedHash = sequence.PreparedHash,
            CoverageNotes = new(sequence.CoverageNotes ?? []),
            ScopeLimits = (sequence.ScopeLimits ?? []).Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal).ToList()
        };
        // Report-level notes for an empty or partial input. These are merged with the per-result
        // notes at the end.
        if (!sequence.Complete) report.CoverageNotes.Add("sequence_incomplete");
        if (sequence.Frames.Count == 0) report.CoverageNotes.Add("no_frames");
        if (requirements.Requirements.Count == 0) report.CoverageNotes.Add("no_requirements");
        // Built once and shared by every requirement and stage, so observation lookups stay binary
        // searches.
        var observations = new ObservationIndex(context);
        foreach (var requirement in requirements.Requirements)
        foreach (string stage in requirement.AppliesTo.Stages.Count > 0 ? requirement.AppliesTo.Stages : sequence.StageOrder)
        {
            var result = NewResult(requirement, stage);
            report.Results.Add(result);
            // Applicability is checked before stage presence. An excluded requirement is reported
            // as not applicable even for a stage that does not exist. Only missing context values
            // turn into coverage notes.
            string? reason = Applicability(requirement.AppliesTo, sequence, context, out bool unknown);
            if (reason is not null)
            {
                result.Status = unknown ? "unknown" : "not_applicable";
                result.Reason = reason;
                if (unknown) result.CoverageNotes.Add(reason);
                continue;
            }
            // The result keeps whatever status NewResult left it with. It only gains a reason and
            // a coverage note.
            if (!sequence.StageOrder.Contains(stage, StringComparer.Ordinal))
            {
                result.Reason = "requested_stage_absent";
                result.CoverageNotes.Add(result.Reason);
                continue;
            }
            EvaluateOne(sequence, requirements, requirement, context, observations, stage, result);
        }
        // Finds the earliest stage, in sequence order, where a failing requirement already failed
        // at its worst instant. Each earlier stage is checked at that time. The walk stops at the
        // first stage with no flagged sample there, or at the failing result's own stage.
        foreach (var result in report.Results.Where(r => r.Status == "fail"))
        {
            foreach (string stage in sequence.StageOrder)
            {
                var matching = report.Results.FirstOrDefault(r => r.RequirementId == result.RequirementId && r.Stage == stage);
                if (matching is null) continue;
                // Samples within 1e-6 s of the worst time are matched, and flagged samples sort
                // first. A result without WorstSeconds matches nothing.
                var sample = matching.Samples.Where(s => result.WorstSeconds.HasValue && Math.Abs(s.Seconds - result.WorstSeconds.Value) <= 1e-6)
                    .OrderBy(s => !s.Flag.HasValue).FirstOrDefault();
                // A stage with no verdict at that instant breaks the chain, so no earlier first
                // stage is claimed.
                if (sample?.Flag is null) break;
                if (sample.Flag == 0) { result.FirstStage = stage; break; }
                if (stage == result.Stage) break;
            }
        }
        // Not-applicable results are left out. One fail makes the report fail. A pass needs at
        // least one applicable result and no unknown ones.
        var applicable = report.Results.Where(r => r.Status != "not_applicable").ToArray();
        report.Status = applicable.Any(r => r.Status == "fail") ? "fail"
            : applicable.Length > 0 && !applicable.Any(r => r.Status == "unknown") ? "pass" : "unknown";
        // Only gate requirements of established strength count toward the physical gate. A pass
        // here also needs a complete sequence, so a partial capture can fail the gate but never
        // pass it.
        var gates = applicable.Where(r => r.Gate && r.Strength == "established").ToArray();
        report.PhysicalGate = gates.Any(r => r.Status == "fail") ? "fail"
            : gates.Length > 0 && sequence.Complete && !gates.Any(r => r.Status == "unknown") ? "pass" : "unknown";
        // Notes are de-duplicated and sorted ordinally, so the same inputs give the same note
        // list.
        report.CoverageNotes = report.CoverageNotes.Concat(report.Results.SelectMany(r => r.CoverageNotes))
            .Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();
        return report;
    }

    /// <summary>
    /// Copies the requirement's identity and classification fields onto a fresh result. Status,
    /// samples and intervals are filled in by the caller.
    /// </summary>
    private static MotionSignalResult NewResult(MotionRequirement requirement, string stage) => new()
    {
        RequirementId = requirement.Id,
        Explanation = requirement.Explanation,
        Bundle = requirement.Bundle,
        Importance = requirement.Importance,
        Strength = requirement.Strength,
        Gate = requirement.Gate,
        Stage = stage,
        Units = requirement.Units
    };

    /// <summary>
    /// Returns null when the requirement applies. Otherwise it returns a reason, and sets unknown
    /// when the reason is missing context rather than an explicit exclusion.
    /// </summary>
    private static string? Applicability(MotionApplicability applies, PoseQualitySequence sequence,
        MotionEvaluationContext context, out bool unknown)
    {
        unknown = false;
        // The family comes from the context and falls back to the sequence profile when the
        // context leaves it blank.
        foreach (var (allowed, actual, label) in new[]
        {
            (applies.Families, string.IsNullOrWhiteSpace(context.Family) ? sequence.Profile?.Family ?? "" : context.Family, "family"),
            (applies.Actions, context.Action, "action"),
            (applies.Loadouts, context.Loadout, "loadout")
        })
        {
            // An empty allow-list matches anything, so that selector is skipped.
            if (allowed.Count == 0) continue;
            // A selector that is in use but has no value in the context cannot be decided.
            // Evaluate reports this as unknown, e.g. "missing_action".
            if (string.IsNullOrWhiteSpace(actual)) { unknown = true; return "missing_" + label; }
            if (!allowed.Contains(actual, StringComparer.Ordinal)) return "excluded_" + label + ":" + actual;
        }
        // Scenarios work as a deny-list. For example, ExcludedScenarios ["swim"] with scenario
        // "swim" gives "excluded_scenario:swim", and a blank scenario gives "missing_scenario".
        if (applies.ExcludedScenarios.Count > 0)
        {
            if (string.IsNullOrWhiteSpace(context.Scenario)) { unknown = true; return "missing_scenario"; }
            if (applies.ExcludedScenarios.Contains(context.Scenario, StringComparer.Ordinal)) return "excluded_scenario:" + context.Scenario;
        }
        return null;
    }

    /// <summary>
    /// Fills one result for one requirement and stage. It gathers (sample, excess) pairs, where a
    /// null Flag means no verdict and Flag 0 means a violation. It then derives the status, reason,
    /// worst point and violation intervals from them.
    /// </summary>
    private static void EvaluateOne(PoseQualitySequence sequence, MotionRequirementSet set, MotionRequirement requirement,
        MotionEvaluationContext context, ObservationIndex observations, string stage, MotionSignalResult result)
    {
        var check = requirement.Check;
        var measurements = new List<(MotionSignalSample Sample, double Excess)>();
        // An unflagged sample with zero excess records a frame that could not be judged, and its
        // reason becomes a coverage note.
        void Unknown(double seconds, string reason) => measurements.Add((new(seconds, null, null, null, reason), 0));
        // True when the requirement has no phase filter, or at least one frame carries a listed
        // phase.
        bool hasPhaseFrame = sequence.Frames.Any(f => requirement.AppliesTo.Phases.Count == 0 || requirement.AppliesTo.Phases.Contains(f.Phase, StringComparer.Ordinal));
        // This is an early not-applicable only when every frame has a phase and none of them is
        // listed. If any phase is blank, it cannot be ruled out.
        if (requirement.AppliesTo.Phases.Count > 0 && sequence.Frames.Count > 0 && !hasPhaseFrame && sequence.Frames.All(f => !string.IsNullOrWhiteSpace(f.Phase)))
        {
            result.Status = "not_applicable";
            result.Reason = "no_applicable_phase";
            return;
        }
        // Event-order and correlation checks judge the sequence as a whole. Every other kind is
        // judged frame by frame in the loop below.
        if (check.Kind == "event-order") { EvaluateEvents(sequence, requirement, context, stage, measurements); } else if (check.Kind == "correlation") { EvaluateCorrelation(sequence, set, requirement, context, observations, stage, measurements); } else
        {
        // previous and previousMeasurement hold the history used by speed and temporal checks.
        // Every reset below sets them back to null so that history never spans a break.
        QualityFrame? previous = null;
        double? previousMeasurement = null;
        foreach (var frame in sequence.Frames)
        {
            if (requirement.AppliesTo.Phases.Count > 0)
            {
                // An unlabelled frame cannot be phase-filtered, so it is reported and breaks the
                // history.
                if (string.IsNullOrWhiteSpace(frame.Phase)) { Unknown(frame.Seconds, "missing_phase"); previous = null; previousMeasurement = null; continue; }
                // Frames in other phases are skipped without a note, but they still break the
                // history. Speeds are never measured across a phase boundary.
                if (!requirement.AppliesTo.Phases.Contains(frame.Phase, StringComparer.Ordinal)) { previous = null; previousMeasurement = null; continue; }
            }
            if (!frame.Stages.TryGetValue(stage, out var pose) || pose is null) { Unknown(frame.Seconds, "missing_stage:" + stage); previous = null; previousMeasurement = null; continue; }
            // A flagged reset clears the history but still evaluates this frame.
            if (frame.ResetHistory) { previous = null; previousMeasurement = null; }
            // If the time since the previous frame exceeds the allowed gap, the gap is reported
            // and history is dropped. The current frame is still measured.
            if (previous is not null && frame.Seconds - previous.Seconds > set.MaxSampleGapSeconds + 1e-6) { Unknown(frame.Seconds, "sampling_gap"); previous = null; previousMeasurement = null; }
            // Scalar channels are looked up at this frame's exact time, allowing 1e-6 s.
            var observation = observations.Find(frame.Seconds, stage);
            // Mirror checks compare poses rather than a single value, so they skip Read. They
            // still advance previous.
            if (check.Kind == "mirror") { EvaluateMirror(frame, pose, sequence, set, requirement, context, stage, measurements); previous = frame; continue; }
            var value = Read(check.Value, frame, pose, previous, observation, set, requirement, stage);
            // A history_initialization reason is expected on the first frame of a run and is
            // dropped silently. previous still advances, so the next frame can compute a speed.
            if (value.Value is null) { if (value.Reason != "history_initialization") Unknown(frame.Seconds, value.Reason); previous = frame; previousMeasurement = null; continue; }
            double left = value.Value.Value, right = 0.0, excess;
            switch (check.Kind)
            {
                // For example, Min 10, Max 20 and value 25 give an excess of 5 (fail). A value of
                // 15 gives -5 (pass).
                case "band":
                    excess = BandExcess(left, check);
                    break;
                // Both kinds read a second operand on the same frame.
                case "relation" or "ratio":
                    var second = Read(check.Other, frame, pose, previous, observation, set, requirement, stage);
                    if (second.Value is null) { Unknown(frame.Seconds, second.Reason); previous = frame; continue; }
                    right = second.Value.Value;
                    // The ratio left/right is tested against the band. The sample keeps the ratio
                    // as its value and the denominator as its other value.
                    if (check.Kind == "ratio")
                    {
                        // Near-zero denominators become unknown rather than producing huge or
                        // infinite ratios.
                        if (Math.Abs(right) < 1e-12) { Unknown(frame.Seconds, "zero_denominator"); previous = frame; continue; }
                        left /= right;
                        excess = BandExcess(left, check);
                        break;
                    }
                    {
                    // For example, "<=" with left 0.3, right 0.2, Offset 0 and Tolerance 0.05
                    // gives delta 0.1 and excess 0.05, which fails.
                    double delta = left - right - check.Offset;
                    // Any other operator yields NaN, which the finiteness check below turns into
                    // an unknown sample.
                    excess = check.Operator switch
                    {
                        "<=" => delta - check.Tolerance,
                        ">=" => -delta - check.Tolerance,
                        "==" => Math.Abs(delta) - check.Tolerance,
                        _ => double.NaN
                    };
                    }
                    break;
                // Compares each value with the previous measured value in the same unbroken run.
                case "temporal":
                    // The first value of a run only becomes the baseline and produces no sample.
                    if (previous is null || previousMeasurement is null) { previous = frame; previousMeasurement = left; continue; }
                    if (frame.Seconds - previous.Seconds > set.MaxSampleGapSeconds + 1e-6) { Unknown(frame.Seconds, "sampling_gap"); previous = frame; continue; }
                    right = previousMeasurement.Value;
                    double change = left - right;
                    // For example, with Trend "increasing" and Tolerance 0.1, a drop from 1.0 to
                    // 0.95 gives excess -0.05 (pass), and a drop to 0.8 gives 0.1 (fail).
                    excess = check.Trend == "increasing" ? -change - check.Tolerance : change - check.Tolerance;
                    break;
                default: Unknown(frame.Seconds, "unsupported_check:" + check.Kind); previous = frame; continue;
            }
            // The other value is kept only for kinds that compare two numbers. Flag 1 means excess
            // ≤ 0.
            if (!double.IsFinite(left) || !double.IsFinite(excess)) { Unknown(frame.Seconds, "nonfinite_measurement"); }
            else measurements.Add((new(frame.Seconds, left, check.Kind is "relation" or "ratio" or "temporal" ? right : null, excess <= 0 ? 1 : 0, ""), excess));
            previousMeasurement = left;
            previous = frame;
        }
        }
        // Unflagged samples stay in the result so that callers can see where and why frames were
        // not judged.
        result.Samples = measurements.Select(m => m.Sample).ToList();
        var flagged = measurements.Where(m => m.Sample.Flag.HasValue).ToArray();
        var violations = measurements.Where(m => m.Sample.Flag == 0).ToArray();
        // Notes come from unjudged samples, except history warm-up and contacts declared inactive
        // with a reason. For mirror checks, any reason starting with "missing_" counts too,
        // including flagged samples from partial measurements.
        result.CoverageNotes = measurements.Where(m => !m.Sample.Flag.HasValue &&
            m.Sample.Reason != "history_initialization" &&
            !m.Sample.Reason.StartsWith("not_applicable_contact:", StringComparison.Ordinal) ||
            check.Kind == "mirror" && m.Sample.Reason.StartsWith("missing_", StringComparison.Ordinal))
            .Select(m => m.Sample.Reason).Distinct(StringComparer.Ordinal).ToList();
        if (!sequence.Complete) result.CoverageNotes.Add("sequence_incomplete");
        // Checked in this order: any violation means fail. Then any coverage note, which includes
        // sequence_incomplete, means unknown. Then all samples being inactive-contact means not
        // applicable. Then any verdict means pass. Then frames with no listed phase mean not
        // applicable. Anything left is unknown.
        result.Status = violations.Length > 0 ? "fail" : result.CoverageNotes.Count > 0 ? "unknown" :
            flagged.Length == 0 && measurements.Count > 0 &&
            measurements.All(m => m.Sample.Reason.StartsWith("not_applicable_contact:", StringComparison.Ordinal))
                ? "not_applicable" :
            flagged.Length > 0 ? "pass" : sequence.Frames.Count > 0 &&
            requirement.AppliesTo.Phases.Count > 0 && !hasPhaseFrame ? "not_applicable" : "unknown";
        result.Flag = result.Status == "pass" ? 1 : result.Status == "fail" ? 0 : null;
        // The default tuple has a null Sample, so a missing match falls through to
        // "no_applicable_phase".
        result.Reason = result.Status == "not_applicable"
            ? measurements.FirstOrDefault(m => m.Sample.Reason.StartsWith("not_applicable_contact:", StringComparison.Ordinal)).Sample?.Reason ?? "no_applicable_phase"
            : result.Status == "unknown" ? result.CoverageNotes.FirstOrDefault() ?? "insufficient_samples" : "";
        // The worst sample is the flagged one with the highest excess. On a passing result, this
        // is the point closest to its limit.
        if (flagged.Length > 0)
        {
            // OrderByDescending is stable, so ties go to the earliest sample in list order.
            var worst = flagged.OrderByDescending(m => m.Excess).First();
            result.WorstSeconds = worst.Sample.Seconds;
            result.WorstValue = worst.Sample.Value;
        }
        // Groups failing samples into intervals. A run ends at a non-failing sample or at a time
        // step larger than the allowed gap. For example, with a 0.15 s gap, flags 1,0,0,1,0 at
        // 0,0.1,0.2,0.3,0.4 s give the intervals [0.1,0.2] and [0.4,0.4].
        for (int i = 0; i < measurements.Count; i++)
        {
            if (measurements[i].Sample.Flag != 0) continue;
            int start = i, worstIndex = i;
            // The run's worst sample is the first one with the largest excess, so a tie keeps the
            // earlier sample.
            while (++i < measurements.Count && measurements[i].Sample.Flag == 0 &&
                measurements[i].Sample.Seconds - measurements[i - 1].Sample.Seconds <= set.MaxSampleGapSeconds + 1e-6)
                if (measurements[i].Excess > measurements[worstIndex].Excess) worstIndex = i;
            result.Violations.Add(new MotionViolationInterval(measurements[start].Sample.Seconds,
                measurements[i - 1].Sample.Seconds, measurements[worstIndex].Sample.Seconds, measurements[worstIndex].Sample.Value.GetValueOrDefault()));
            // Steps back one, so the for-loop increment lands on the sample that ended the run.
            i--;
        }
    }

    /// <summary>
    /// Returns the larger overshoot beyond either bound. A missing bound counts as negative
    /// infinity, so a value is only judged against the bounds that are set.
    /// </summary>
    private static double BandExcess(double value, MotionRequirementCheck check) =>
        Math.Max(check.Min is { } min ? min - value : double.NegativeInfinity,
            check.Max is { } max ? value - max : double.NegativeInfinity);

    /// <summary>
    /// Measures one operand on one frame. It returns the value, or null with a reason that the
    /// callers turn into samples and notes.
    /// </summary>
    private static (double? Value, string Reason) Read(MotionValue value, QualityFrame frame, QualityPose pose,
        QualityFrame? previous, MotionObservation? observation, MotionRequirementSet set,
        MotionRequirement requirement, string stage)
    {
        // Lengths are divided by this factor. "metres" uses UnitsPerMetre, so 150 rig units at 100
        // per metre read as 1.5. "reference" uses ReferenceLength. Any other unit leaves rig units
        // as they are.
        double scale = LinearScale(set.Frame, requirement.Units);
        // A requirement names roles, and the bindings map them to joint names. An unbound name is
        // used as a joint name directly.
        string Role(string name) => set.Bindings.GetValueOrDefault(name) ?? name;
        bool Position(string name, out Vec3 point)
        {
            point = Vec3.Zero;
            if (!pose.Joints.TryGetValue(Role(name), out var joint) || joint is null || !QualityGeometry.Vector(joint.Position)) return false;
            point = QualityGeometry.V(joint.Position);
            return true;
        }
        switch (value.Kind)
        {
            // The constant is returned as is, with no check that it is finite here. Validate
            // already rejected non-finite constants.
            case "constant": return (value.Constant, "");
            case "scalar":
                // Needs an observation at this frame's time that holds a finite value for the
                // channel.
                return observation?.Scalars.TryGetValue(value.Channel, out double scalar) == true && double.IsFinite(scalar)
                    ? (scalar, "") : (null, "missing_scalar:" + value.Channel);
            // Straight-line distance between two joints in the requested units.
            case "distance":
                return Position(value.Joint, out var a) && Position(value.OtherJoint, out var b)
                    ? ((a - b).Length() / scale, "") : (null, "missing_joint:" + value.Joint + "/" + value.OtherJoint);
            // The origin is the rig origin, or OtherJoint when one is given. Either way, the rig
            // origin has to resolve first.
            case "projection":
                if (!Position(value.Joint, out var projected) || !Origin(set, pose, out var projectedOrigin))
                    return (null, "missing_projection_joint");
                var projectedPoint = projected;
                if (!string.IsNullOrWhiteSpace(value.OtherJoint) && !Position(value.OtherJoint, out projectedOrigin))
                    return (null, "missing_projection_origin");
                // The signed distance along the normalized axis. A zero or invalid axis gives no
                // value.
                return !QualityGeometry.Vector(value.Axis) || QualityGeometry.V(value.Axis).LengthSquared() < 1e-12f
                    ? (null, "invalid_projection_axis")
                    : (Vec3.Dot(projectedPoint - projectedOrigin, QualityGeometry.V(value.Axis).Normalized()) / scale, "");
            // The angle at Pivot between the rays to Joint and OtherJoint, in degrees from 0 to
            // 180.
            case "joint-angle":
                if (!Position(value.Joint, out var point) || !Position(value.Pivot, out var pivot) || !Position(value.OtherJoint, out var other))
                    return (null, "missing_angle_joint");
                var first = point - pivot; var second = other - pivot;
                // A joint at the same place as the pivot has no direction, so no angle can be
                // measured.
                if (first.LengthSquared() < 1e-12f || second.LengthSquared() < 1e-12f) return (null, "degenerate_joint_angle");
                var normalized = Vec3.Dot(first.Normalized(), second.Normalized());
                // Clamping keeps rounding just past ±1 from making Acos return NaN.
                return (Math.Acos(Math.Clamp(normalized, -1f, 1f)) * 180 / Math.PI, "");
            // Active reads as 1 or 0. The residual is the distance from the contact's actual seat
            // to its target seat.
            case "contact-active" or "contact-residual":
                if (!pose.Contacts.TryGetValue(value.Channel, out var contact) || contact is null) return (null, "missing_contact:" + value.Channel);
                if (value.Kind == "contact-active") return ((contact.Active ? 1.0 : 0.0), "");
                // An inactive contact with a stated reason gets the "not_applicable_contact:"
                // prefix. EvaluateOne excludes that prefix from notes and can make the result not
                // applicable. Without a reason, the frame becomes an unknown coverage note.
                if (!contact.Active) return (null, (string.IsNullOrWhiteSpace(contact.InactiveReason) ? "inactive_contact_unspecified:" : "not_applicable_contact:") + value.Channel + ":" + contact.InactiveReason);
                return !QualityGeometry.Vector(contact.Actual) || !QualityGeometry.Vector(contact.Target)
                    ? (null, "missing_contact_seats:" + value.Channel) : ((QualityGeometry.V(contact.Actual) - QualityGeometry.V(contact.Target)).Length() / scale, "");
            // Every listed contact must exist on the pose. The value is how many of them are
            // active.
            case "support-count":
                return value.ContactIds.Count == 0 || value.ContactIds.Any(id => !pose.Contacts.TryGetValue(id, out var c) || c is null)
                    ? (null, "missing_support_contacts")
                    : (value.ContactIds.Count(id => pose.Contacts[id].Active), "");
            // Both speeds need the same stage on the previous frame, at most one allowed gap
            // earlier and more than 1e-6 s earlier.
            case "angular-speed" or "linear-speed":
                if (previous is null) return (null, "history_initialization");
                double elapsed = frame.Seconds - previous.Seconds;
                // Elapsed time is checked again here because the caller's gap reset does not cover
                // the correlation path.
                if (elapsed <= 1e-6 || elapsed > set.MaxSampleGapSeconds + 1e-6) return (null, "sampling_gap");
                string target = Role(value.Joint);
                if (!pose.Joints.TryGetValue(target, out var now) || now is null ||
                    !previous.Stages.TryGetValue(stage, out var old) || !old.Joints.TryGetValue(target, out var before) || before is null)
                    return (null, "missing_history_joint:" + target);
                if (value.Kind == "linear-speed")
                {
                    if (!QualityGeometry.Vector(now.Position) || !QualityGeometry.Vector(before.Position))
                        return (null, "invalid_history_position:" + target);
                    // Distance travelled per second, in the requested units.
                    return ((QualityGeometry.V(now.Position) - QualityGeometry.V(before.Position)).Length() / (elapsed * scale), "");
                }
                // Local rotation change per second, as measured by QualityGeometry.Angle.
                return !QualityGeometry.Rotation(now.LocalRotation) || !QualityGeometry.Rotation(before.LocalRotation)
                    ? (null, "invalid_history_rotation:" + target)
                    : (QualityGeometry.Angle(before.LocalRotation, now.LocalRotation) / elapsed, "");
            default: return (null, "unsupported_measurement:" + value.Kind);
        }
    }

    /// <summary>
    /// Checks that each left joint, reflected across the mirror plane, lands on its right partner.
    /// The partner is in the same frame, or PhaseOffset of a cycle later. It can also compare the
    /// rotations, with the bind pose removed.
    /// </summary>
    private static void EvaluateMirror(QualityFrame frame, QualityPose pose, PoseQualitySequence sequence, MotionRequirementSet set,
        MotionRequirement requirement, MotionEvaluationContext context, string stage, List<(MotionSignalSample Sample, double Excess)> output)
    {
        var check = requirement.Check;
        // gap and angularGap collect the maximum over the pairs measured so far, so an early exit
        // can still report them.
        var partner = frame; double gap = 0, angularGap = 0;
        // If the pairs measured before a failure already break a tolerance, a failing sample is
        // kept. Otherwise the frame is marked unjudged.
        void Unknown(string reason)
        {
            if (gap > check.Tolerance || (check.CheckOrientation && angularGap > check.RotationToleranceDegrees)) output.Add((new(frame.Seconds, gap, angularGap, 0, reason), Math.Max(gap - check.Tolerance, angularGap / Math.Max(check.RotationToleranceDegrees, 1e-9) - 1)));
            else output.Add((new(frame.Seconds, null, null, null, reason), 0));
        }
        // A non-zero offset compares this frame with one a fraction of a cycle later.
        if (check.PhaseOffset != 0)
        {
            // Needs a positive cycle duration and a sequence that spans at least one full cycle.
            if (context.CycleDurationSeconds is not { } cycle || cycle <= 0) { Unknown("missing_cycle_duration"); return; }
            if (sequence.Frames[^1].Seconds - sequence.Frames[0].Seconds < cycle - 1e-6) { Unknown("complete_cycle_required"); return; }
            double target = frame.Seconds + check.PhaseOffset * cycle;
            double first = sequence.Frames[0].Seconds, last = sequence.Frames[^1].Seconds;
            // The target time is wrapped by whole cycles into the sampled span. For example,
            // frames 0–2 s, cycle 1 s, offset 0.5 and frame 1.8 give 2.3, which wraps to 1.3.
            if (target > last + 1e-6) target -= Math.Ceiling((target - last) / cycle) * cycle;
            if (target < first - 1e-6) target += Math.Ceiling((first - target) / cycle) * cycle;
            partner = sequence.Frames[NearestFrame(sequence.Frames, target)];
            // The partner must be sampled at the target time within 1e-6 s. Nearby frames are not
            // interpolated.
            if (Math.Abs(partner.Seconds - target) > 1e-6) { Unknown("phase_partner_not_sampled"); return; }
        }
        if (!partner.Stages.TryGetValue(stage, out var partnerPose) || partnerPose is null) { Unknown("missing_phase_partner_stage"); return; }
        if (!Origin(set, pose, out var leftOrigin) || !Origin(set, partnerPose, out var rightOrigin))
        { Unknown("missing_mirror_origin"); return; }
        // Validate rejected a zero mirror normal, so normalizing it here is well defined.
        var normal = QualityGeometry.V(set.Frame.MirrorNormal).Normalized();
        foreach (var pair in check.Pairs)
        {
            string leftRole = set.Bindings.GetValueOrDefault(pair.Left) ?? pair.Left;
            string rightRole = set.Bindings.GetValueOrDefault(pair.Right) ?? pair.Right;
            if (!pose.Joints.TryGetValue(leftRole, out var left) || left is null || !partnerPose.Joints.TryGetValue(rightRole, out var right) || right is null || !QualityGeometry.Vector(left.Position) || !QualityGeometry.Vector(right.Position))
            { Unknown("missing_mirror_joint:" + leftRole + "/" + rightRole); return; }
            // Reflects the left joint across the plane through its own pose's origin, then moves
            // it to the partner pose's origin. This way, whole-body offsets between the two poses
            // do not count as asymmetry.
            var reflectedLeft = MotionRequirementGeometry.ReflectPoint(QualityGeometry.V(left.Position), leftOrigin, normal) - leftOrigin + rightOrigin;
            gap = Math.Max(gap, (reflectedLeft - QualityGeometry.V(right.Position)).Length() / LinearScale(set.Frame, requirement.Units));
            if (!check.CheckOrientation) continue;
            // Orientation needs both current and bind-pose world rotations. If the position gap
            // alone already fails, a failing sample is kept.
            if (!MotionRequirementGeometry.TryWorldRotation(leftRole, pose, set, false, out var leftRotation) || !MotionRequirementGeometry.TryWorldRotation(rightRole, partnerPose, set, false, out var rightRotation) ||
                !MotionRequirementGeometry.TryWorldRotation(leftRole, pose, set, true, out var leftBind) || !MotionRequirementGeometry.TryWorldRotation(rightRole, partnerPose, set, true, out var rightBind))
            { if (gap > check.Tolerance) output.Add((new(frame.Seconds, gap, null, 0, "missing_mirror_orientation_or_bind"), gap - check.Tolerance)); else Unknown("missing_mirror_orientation_or_bind"); return; }
            // Multiplying by the conjugate of the bind rotation removes the rest-pose orientation
            // before the left rotation is reflected.
            var predicted = MotionRequirementGeometry.ReflectRotation(leftRotation * leftBind.Conjugated(), normal);
            var measured = (rightRotation * rightBind.Conjugated()).Normalized();
            // The absolute dot product handles q and -q describing the same rotation. 2·acos gives
            // the angle between the rotations in degrees.
            double dot = Math.Clamp(Math.Abs(Quaternion.Dot(predicted, measured)), 0f, 1f);
            angularGap = Math.Max(angularGap, 2 * Math.Acos(dot) * 180 / Math.PI);
        }
        // Both overshoots are normalized so that 0 means exactly at the limit. For example,
        // tolerance 0.02 with gap 0.03 gives 0.01, and 10° with 15° gives 0.5. The larger one is
        // the excess.
        double excess = Math.Max(gap - check.Tolerance, check.CheckOrientation ? angularGap / Math.Max(check.RotationToleranceDegrees, 1e-9) - 1 : double.NegativeInfinity);
        bool satisfied = gap <= check.Tolerance && (!check.CheckOrientation || angularGap <= check.RotationToleranceDegrees);
        output.Add((new(frame.Seconds, gap, check.CheckOrientation ? angularGap : null, satisfied ? 1 : 0, ""), excess));
    }

    /// <summary>
    /// Checks that named events from the observations occur in the listed order. Each event becomes
    /// a sample whose value is its running index. Shortfalls are reported as a failing sample at
    /// the last frame time.
    /// </summary>
    private static void EvaluateEvents(PoseQualitySequence sequence, MotionRequirement requirement, MotionEvaluationContext context,
        string stage, List<(MotionSignalSample Sample, double Excess)> output)
    {
        double end = sequence.Frames.LastOrDefault()?.Seconds ?? 0;
        // Without a promise of complete event coverage, a missing event cannot be told apart from
        // an unrecorded one.
        if (!context.EventsComplete) { output.Add((new(end, null, null, null, "event_coverage_incomplete"), 0)); return; }
        if (sequence.Frames.Count == 0) { output.Add((new(0, null, null, null, "no_frames"), 0)); return; }
        var selected = sequence.Frames.Where(f => requirement.AppliesTo.Phases.Count == 0 || requirement.AppliesTo.Phases.Contains(f.Phase, StringComparer.Ordinal)).ToArray();
        // Any unlabelled frame makes the phase selection uncertain, so the whole check is unknown.
        if (requirement.AppliesTo.Phases.Count > 0 && sequence.Frames.Any(f => string.IsNullOrWhiteSpace(f.Phase))) { output.Add((new(end, null, null, null, "missing_phase"), 0)); return; }
        if (selected.Length == 0) return;
        if (selected.Any(f => !f.Stages.ContainsKey(stage))) { output.Add((new(end, null, null, null, "missing_stage:" + stage), 0)); return; }
        var events = requirement.Check.Events;
        var evaluated = selected.ToHashSet();
        int seen = 0, offset = 0;
        // Cyclic mode lets the sequence start anywhere in the event cycle and expects one full
        // round per cycle.
        bool cyclic = context.CycleDurationSeconds is > 0;
        // Cyclic checking needs the selected frames to span at least one cycle.
        if (cyclic && selected[^1].Seconds - selected[0].Seconds < context.CycleDurationSeconds!.Value - 1e-6) { output.Add((new(end, null, null, null, "complete_cycle_required"), 0)); return; }
        // Keeps observations for this stage or for all stages inside the selected time span. At
        // each time, a stage-specific observation is preferred, and the results are taken in time
        // order.
        foreach (var observation in context.Observations.Where(o => (o.Stage.Length == 0 || o.Stage == stage) && o.Seconds >= selected[0].Seconds - 1e-6 && o.Seconds <= selected[^1].Seconds + 1e-6)
            .GroupBy(o => o.Seconds).Select(g => g.FirstOrDefault(o => o.Stage == stage) ?? g.First()).OrderBy(o => o.Seconds))
        {
            // Each observation is matched to its nearest frame. Observations nearest to a frame
            // outside the selected phases are ignored.
            var frame = sequence.Frames[NearestFrame(sequence.Frames, observation.Seconds)];
            if (!evaluated.Contains(frame)) continue;
            // Only events listed in the requirement are considered. Other event names are ignored.
            foreach (var name in observation.Events.Where(events.Contains))
            {
                // In cyclic mode, the first event seen sets where the expected cycle starts.
                if (seen == 0 && cyclic) offset = events.IndexOf(name);
                // The expectation depends only on the running index, so a wrong event still uses
                // up a slot. For example, with [A,B,C] in cyclic mode, seeing B,C,A,B matches all
                // four.
                bool ok = name == events[(seen + offset) % events.Count];
                output.Add((new(observation.Seconds, seen, null, ok ? 1 : 0, ok ? "" : "event_out_of_order:" + name), ok ? 0 : 1));
                seen++;
            }
        }
        // For example, a 2.5 s span with a 1 s cycle and 3 events expects floor(2.5)=2 rounds,
        // which is 6 events. Non-cyclic mode expects one round.
        double expected = cyclic ? Math.Max(1, Math.Floor((selected[^1].Seconds - selected[0].Seconds) / context.CycleDurationSeconds!.Value + 1e-6)) * events.Count : events.Count;
        // Non-cyclic mode also fails when the last round is unfinished. The sample names the next
        // event that was expected.
        if (seen < expected || (!cyclic && seen % events.Count != 0))
            output.Add((new(end, seen, null, 0, "missing_event:" + events[(seen + offset) % events.Count]), 1));
    }

    /// <summary>
    /// Computes the Pearson correlation of two operands across one covered cycle. It tests that
    /// against Min and Max and writes the same verdict to every selected frame.
    /// </summary>
    private static void EvaluateCorrelation(PoseQualitySequence sequence, MotionRequirementSet set, MotionRequirement requirement,
        MotionEvaluationContext context, ObservationIndex observations, string stage, List<(MotionSignalSample Sample, double Excess)> output)
    {
        var selected = sequence.Frames.Where(f => requirement.AppliesTo.Phases.Count == 0 || requirement.AppliesTo.Phases.Contains(f.Phase, StringComparer.Ordinal)).ToArray();
        double seconds = selected.LastOrDefault()?.Seconds ?? 0;
        void Unknown(string reason) => output.Add((new(seconds, null, null, null, reason), 0));
        // Needs a positive cycle duration, at least four selected frames, and a span of one full
        // cycle.
        if (context.CycleDurationSeconds is not > 0 || selected.Length < 4 || (selected[^1].Seconds - selected[0].Seconds) < context.CycleDurationSeconds.Value - 1e-6) { Unknown("complete_cycle_required"); return; }
        if (!sequence.Complete || sequence.Frames.Any(f => requirement.AppliesTo.Phases.Count > 0 && string.IsNullOrWhiteSpace(f.Phase))) { Unknown("cycle_coverage_incomplete"); return; }
        var pairs = new List<(double, double)>();
        QualityFrame? previous = null;
        foreach (var frame in selected)
        {
            if (!frame.Stages.TryGetValue(stage, out var pose) || pose is null) { Unknown("missing_stage:" + stage); return; }
            // Any reset or gap between the selected frames makes the whole cycle unknown rather
            // than partly correlated.
            if (previous is not null && (frame.ResetHistory || frame.Seconds - previous.Seconds > set.MaxSampleGapSeconds + 1e-6)) { Unknown("cycle_sampling_gap_or_reset"); return; }
            var first = Read(requirement.Check.Value, frame, pose, previous, observations.Find(frame.Seconds, stage), set, requirement, stage);
            var second = Read(requirement.Check.Other, frame, pose, previous, observations.Find(frame.Seconds, stage), set, requirement, stage);
            previous = frame;
            // Speeds have no value on the first frame. That frame is skipped, and previous has
            // already advanced.
            if (first.Reason == "history_initialization" || second.Reason == "history_initialization") continue;
            if (first.Value is null || second.Value is null) { Unknown(first.Reason.Length > 0 ? first.Reason : second.Reason); return; }
            pairs.Add((first.Value.Value, second.Value.Value));
        }
        // Fewer than four pairs are too few for a meaningful correlation.
        if (pairs.Count < 4) { Unknown("insufficient_correlation_samples"); return; }
        double meanFirst = pairs.Average(p => p.Item1), meanSecond = pairs.Average(p => p.Item2);
        double variance = 0, secondVariance = 0, covariance = 0;
        foreach (var (first, second) in pairs)
        {
            double a = first - meanFirst, b = second - meanSecond;
            variance += a * a; secondVariance += b * b; covariance += a * b;
        }
        // A constant operand has no variance, so the correlation is undefined.
        if (!double.IsFinite(variance * secondVariance) || variance <= 1e-16 || secondVariance <= 1e-16) { Unknown("degenerate_correlation_variance"); return; }
        // For example, the pairs (1,2),(2,4),(3,6),(4,8) give r = 1. With Min 0.8, the excess is
        // -0.2, which passes. The clamp absorbs rounding past ±1.
        double value = Math.Clamp(covariance / Math.Sqrt(variance * secondVariance), -1, 1);
        double excess = BandExcess(value, requirement.Check);
        // The reason is non-empty but the samples are flagged, so it does not become a coverage
        // note.
        foreach (var frame in selected)
            output.Add((new(frame.Seconds, value, null, excess <= 0 ? 1 : 0, "cycle_correlation"), excess));
    }

    /// <summary>
    /// Returns the index of the frame closest in time to seconds. Expects a non-empty list sorted
    /// by ascending time.
    /// </summary>
    private static int NearestFrame(List<QualityFrame> frames, double seconds)
    {
        int lo = 0, hi = frames.Count - 1;
        // Finds the first frame at or after seconds, or the last frame if none.
        while (lo < hi) { int mid = (lo + hi) / 2; if (frames[mid].Seconds < seconds) lo = mid + 1; else hi = mid; }
        // Steps back when the previous frame is strictly closer. An exact tie goes to the later
        // frame.
        return lo > 0 && Math.Abs(frames[lo - 1].Seconds - seconds) < Math.Abs(frames[lo].Seconds - seconds) ? lo - 1 : lo;
    }

    /// <summary>
    /// Lets EvaluateOne and EvaluateCorrelation look up observations by stage and exact time
    /// without scanning the whole list.
    /// </summary>
    private sealed class ObservationIndex
    {
        private readonly Dictionary<string, MotionObservation[]> _stages;

        /// <summary>
        /// Groups observations by stage name, each group sorted by time. The empty stage name holds
        /// observations that apply to every stage.
        /// </summary>
        public ObservationIndex(MotionEvaluationContext context) => _stages = context.Observations
            .GroupBy(o => o.Stage, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderBy(o => o.Seconds).ToArray(), StringComparer.Ordinal);

        /// <summary>
        /// A stage-specific observation wins over one for all stages at the same time.
        /// </summary>
        public MotionObservation? Find(double seconds, string stage) => FindStage(seconds, stage) ?? FindStage(seconds, "");

        private MotionObservation? FindStage(double seconds, string stage)
        {
            if (!_stages.TryGetValue(stage, out var sorted) || sorted.Length == 0) return null;
            int lo = 0, hi = sorted.Length - 1;
            // Finds the first observation at or after seconds. Then it accepts it or its
            // predecessor only if it lies within 1e-6 s.
            while (lo < hi) { int mid = (lo + hi) / 2; if (sorted[mid].Seconds < seconds) lo = mid + 1; else hi = mid; }
            // For example, with times 0.1 and 0.2, a lookup at 0.2000005 returns 0.2, and a lookup
            // at 0.15 returns null.
            if (Math.Abs(sorted[lo].Seconds - seconds) <= 1e-6) return sorted[lo];
            return lo > 0 && Math.Abs(sorted[lo - 1].Seconds - seconds) <= 1e-6 ? sorted[lo - 1] : null;
        }
    }

    /// <summary>
    /// Factor by which rig-unit lengths are divided to express them in the requirement's units.
    /// </summary>
    private static double LinearScale(MotionRigFrame frame, string units) => units switch
    {
        "metres" => frame.UnitsPerMetre,
        "reference" => frame.ReferenceLength,
        _ => 1
    };

    /// <summary>
    /// Gives the rig origin. When an origin joint is named, Frame.Origin becomes an offset from
    /// that joint's position. Returns false if that joint cannot be read from the pose.
    /// </summary>
    private static bool Origin(MotionRequirementSet set, QualityPose pose, out Vec3 origin)
    {
        origin = QualityGeometry.V(set.Frame.Origin);
        // Without an origin joint, Frame.Origin is an absolute point.
        if (string.IsNullOrWhiteSpace(set.Frame.OriginJoint)) return true;
        string role = set.Bindings.GetValueOrDefault(set.Frame.OriginJoint) ?? set.Frame.OriginJoint;
        if (!pose.Joints.TryGetValue(role, out var joint) || joint is null || !QualityGeometry.Vector(joint.Position)) return false;
        origin += QualityGeometry.V(joint.Position);
        return true;
    }

    /// <summary>
    /// Rejects inputs that are malformed or over the size limits by throwing ArgumentException.
    /// Evaluation below relies on these limits for non-null collections, strictly increasing frame
    /// times and a bounded amount of work.
    /// </summary>
    private static void Validate(PoseQualitySequence sequence, MotionRequirementSet set, MotionEvaluationContext context)
    {
        // The sequence needs schema 1, at most 4096 frames, and 1 to 8 distinct stage names.
        if (sequence.SchemaVersion != 1 || sequence.Frames is null ||
            sequence.StageOrder is null || sequence.Frames.Count is < 0 or > 4096 ||
            sequence.StageOrder.Count is < 1 or > 8 || !sequence.StageOrder.All(HasBoundedName) ||
            sequence.StageOrder.Distinct(StringComparer.Ordinal).Count() != sequence.StageOrder.Count)
            throw new ArgumentException("Invalid bounded quality sequence for motion requirements.");
        // MaxSampleGapSeconds must be in (0, 10]. It decides history resets and violation-interval
        // merging throughout.
        if (set.SchemaVersion != 1 || !HasBoundedName(set.Id) ||
            set.Revision is null || set.Revision.Length > 256 || set.Frame is null || set.Bindings is null ||
            set.Parents is null || set.BindLocalRotations is null || set.Requirements is null ||
            set.Requirements.Count > 512 || set.Bindings.Count > 512 || set.Parents.Count > 512 ||
            set.BindLocalRotations.Count > 512 || !double.IsFinite(set.MaxSampleGapSeconds) ||
            set.MaxSampleGapSeconds <= 0 || set.MaxSampleGapSeconds > 10)
            throw new ArgumentException("Invalid motion requirement sidecar or bounded limits.");
        var frame = set.Frame;
        // Mirror normal, up and forward must be finite and non-zero, and up must not be parallel
        // to forward. Both length scales must be positive.
        if (!QualityGeometry.Vector(frame.Origin) || !QualityGeometry.Vector(frame.MirrorNormal) ||
            !QualityGeometry.Vector(frame.Up) || !QualityGeometry.Vector(frame.Forward) ||
            QualityGeometry.V(frame.MirrorNormal).LengthSquared() < 1e-12f ||
            QualityGeometry.V(frame.Up).LengthSquared() < 1e-12f ||
            QualityGeometry.V(frame.Forward).LengthSquared() < 1e-12f ||
            Vec3.Cross(QualityGeometry.V(frame.Up), QualityGeometry.V(frame.Forward)).LengthSquared() < 1e-12f ||
            !float.IsFinite(frame.UnitsPerMetre) || frame.UnitsPerMetre <= 0 ||
            !float.IsFinite(frame.ReferenceLength) || frame.ReferenceLength <= 0 ||
            (frame.OriginJoint is not null && !HasBoundedName(frame.OriginJoint)) ||
            set.Bindings.Any(p => !HasBoundedName(p.Key) || !HasBoundedName(p.Value)) ||
            set.Parents.Any(p => !HasBoundedName(p.Key) || (p.Value is not null && !HasBoundedName(p.Value))) ||
            set.BindLocalRotations.Any(p => !HasBoundedName(p.Key) || (p.Value is not null && p.Value.Length > 4)))
            throw new ArgumentException("Invalid explicit motion rig frame or binding.");
        // Null entries count as one ID here. They are rejected individually in the loop below.
        if (set.Requirements.Select(r => r?.Id).Distinct(StringComparer.Ordinal).Count() != set.Requirements.Count)
            throw new ArgumentException("Motion requirement IDs must be unique.");
        // An estimate of rule work per requirement, computed by EvaluationWork below.
        if (set.Requirements.Sum(EvaluationWork) > 1_000_000)
            throw new ArgumentException("Motion requirements exceed 1000000 rule operations; split into bounded windows.");
        double previous = double.NegativeInfinity; long joints = 0;
        foreach (var frameData in sequence.Frames)
        {
            // Frame times must be finite, within ±1e9, and strictly increasing. NearestFrame and
            // the gap logic depend on this order.
            if (frameData is null || !double.IsFinite(frameData.Seconds) || Math.Abs(frameData.Seconds) > 1e9 ||
                frameData.Seconds <= previous || frameData.Stages is null || frameData.Stages.Count > 8 ||
                frameData.Stages.Any(s => !HasBoundedName(s.Key) || s.Value is null || s.Value.Joints is null || s.Value.Contacts is null ||
                    s.Value.Joints.Count > 512 || s.Value.Contacts.Count > 512))
                throw new ArgumentException("Motion frames need increasing finite times and bounded stage data.");
            previous = frameData.Seconds;
            joints += frameData.Stages.Values.Sum(p => (long)p.Joints.Count);
        }
        if (joints > 250_000) throw new ArgumentException("Motion sequence exceeds 250000 supplied joint samples.");
        // Estimates work as stages × (frames × per-frame check cost, plus observations for
        // event-order). For example, a mirror check with 4 oriented pairs, 10 parents, 500 frames
        // and 3 stages costs 4·44·500·3 = 264000. Null-conditional access is used because this
        // runs before the per-requirement null checks.
        long EvaluationWork(MotionRequirement r)
        {
            var stages = r?.AppliesTo?.Stages;
            long stageCount = stages is { Count: > 0 } ? stages.Count(sequence.StageOrder.Contains) : sequence.StageOrder.Count;
            // Oriented mirror pairs are weighted by the parent count, since world rotations are
            // built through the parent chain.
            long checkWork = r?.Check?.Kind == "mirror" ? (long)(r.Check.Pairs?.Count ?? 0) * (r.Check.CheckOrientation ? (set.Parents.Count + 1) * 4 : 1) : 1;
            long evaluatedFrames = checkWork * sequence.Frames.Count;
            long observationBudget = evaluatedFrames + (r?.Check?.Kind == "event-order" ? context.Observations?.Count ?? 0 : 0);
            return stageCount * observationBudget;
        }
        // Each requirement needs its classification fields, selector lists, and a check whose
        // fields suit its kind.
        foreach (var requirement in set.Requirements)
        {
            if (requirement is null || !HasBoundedName(requirement.Id) || !HasBoundedName(requirement.Explanation) ||
                !HasBoundedName(requirement.Bundle) || requirement.Importance is not ("major" or "minor") ||
                requirement.Strength is not ("established" or "provisional") || !HasBoundedName(requirement.Units) || requirement.AppliesTo is null || requirement.Check is null)
                throw new ArgumentException("Each motion requirement needs explicit intent, importance, strength, selectors and check.");
            var applies = requirement.AppliesTo; var check = requirement.Check;
            if (!HasBoundedValues(applies.Families) || !HasBoundedValues(applies.Actions) || !HasBoundedValues(applies.Loadouts) ||
                !HasBoundedValues(applies.Phases) || !HasBoundedValues(applies.Stages) || !HasBoundedValues(applies.ExcludedScenarios) ||
                applies.Stages.Distinct(StringComparer.Ordinal).Count() != applies.Stages.Count ||
                !HasBoundedName(check.Kind) || check.Value is null || check.Other is null || check.Pairs is null || check.Pairs.Count > 64 || !HasBoundedValues(check.Events) ||
                check.Pairs.Any(p => p is null || !HasBoundedName(p.Left) || !HasBoundedName(p.Right)) || !double.IsFinite(check.Tolerance) ||
                check.Tolerance < 0 || !double.IsFinite(check.Offset) || !double.IsFinite(check.PhaseOffset) ||
                check.PhaseOffset < 0 || check.PhaseOffset >= 1 || !double.IsFinite(check.RotationToleranceDegrees) ||
                check.RotationToleranceDegrees < 0 || check.RotationToleranceDegrees > 180 ||
                check.Min is { } invalidMin && !double.IsFinite(invalidMin) ||
                check.Max is { } invalidMax && !double.IsFinite(invalidMax) ||
                check.Min is { } validMin && check.Max is { } validMax && validMin > validMax ||
                (check.Kind is "band" or "ratio" or "correlation") && check.Min is null && check.Max is null ||
                check.Kind == "relation" && check.Operator is not ("<=" or ">=" or "==") ||
                check.Kind == "temporal" && check.Trend is not ("increasing" or "decreasing") ||
                (check.Kind == "mirror" && check.Pairs.Count == 0) || (check.Kind == "event-order" && check.Events.Count == 0))
                throw new ArgumentException("Invalid motion requirement check or bounded selectors.");
            // Both operands are validated even when the check kind reads only one of them.
            foreach (var value in new[] { check.Value, check.Other })
                if (!HasBoundedName(value.Kind) || !double.IsFinite(value.Constant) || value.ContactIds is null ||
                    !HasBoundedValues(value.ContactIds) || value.ContactIds.Distinct(StringComparer.Ordinal).Count() != value.ContactIds.Count ||
                    value.Axis is not null && value.Axis.Length > 3 ||
                    new[] { value.Joint, value.OtherJoint, value.Pivot, value.Channel }.Any(n => n is null || n.Length > 256)) throw new ArgumentException("Invalid bounded motion measurement operand.");
        }
        // Context strings may be empty but not null. Observations need finite times and bounded
        // names. Cycle duration, when set, must be in (0, 86400].
        if (context.Observations is null || context.Observations.Count > 32768 || !double.IsFinite(context.CycleStartSeconds) ||
            Math.Abs(context.CycleStartSeconds) > 1e9 ||
            context.CycleDurationSeconds is { } && (!double.IsFinite(context.CycleDurationSeconds.Value) || context.CycleDurationSeconds <= 0 || context.CycleDurationSeconds > 86400) ||
            new[] { context.Action, context.Loadout, context.Family, context.Scenario, context.RecipeHash, context.AppearanceHash, context.LoadoutHash }.Any(n => n is null || n.Length > 256) ||
            context.Observations.Any(o => o is null || !double.IsFinite(o.Seconds) || o.Stage is null || o.Stage.Length > 256 || o.Scalars is null || o.Scalars.Count > 512 || o.Scalars.Keys.Any(n => !HasBoundedName(n)) || !HasBoundedValues(o.Events)) ||
            context.Observations.Sum(o => (long)o.Scalars.Count + o.Events.Count) > 250_000) throw new ArgumentException("Invalid bounded motion observations or context.");
        // Unique (time, stage) pairs keep each ObservationIndex lookup unambiguous.
        if (context.Observations.GroupBy(o => (o.Seconds, o.Stage)).Any(g => g.Count() > 1))
            throw new ArgumentException("Motion observations must have a unique time and stage.");
    }

    /// <summary>
    /// A non-null list of at most 64 names, each passing HasBoundedName.
    /// </summary>
    internal static bool HasBoundedValues(List<string> values) => values is not null && values.Count <= 64 && values.All(HasBoundedName);
    /// <summary>
    /// Non-blank and at most 256 characters.
    /// </summary>
    internal static bool HasBoundedName(string name) => !string.IsNullOrWhiteSpace(name) && name.Length <= 256;

    /// <summary>
    /// Produces a lowercase hex SHA-256 of a canonical JSON form. Property order does not change
    /// the digest, but list order does.
    /// </summary>
    private static string Hash<T>(T value)
    {
        var node = JsonSerializer.SerializeToNode(value, IdentityJson);
        // Sorting keys recursively makes the text depend only on content, so equal objects
        // serialize to identical UTF-8 bytes.
        string text = Canonical(node)?.ToJsonString(IdentityJson) ?? "null";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>
    /// Rebuilds objects with keys in ordinal order and keeps array order. Leaf values are
    /// deep-cloned because a JsonNode that already has a parent cannot be added to a new one.
    /// </summary>
    internal static JsonNode? Canonical(JsonNode? node) => node switch
    {
        JsonObject o => new JsonObject(o.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => KeyValuePair.Create(p.Key, Canonical(p.Value)))),
        JsonArray a => new JsonArray(a.Select(Canonical).ToArray()),
        _ => node?.DeepClone()
    };
}
