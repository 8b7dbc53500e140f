/*
 * Runs a bounded, deterministic review of one animation clip: it checks the recipe's limits,
 * samples the chosen clip and any validation scenarios from a normalized copy of the project, and
 * ranks each result. Depending on mode, it then builds candidates from declared preferred control
 * values, from a step-halving search over bone channels, or from an explicit trajectory. Each
 * candidate must keep the skeleton and clip timing, must not lose measured coverage or validation
 * results, and must rank strictly better to replace the current best. The local Consider and
 * Checkpoint functions share the run, the current best and the input copy, and every evaluation
 * counts against MaxEvaluations. At the end, gates from the selected candidate and its scenarios
 * are merged into one physical gate and status.
 */
#nullable enable
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ElvoLin.Core.Models;
using ElvoLin.Core.Quality;
using ElvoLin.Core.Validation;

namespace ElvoLin.Core.Animation;

using Math = System.Math;

/// <summary>Deterministically selects, verifies and budget-boundedly recreates a measured animation review recipe.</summary>
public static class AnimationReviewRunner
{
    /// <summary>
    /// Web defaults are used both for cloning and for identity hashing, so identities follow the
    /// camelCase serialized form rather than the CLR property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Lowercase hex SHA-256 of the whole recipe's canonical JSON, so the project, requirements and
    /// host observations all affect it.
    /// </summary>
    public static string RecipeIdentity(AnimationReviewRecipe recipe) => Identity(recipe);

    /// <summary>
    /// Returns the run record with the baseline, attempts, at most two kept candidates, the merged
    /// gate and the status. An invalid recipe, or a baseline with blocking import issues, throws
    /// ArgumentException because the baseline evaluation is not guarded.
    /// </summary>
    public static AnimationReviewRun Run(AnimationReviewRecipe recipe, string mode = "verify")
    {
        ArgumentNullException.ThrowIfNull(recipe);
        // The mode is lowercased before matching, so "Verify" is accepted as verify.
        mode = mode?.ToLowerInvariant() ?? throw new ArgumentNullException(nameof(mode));
        if (mode is not ("verify" or "tune" or "optimize" or "recreate" or "all")) throw new ArgumentException("Animation review mode must be verify, tune, optimize, recreate or all.");
        Validate(recipe);
        // Deep copy through JSON, so the recipe's project is never mutated; it serves as the
        // contract reference and as the source of the original attack phases.
        var input = Clone(recipe.Project);
        var run = new AnimationReviewRun { Mode = mode, RecipeIdentity = RecipeIdentity(recipe), InputProjectIdentity = Identity(input), InputPreparedHash = recipe.PreparedHash };
        // The baseline uses one unit of the budget, so with MaxEvaluations of 1 no other candidate
        // can ever be evaluated.
        run.Baseline = Evaluate(input, "baseline", "baseline", recipe, run.RecipeIdentity); run.Evaluations = 1;
        var best = run.Baseline;
        // Sample replaces context observations with authored ones, so host observations only reach
        // the result through the recipe hash.
        if (recipe.Context.Observations.Count > 0) run.Notes.Add("Host observations are retained in the recipe identity but are not reused to qualify changed authored poses.");
        if (mode is "tune" or "all")
        {
            // All preferred values are written into a single candidate, so tune spends at most one
            // evaluation whatever the number of controls.
            var project = Clone(best.Project); bool any = false;
            foreach (var p in recipe.Parameters.Where(p => p.Preferred is not null))
            {
                float current = Get(project, p), value = p.Preferred!.Value;
                if (Math.Abs(current - value) <= .0000001f) continue;
                Set(project, p, value); any = true;
            }
            // keep is true, so the tune candidate is checkpointed even when it does not beat the
            // baseline.
            if (any) Consider(project, "tune", "tune", 1, "preferred-controls", true);
            else run.Notes.Add("Tune produced no candidate: no declared preferred control changes.");
        }
        if (mode is "optimize" or "all")
        {
            // Captured so that, after the search, a moved best identity shows whether optimize
            // changed anything.
            string before = best.ProjectIdentity;
            for (int pass = 1; pass <= recipe.MaxPasses && run.Evaluations < recipe.MaxEvaluations; pass++)
            {
                bool improved = false;
                foreach (var p in recipe.Parameters)
                    foreach (int dir in new[] { -1, 1 })
                    {
                        if (run.Evaluations >= recipe.MaxEvaluations) break;
                        // The step halves each pass and is clamped to the control's bounds: with
                        // Step 0.4, pass 1 tries ±0.4, pass 2 ±0.2 and pass 3 ±0.1. Every probe
                        // starts from the current best, so an accepted move changes the starting
                        // point for the next control or direction.
                        float source = Get(best.Project, p), value = Math.Clamp(source + dir * p.Step / MathF.Pow(2, pass - 1), p.Min, p.Max);
                        // A value already at its bound clamps back to the source and is skipped
                        // before any budget is spent.
                        if (Math.Abs(value - source) <= .0000001f) continue;
                        var project = Clone(best.Project); Set(project, p, value);
                        improved |= Consider(project, "optimize", "optimize", pass, p.Stance + "/" + p.Bone + "/" + p.Channel);
                    }
                // If a full pass accepts nothing, smaller steps are not tried.
                if (!improved) break;
            }
            // Every optimize candidate has the id "optimize", so checkpointing replaces the
            // earlier entry. If tune was accepted but optimize was not, the note still reports no
            // improvement.
            if (best.ProjectIdentity != before && best.Kind == "optimize") Checkpoint(best);
            else run.Notes.Add("Optimize found no qualifying improvement within the declared controls and budget.");
        }
        // Deficient means an established requirement measured as failing (Flag 0) that is a gate
        // or major, or a failing quality gate or bind review.
        bool deficient = best.Requirements.Results.Any(r => r.Strength == "established" && r.Flag == 0 && (r.Gate || r.Importance == "major")) || best.Quality.PhysicalGate == "fail" || best.Bind.Status == "fail";
        // Recreate always runs in recreate mode, but in all mode only when the best candidate is
        // still deficient.
        if (mode is "recreate" || (mode is "all" && deficient))
        {
            if (recipe.Trajectory is null) run.Notes.Add("Recreate requires an explicit trajectory; unmet requirements were not treated as repaired.");
            else if (run.Evaluations >= recipe.MaxEvaluations) run.Notes.Add("Recreate was not evaluated because the evaluation budget was exhausted.");
            else
            {
                // Besides Compile errors, contract violations thrown by EnsureContract inside
                // Consider are also caught here and recorded as rejected attempts.
                try
                {
                    // Compiles from the current best, so any tune or optimize changes already
                    // accepted are the starting point.
                    var project = MotionTrajectoryAuthoring.Compile(best.Project, recipe.Trajectory);
                    // Puts the input clip's attack phases back on the compiled clip, because
                    // Consider's contract check requires them to be identical to the input.
                    project.Clips[recipe.ClipName].AttackPhases = CloneNullable(input.Clips[recipe.ClipName].AttackPhases);
                    Consider(project, "recreate", "recreate", 1, "explicit-trajectory", true);
                }
                catch (ArgumentException ex) { run.Attempts.Add(new("recreate", 1, "explicit-trajectory", "rejected", ex.Message)); }
            }
        }
        else if (mode is "all") run.Notes.Add("Recreate was unnecessary: no measured established major or physical violation remains. Unknown evidence still needs its owner.");
        // The baseline id is selected when nothing beat it.
        run.SelectedCandidateId = best.Id;
        // Makes sure a selected non-baseline candidate appears among the retained candidates even
        // if it was never checkpointed.
        if (best.Id != "baseline" && run.Candidates.All(c => c.Id != best.Id)) Checkpoint(best);
        if (run.Evaluations >= recipe.MaxEvaluations && mode != "verify") run.Notes.Add("Evaluation budget reached; no additional search was performed.");
        // Ordinal de-duplication and sorting keep the reported scope limits deterministic.
        run.ScopeLimits = recipe.ScopeLimits.Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal).ToList();
        // A declared absence needs both a null profile and this exact scope label; either one
        // alone is not enough.
        bool absenceDeclared = recipe.QualityProfile is null && recipe.ScopeLimits.Contains("requirements_only:pose_quality_profile_not_declared", StringComparer.Ordinal);
        if (recipe.QualityProfile is null && !absenceDeclared) run.Notes.Add("No pose quality profile was supplied, so the physical gate is unknown. Supply one, or declare 'requirements_only:pose_quality_profile_not_declared' in scopeLimits.");
        // Three gates come from the selected candidate: its requirement gate, its quality gate
        // (forced to pass when absence is declared), and its bind review, which counts only as
        // fail or pass.
        var gates = new List<string> { best.Requirements.PhysicalGate, absenceDeclared ? "pass" : best.Quality.PhysicalGate, best.Bind.Status == "fail" ? "fail" : "pass" };
        // Scenario quality gates are left out when absence is declared, for the same reason as the
        // main quality gate.
        foreach (var scenario in best.ValidationScenarios) { gates.Add(scenario.Requirements.PhysicalGate); if (!absenceDeclared) gates.Add(scenario.Quality.PhysicalGate); }
        run.PhysicalGate = MergeGate(gates.ToArray());
        // Precedence is fail, then unknown, then pass, taken across the merged gate and the
        // requirement status of the main clip and every scenario.
        run.Status = run.PhysicalGate == "fail" || best.Requirements.Status == "fail" || best.ValidationScenarios.Any(s => s.Requirements.Status == "fail") ? "fail" : run.PhysicalGate == "unknown" || best.Requirements.Status == "unknown" || best.ValidationScenarios.Any(s => s.Requirements.Status == "unknown") ? "unknown" : "pass";
        return run;

        // Returns true only when the candidate becomes the new best. The order matters: the budget
        // check and contract check come first, then a project identical to the current best is
        // skipped without spending budget, and only then is an evaluation counted. Identity is
        // compared with the best only, so a project equal to an earlier rejected candidate is
        // evaluated again.
        bool Consider(ElvoLinProject project, string id, string kind, int pass, string control, bool keep = false)
        {
            if (run.Evaluations >= recipe.MaxEvaluations) return false;
            EnsureContract(input, project);
            if (Identity(project) == best.ProjectIdentity) return false;
            run.Evaluations++;
            AnimationReviewCandidate candidate;
            // Import or sampling errors become rejected attempts here. They still cost an
            // evaluation because the counter was already increased.
            try { candidate = Evaluate(project, id, kind, recipe, run.RecipeIdentity); }
            catch (ArgumentException ex) { run.Attempts.Add(new(kind, pass, control, "rejected", ex.Message)); return false; }
            // Coverage is checked against the current best, but validation against the baseline. A
            // strictly better rank is required, so a tie keeps the current best.
            bool coverage = PreservesCoverage(best, candidate), validation = PreservesValidation(run.Baseline, candidate), improved = coverage && validation && Compare(candidate.Rank, best.Rank) < 0;
            string reason = !coverage ? "required_coverage_regression" : !validation ? "validation_regression" : improved ? "measured_improvement" : "no_measured_improvement";
            run.Attempts.Add(new(kind, pass, control, improved ? "selected-draft" : "retained-baseline", reason));
            if (improved) best = candidate;
            // Kept candidates are checkpointed whether or not they were accepted, so a rejected
            // tune or recreate result stays visible.
            if (keep) Checkpoint(candidate);
            return improved;
        }

        // Keeps at most two candidates. An entry with the same id is replaced, then the oldest
        // entry that is neither the best nor the new one is removed, falling back to the oldest
        // non-best entry. For example, with [tune, optimize], optimize as best and a rejected
        // recreate added, tune is removed, which leaves [optimize, recreate].
        void Checkpoint(AnimationReviewCandidate candidate)
        {
            run.Candidates.RemoveAll(c => c.Id == candidate.Id);
            run.Candidates.Add(candidate);
            while (run.Candidates.Count > 2)
            {
                int index = run.Candidates.FindIndex(c => c.Id != best.Id && c.Id != candidate.Id);
                if (index < 0) index = run.Candidates.FindIndex(c => c.Id != best.Id);
                run.Candidates.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Throws ArgumentException when import analysis reports error-severity issues. It stores a
    /// copy of the raw source and its identity, but samples, ranks and validates the normalized
    /// project.
    /// </summary>
    private static AnimationReviewCandidate Evaluate(ElvoLinProject source, string id, string kind, AnimationReviewRecipe recipe, string recipeIdentity)
    {
        var imported = ProjectImportAnalyzer.Analyze(source);
        if (ProjectImportAnalyzer.HasBlockingIssues(imported)) throw new ArgumentException("Animation review project has blocking import issues: " + string.Join(",", imported.Issues.Where(i => i.Severity == "error").Select(i => i.Code)));
        var candidate = new AnimationReviewCandidate { Id = id, Kind = kind, Project = Clone(source), ProjectIdentity = Identity(source), NormalizedProjectIdentity = Identity(imported.NormalizedProject), NormalizationRepairs = [.. imported.AutoRepairs], Bind = QualityGuidance.ReviewBind(source, recipe.QualityProfile) };
        (candidate.Sequence, candidate.Motion, candidate.Quality, candidate.Requirements) = Sample(imported.NormalizedProject, recipe.ClipName, recipe.Fps, recipe.Cycles, recipe.Requirements, recipe.QualityProfile, recipe.Context, recipe, recipeIdentity, candidate.ProjectIdentity, recipe.InitialStance);
        candidate.Rank = Rank(candidate.Motion, candidate.Quality, candidate.Requirements, recipe.Requirements);
        // A failing bind review counts as one more physical failure, which outranks every other
        // rank component.
        if (candidate.Bind.Status == "fail") candidate.Rank.PhysicalFailures++;
        foreach (var scenario in recipe.ValidationScenarios)
        {
            // A scenario without its own context reuses the recipe context, with the action
            // renamed to the scenario clip.
            var context = Clone(scenario.Context ?? recipe.Context); if (scenario.Context is null) context.Action = scenario.ClipName;
            // Scenarios fall back to the recipe's requirements and entry stance, and share the
            // candidate's project identity as their prepared hash.
            var (sequence, motion, quality, requirements) = Sample(imported.NormalizedProject, scenario.ClipName, scenario.Fps, scenario.Cycles, scenario.Requirements ?? recipe.Requirements, recipe.QualityProfile, context, recipe, recipeIdentity, candidate.ProjectIdentity, scenario.InitialStance ?? recipe.InitialStance);
            candidate.ValidationScenarios.Add(new() { Id = scenario.Id, Motion = motion, Quality = quality, Requirements = requirements });
        }
        return candidate;
    }

    /// <summary>
    /// Samples a clone, so the sampler never touches the shared normalized project. It returns the
    /// pose sequence plus three reports built from that same sample.
    /// </summary>
    private static (PoseQualitySequence Sequence, MotionReport Motion, PoseQualityReport Quality, MotionRequirementReport Requirements) Sample(ElvoLinProject normalizedProject, string clipName, int fps, int cycles, MotionRequirementSet requirements, PoseQualityProfile? qualityProfile, MotionEvaluationContext declaredContext, AnimationReviewRecipe recipe, string recipeIdentity, string projectIdentity, string? initialStance)
    {
        var sampleProject = Clone(normalizedProject);
        var sample = ClipSampler.Sample(sampleProject, clipName, fps, cycles, initialStance, recipe.PhaseDivisions);
        var clip = sampleProject.Clips[sample.ClipName];
        var sequence = new PoseQualitySequence { Profile = qualityProfile, SourceRevision = recipe.SourceRevision, PreparedHash = projectIdentity, ScopeLimits = new(recipe.ScopeLimits) };
        var context = Clone(declaredContext);
        context.Action = string.IsNullOrWhiteSpace(context.Action) ? sample.ClipName : context.Action;
        // Action, scenario and family are filled only where the declared context leaves them
        // blank.
        context.Scenario = string.IsNullOrWhiteSpace(context.Scenario) ? recipe.Scenario : context.Scenario; context.Family = string.IsNullOrWhiteSpace(context.Family) ? qualityProfile?.Family ?? "" : context.Family;
        context.RecipeHash = recipeIdentity; context.AppearanceHash = recipe.AppearanceHash; context.LoadoutHash = recipe.LoadoutHash;
        // A cycle duration is given only for looping clips. Events count as complete when the clip
        // does not loop or when every requested cycle was recorded.
        context.CycleDurationSeconds = sample.Loop ? sample.Duration : null; context.CycleStartSeconds = 0; context.Observations = []; context.EventsComplete = !sample.Loop || sample.RecordedCycles == cycles;
        if (sample.Loop && sample.RecordedCycles < cycles) sequence.CoverageNotes.Add("recorded_cycles_reduced");
        // Flags any gap between frames longer than 1.01 frame periods; at 30 fps the limit is
        // about 0.0337 s.
        if (sample.Frames.Zip(sample.Frames.Skip(1), (a, b) => b.Seconds - a.Seconds).Any(dt => dt > 1.01 / fps)) sequence.CoverageNotes.Add("sampling_resolution_reduced");
        sequence.Complete = sequence.CoverageNotes.Count == 0;
        foreach (var frame in sample.Frames)
        {
            // Each frame gets a single "authored" stage and a phase label from the recipe's names.
            sequence.Frames.Add(new() { Seconds = frame.Seconds, Phase = PhaseName(clip, frame.Seconds, recipe.PhaseNames), Stages = new() { ["authored"] = PoseQualitySampling.FromBones(frame.Bones) } });
            var observation = new MotionObservation { Seconds = frame.Seconds, Stage = "authored", Events = [.. frame.FiredEvents], Scalars = new() { ["authored.normalizedTime"] = frame.NormalizedTime } };
            // Every clip event gets an explicit 0 or 1 scalar on every frame, so events that did
            // not fire are measured as 0 rather than left missing.
            foreach (var name in clip.Events.Keys) observation.Scalars["authored.event." + name] = frame.FiredEvents.Contains(name) ? 1 : 0;
            context.Observations.Add(observation);
        }
        // The quality evaluator sees only the sequence, while the requirement evaluator also
        // receives the context holding the authored observations.
        return (sequence, MotionReportBuilder.Build(sample, sampleProject), PoseQualityEvaluator.Evaluate(sequence), MotionRequirementEvaluator.Evaluate(sequence, requirements, context));
    }

    /// <summary>
    /// Maps time to a position in the cycle (wrapped for loops, clamped otherwise) and walks
    /// cumulative phase fractions normalized by their sum. For example, with TotalDur 2, looping,
    /// at 3 s the span is 0.5; fractions 1, 1 and 2 give boundaries 0.25, 0.5 and 1.0, so the
    /// second phase is chosen. Falls back to the last phase, and returns "" when a stance has no
    /// name.
    /// </summary>
    private static string PhaseName(ClipData clip, double seconds, Dictionary<string, string> names)
    {
        if (names.Count == 0) return "";
        double span = seconds / clip.TotalDur; span = clip.Loop ? span - Math.Floor(span) : Math.Clamp(span, 0, 1);
        double total = clip.Phases.Sum(p => p.Fraction), start = 0;
        foreach (var p in clip.Phases) { start += p.Fraction / total; if (span <= start + 1e-6) return names.GetValueOrDefault(p.Stance) ?? ""; }
        return names.GetValueOrDefault(clip.Phases[^1].Stance) ?? "";
    }

    private static AnimationReviewRank Rank(MotionReport motion, PoseQualityReport quality, MotionRequirementReport report, MotionRequirementSet set)
    {
        // MotionLoss scales each term to about one unit: 5° of seam rotation, 1 cm of seam origin
        // drift, or 900°/s peak angular velocity, plus 100 when an origin teleport is suspected.
        // For example, a 10° seam with a 2 cm drift gives 2 + 2 = 4.
        var rank = new AnimationReviewRank { PhysicalFailures = quality.Issues.Count(i => i.Severity == "gate") + report.Results.Count(r => r.Gate && r.Strength == "established" && r.Flag == 0), UnknownPhysical = (quality.PhysicalGate == "unknown" ? 1 : 0) + report.Results.Count(r => r.Gate && r.Strength == "established" && r.Status == "unknown"), MajorFailures = report.Results.Count(r => r.Importance == "major" && r.Strength == "established" && r.Flag == 0), UnknownRequirements = report.Results.Count(r => r.Status == "unknown"), MotionLoss = motion.SeamRotationDeg / 5 + motion.SeamOriginMeters / .01 + (motion.OriginTeleportSuspected ? 100 : 0) + (motion.BoneStats.Count == 0 ? 0 : motion.BoneStats.Max(b => b.MaxAngularVelocityDegPerSec) / 900) };
        foreach (var result in report.Results)
        {
            // Each result's requirement id must exist in the recipe set, otherwise First throws.
            var definition = set.Requirements.First(r => r.Id == result.RequirementId).Check; double loss = 0;
            foreach (var s in result.Samples.Where(s => s.Flag is not null && s.Value is not null))
            {
                // Loss is the violation divided by its tolerance or bound, and only the worst
                // sample counts. For example, a band with Min 10 and a value of 8 gives (10 − 8) /
                // 10 = 0.2. Unhandled kinds score 1 only for samples flagged as failing.
                double value = s.Value!.Value, sampleLoss = definition.Kind switch
                {
                    "mirror" => Math.Max(Math.Max(0, value - definition.Tolerance) / Math.Max(definition.Tolerance, .000001), definition.CheckOrientation && s.Other is not null ? Math.Max(0, s.Other.Value - definition.RotationToleranceDegrees) / Math.Max(definition.RotationToleranceDegrees, .001) : 0),
                    "band" or "ratio" or "correlation" => Math.Max(definition.Min is null ? 0 : Math.Max(0, definition.Min.Value - value) / Math.Max(Math.Abs(definition.Min.Value), .001), definition.Max is null ? 0 : Math.Max(0, value - definition.Max.Value) / Math.Max(Math.Abs(definition.Max.Value), .001)),
                    "relation" when s.Other is not null => RelationLoss(value - s.Other.Value - definition.Offset, definition),
                    "temporal" when s.Other is not null => Math.Max(0, (definition.Trend == "increasing" ? s.Other.Value - value : value - s.Other.Value) - definition.Tolerance) / Math.Max(definition.Tolerance, .001),
                    _ => s.Flag == 0 ? 1 : 0
                };
                loss = Math.Max(loss, sampleLoss);
            }
            // Capped at 1e9, then weighted ×10 for major and ×0.1 for non-established results. For
            // example, 0.2 on an established major requirement adds 2.
            rank.RequirementLoss += Math.Min(loss, 1_000_000_000) * (result.Importance == "major" ? 10 : 1) * (result.Strength == "established" ? 1 : .1);
        }
        return rank;
    }

    /// <summary>
    /// "&lt;=" penalizes a positive delta, "&gt;=" a negative delta, and any other operator the
    /// absolute delta; the excess over tolerance is divided by the tolerance.
    /// </summary>
    private static double RelationLoss(double delta, MotionRequirementCheck c) => Math.Max(0, (c.Operator == "<=" ? delta : c.Operator == ">=" ? -delta : Math.Abs(delta)) - c.Tolerance) / Math.Max(c.Tolerance, .001);

    /// <summary>
    /// Lexicographic order with a 1e-8 tie margin. An earlier field decides the result outright, so
    /// one fewer physical failure wins however large the requirement or motion loss.
    /// </summary>
    private static int Compare(AnimationReviewRank a, AnimationReviewRank b)
    {
        foreach (var pair in new[] { ((double)a.PhysicalFailures, (double)b.PhysicalFailures), ((double)a.UnknownPhysical, (double)b.UnknownPhysical), ((double)a.MajorFailures, (double)b.MajorFailures), ((double)a.UnknownRequirements, (double)b.UnknownRequirements), (a.RequirementLoss, b.RequirementLoss), (a.MotionLoss, b.MotionLoss) })
        {
            if (pair.Item1 < pair.Item2 - 1e-8) return -1;
            if (pair.Item1 > pair.Item2 + 1e-8) return 1;
        }
        return 0;
    }

    /// <summary>
    /// The candidate may add no coverage notes, and every requirement measured before must still be
    /// measured for the same id and stage.
    /// </summary>
    private static bool PreservesCoverage(AnimationReviewCandidate before, AnimationReviewCandidate after)
        => !after.Quality.CoverageNotes.Except(before.Quality.CoverageNotes, StringComparer.Ordinal).Any() && before.Requirements.Results.All(r => r.Flag is null || after.Requirements.Results.Any(n => n.RequirementId == r.RequirementId && n.Stage == r.Stage && n.Flag is not null));

    /// <summary>
    /// Against the baseline, every scenario must still exist, must not newly fail its quality gate
    /// and must add no coverage notes. Every requirement must remain present and measured, and an
    /// established pass (Flag 1) must not turn into a fail (Flag 0).
    /// </summary>
    private static bool PreservesValidation(AnimationReviewCandidate baseline, AnimationReviewCandidate candidate) => baseline.ValidationScenarios.All(before => candidate.ValidationScenarios.Any(after => after.Id == before.Id && (before.Quality.PhysicalGate == "fail" || after.Quality.PhysicalGate != "fail") && !after.Quality.CoverageNotes.Except(before.Quality.CoverageNotes, StringComparer.Ordinal).Any() && before.Requirements.Results.All(r => after.Requirements.Results.Any(n => n.RequirementId == r.RequirementId && n.Stage == r.Stage && (r.Flag is null || (n.Flag is not null && (r.Flag != 1 || n.Flag != 0 || r.Strength != "established")))))));

    /// <summary>
    /// Any fail dominates, then any unknown.
    /// </summary>
    private static string MergeGate(params string[] gates) => gates.Contains("fail") ? "fail" : gates.Contains("unknown") ? "unknown" : "pass";

    private static float Get(ElvoLinProject project, AnimationReviewParameter p)
    {
        // A bone with no pose entry reads from a fresh default rotation, and unset positions read
        // as 0.
        var b = project.Stances[p.Stance].D3.GetValueOrDefault(p.Bone) ?? new BoneRotation3D();
        return p.Channel switch { "rx" => b.Rx, "ry" => b.Ry, "rz" => b.Rz, "px" => b.Px ?? 0, "py" => b.Py ?? 0, "pz" => b.Pz ?? 0, _ => throw new ArgumentException("Unknown animation control channel.") };
    }

    private static void Set(ElvoLinProject project, AnimationReviewParameter p, float value)
    {
        // Creates the pose entry on first write. Channels are not checked here because Validate
        // already limited them to the six known names.
        if (!project.Stances[p.Stance].D3.TryGetValue(p.Bone, out var b)) project.Stances[p.Stance].D3[p.Bone] = b = new();
        switch (p.Channel) { case "rx": b.Rx = value; break; case "ry": b.Ry = value; break; case "rz": b.Rz = value; break; case "px": b.Px = value; break; case "py": b.Py = value; break; case "pz": b.Pz = value; break; }
    }

    /// <summary>
    /// Stance poses may change freely, but bones, clip count, and each clip's duration, looping,
    /// events and attack phases must match by value or identity hash; otherwise ArgumentException
    /// is thrown.
    /// </summary>
    private static void EnsureContract(ElvoLinProject baseline, ElvoLinProject candidate)
    {
        if (Identity(baseline.Bones) != Identity(candidate.Bones) || baseline.Clips.Count != candidate.Clips.Count) throw new ArgumentException("Candidates must preserve the target skeleton and clip identities.");
        foreach (var (name, clip) in baseline.Clips)
        {
            if (!candidate.Clips.TryGetValue(name, out var c) || clip.TotalDur != c.TotalDur || clip.Loop != c.Loop || Identity(clip.Events) != Identity(c.Events) || Identity(clip.AttackPhases) != Identity(c.AttackPhases)) throw new ArgumentException("Candidates must preserve durations, looping, events and gameplay attack-phase boundaries.");
        }
    }

    private static void Validate(AnimationReviewRecipe recipe)
    {
        if (recipe.PhaseDivisions is < 1 or > 16) throw new ArgumentException("Review phase divisions must be 1..16.");
        // Null and range checks run before anything dereferences the project, clip or collections
        // used below.
        if (recipe.SchemaVersion != 1 || !Label(recipe.Id) || !Label(recipe.ClipName) || recipe.Project is null || recipe.Project.Clips is null || recipe.Project.Stances is null || !recipe.Project.Clips.TryGetValue(recipe.ClipName, out var clip) || clip is null || clip.Phases is null || clip.Phases.Count is < 1 or > 256 || recipe.Requirements is null || recipe.Context is null || recipe.Context.Observations is null || recipe.Parameters is null || recipe.Parameters.Count > 16 || recipe.ValidationScenarios is null || recipe.ValidationScenarios.Count > 8 || recipe.PhaseNames is null || recipe.PhaseNames.Count > 256 || recipe.Fps is < 1 or > 120 || recipe.Cycles is < 1 or > 8 || recipe.MaxPasses is < 1 or > 3 || recipe.MaxEvaluations is < 1 or > 64 || recipe.Capture is null || recipe.ScopeLimits is null || recipe.ScopeLimits.Count > 64 || recipe.ScopeLimits.Any(s => !Label(s))) throw new ArgumentException("Invalid bounded animation-review recipe or selected clip.");
        if (recipe.InitialStance is not null && (recipe.Project.Stances is null || !Label(recipe.InitialStance) || !ProjectNameResolver.TryResolveDictionaryKey(recipe.Project.Stances, recipe.InitialStance, out _))) throw new ArgumentException("The explicit review entry stance must exist in the project.");
        if (recipe.Project.Bones?.Count is > 256 || clip.TotalDur is <= 0 or > 120 || !float.IsFinite(clip.TotalDur)) throw new ArgumentException("Animation review supports at most 256 joints and 120 seconds per clip.");
        if (recipe.Project.Stances.Any(p => p.Value is null || p.Value.D3 is null || p.Value.D3.Any(b => b.Value is null)) || recipe.Project.Clips.Any(p => p.Value is null || p.Value.Phases is null || p.Value.Events is null || p.Value.Phases.Any(phase => phase is null || !Label(phase.Stance)))) throw new ArgumentException("Animation review requires nonnull stances, pose dictionaries, clips, events and named phases.");
        // A null profile limits this to the raw bind topology and offsets.
        if (QualityGuidance.ReviewBind(recipe.Project, null).Status == "fail") throw new ArgumentException("Animation review requires valid raw bind topology and finite offsets.");
        // Bone names come from the built skeleton of a clone, and are used both for the joint
        // budget and for checking control bones.
        var names = SkeletonBuilder.BuildFromProject(Clone(recipe.Project)).Bones.Select(b => b.Name).ToHashSet(StringComparer.Ordinal);
        CheckSampleBudget(clip, recipe.Fps, recipe.Cycles, names.Count);
        var stances = clip.Phases.Select(p => p.Stance).ToHashSet(StringComparer.Ordinal);
        // Each (stance, bone, channel) may appear only once, and its stance must be one the
        // selected clip actually plays.
        if (recipe.Parameters.Any(p => p is null || !Label(p.Stance) || !Label(p.Bone) || !stances.Contains(p.Stance) || !recipe.Project.Stances.ContainsKey(p.Stance) || !names.Contains(p.Bone) || p.Channel is not "rx" and not "ry" and not "rz" and not "px" and not "py" and not "pz" || !float.IsFinite(p.Min) || !float.IsFinite(p.Max) || !float.IsFinite(p.Step) || p.Min > p.Max || p.Step <= 0 || Math.Abs(p.Min) > 100_000f || Math.Abs(p.Max) > 100_000f || p.Preferred is not null && (!float.IsFinite(p.Preferred.Value) || p.Preferred.Value < p.Min || p.Preferred.Value > p.Max)) || recipe.Parameters.Select(p => (p.Stance, p.Bone, p.Channel)).Distinct().Count() != recipe.Parameters.Count) throw new ArgumentException("Animation controls must bind selected clip stances/joints and declare finite bounds, positive steps and bounded preferred values.");
        if (recipe.ValidationScenarios.Any(s => s is null || !Label(s.Id) || !Label(s.ClipName) || !recipe.Project.Clips.ContainsKey(s.ClipName) || s.Fps is < 1 or > 120 || s.Cycles is < 1 or > 8) || recipe.ValidationScenarios.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() != recipe.ValidationScenarios.Count || recipe.PhaseNames.Any(p => !Label(p.Key) || !Label(p.Value))) throw new ArgumentException("Invalid validation scenarios or explicit authored phase labels.");
        foreach (var s in recipe.ValidationScenarios) CheckSampleBudget(recipe.Project.Clips[s.ClipName], s.Fps, s.Cycles, names.Count);
        var capture = recipe.Capture;
        if (capture.Angles is null || capture.Angles.Length is < 1 or > 8 || capture.Angles.Any(a => !float.IsFinite(a)) || capture.WarmupCycles is < 0 or > 8 || capture.RecordedCycles is < 1 or > 8 || capture.GifWidth is < 64 or > 4096 || capture.GifFps is < 1 or > 60) throw new ArgumentException("Invalid bounded animation capture recipe.");
        if (capture.ViewMode is not "spatial" and not "planar" || capture.ViewMode == "planar" && (capture.Angles.Length != 1 || MathF.Abs(capture.Angles[0]) > 180 || capture.RequireTopView)) throw new ArgumentException("Capture view mode must be spatial or planar; planar review declares one angle in -180..180 and no top/depth view.");
        // The trajectory must match the selected clip exactly, with events compared by identity
        // hash.
        var trajectory = recipe.Trajectory; if (trajectory is not null && (trajectory.Name != recipe.ClipName || trajectory.DurationSeconds != clip.TotalDur || trajectory.Loop != clip.Loop || Identity(trajectory.Events) != Identity(clip.Events))) throw new ArgumentException("Recreation trajectory must preserve the selected clip name, duration, looping and event timings.");
    }

    private static void CheckSampleBudget(ClipData clip, int fps, int cycles, int joints)
    {
        if (!float.IsFinite(clip.TotalDur) || clip.TotalDur is <= 0 or > 120 || clip.Phases.Count is < 1 or > 256) throw new ArgumentException("Validation clips must have bounded duration and phase counts.");
        // Frames are estimated as round(fps × duration) × cycles (loops only) + 1, capped at 4096,
        // then multiplied by joints. For example, 30 fps, 2 s, looping, 3 cycles and 50 joints
        // give 181 × 50 = 9050.
        double estimated = Math.Min(4096, Math.Max(1, Math.Round(fps * (double)clip.TotalDur)) * (clip.Loop ? cycles : 1) + 1) * joints;
        if (estimated > 250_000) throw new ArgumentException("Authored review exceeds 250000 joint samples; lower sampling/cycles or split the recipe before sampling.");
    }

    /// <summary>
    /// Deep copy by JSON round trip with the shared options, so only serialized members survive.
    /// </summary>
    private static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Json), Json)!;
    private static T? CloneNullable<T>(T? value) where T : class => value is null ? null : Clone(value);
    private static bool Label(string? s) => !string.IsNullOrWhiteSpace(s) && s.Length <= 256;
    /// <summary>
    /// Object keys are sorted ordinally before hashing, so property order does not change the
    /// identity while array order does.
    /// </summary>
    private static string Identity<T>(T value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Canonical(JsonSerializer.SerializeToNode(value, Json))?.ToJsonString(Json) ?? "null"))).ToLowerInvariant();
    /// <summary>
    /// Recursively rebuilds objects with sorted keys and copies arrays and leaf values, so the
    /// input node is never modified.
    /// </summary>
    private static JsonNode? Canonical(JsonNode? node) => node switch { JsonObject o => new JsonObject(o.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new KeyValuePair<string, JsonNode?>(p.Key, Canonical(p.Value)))), JsonArray a => new JsonArray(a.Select(Canonical).ToArray()), _ => node?.DeepClone() };
}
