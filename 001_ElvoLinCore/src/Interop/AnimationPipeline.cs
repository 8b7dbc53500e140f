/*
 * Replaces the stance poses of a project clip with motion sampled from a glTF animation, and
 * reports what changed. ReplaceMotionOnly first checks the current project against its rig
 * contract. It then samples the source at the end of each clip phase, writes mapped bone rotations
 * and approved translations into a reloaded copy of the project, and may lift the grounding bone
 * so the floor does not sink. Last, it checks the result against the contract again.
 * ReplaceMotionBatch chains these calls, so each plan item runs on the previous item's output.
 * AnimationProjectFingerprint hashes a project's JSON with keys sorted, so input and output states
 * get a stable identity. GroundingAnalyzer supplies the floor heights used for the lift.
 */
using ElvoLin.Core.AnimationContracts;
using ElvoLin.Core.Animation;
using ElvoLin.Core.Interop.Gltf;
using ElvoLin.Core.Math;
using ElvoLin.Core.Models;
using ElvoLin.Core.Serialization;
using ElvoLin.Core.Validation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace ElvoLin.Core.Interop;
/// <summary>Replaces the stance rotations of a clip with sampled source motion, writing translations only on approved bones.</summary>
public static class FixedTargetRetargeter
{
    /// <summary>
    /// The Reader, Graph, Map and TranslationScale options are optional: when null, each is built
    /// or derived from the source file. The call throws if the contract is broken before or after
    /// the edit, if the clip, animation or a referenced stance is missing, or if the duration or
    /// scale is not positive and finite.
    /// </summary>
    public static FixedTargetRetargetResult ReplaceMotionOnly(FixedTargetRetargetOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var preflight = AnimationRigContractValidator.Validate(options.Current, options.Contract);
        // The contract is checked before any source file is loaded. The message lists only issue
        // codes, joined by semicolons.
        if (!preflight.IsValid) throw new InvalidOperationException("Current project violates its animation contract: " + string.Join("; ", preflight.Issues.Select(issue => issue.Code)));
        if (!options.Current.Clips.TryGetValue(options.ClipName, out var clip)) throw new KeyNotFoundException($"Clip '{options.ClipName}' was not found in the current project.");

        // GltfPath is still passed to PoseImporter below even when a Reader is supplied, so both
        // should name the same source.
        var reader = options.Reader ?? GltfReader.Load(options.GltfPath);
        var graph = options.Graph ?? SkeletonGraph.Build(reader);
        var animation = ResolveAnimation(reader, options.AnimationName);
        var sourceDuration = DurationOf(reader, animation);
        if (sourceDuration <= 0 || !float.IsFinite(sourceDuration)) throw new InvalidDataException("The selected source animation has no positive finite duration.");
        var map = options.Map ?? HumanoidBoneMapResolver.Resolve(graph.Joints.Select(joint => joint.Name), options.Contract.TargetSkeleton.Select(bone => bone.Name));
        var scale = options.TranslationScale ?? ResolveTargetScale(options.Contract.TargetSkeleton, graph, map);
        if (scale <= 0 || !float.IsFinite(scale)) throw new InvalidDataException("Translation scale must be positive and finite.");
        // Every edit below goes to this reloaded project. options.Current is left unchanged, so it
        // can still be used for the input fingerprint and the old floor measure.
        var project = ElvoLinJson.Load(ElvoLinJson.Save(options.Current));
        var input = AnimationProjectFingerprint.Compute(options.Current);
        var groundBone = ResolveGroundingBone(options);
        // The old floor is measured on a separate reloaded copy with autoGround false, so the
        // analysis only reports a height and changes nothing. With no grounding bone, the floor is
        // 0 and grounding is skipped later.
        var oldFloor = groundBone is null ? 0f : GroundingAnalyzer.AnalyzeAndGround(ElvoLinJson.Load(ElvoLinJson.Save(options.Current)), options.ClipName, groundBone, false).IdleFloorY;

        // Phase fractions are normalised by their sum, so they need not add up to 1.
        var total = clip.Phases.Sum(phase => phase.Fraction);
        if (total <= 0 || !float.IsFinite(total)) throw new InvalidDataException($"Clip '{options.ClipName}' has no positive finite phase duration.");
        var mapped = new HashSet<string>(StringComparer.Ordinal);
        var unmapped = new HashSet<string>(StringComparer.Ordinal);
        var stanceTimes = new Dictionary<string, float>(StringComparer.Ordinal);
        var elapsed = 0f;
        foreach (var phase in clip.Phases)
        {
            elapsed += phase.Fraction;
            // Each phase samples the source at its end. For example, fractions 1, 1 and 2 give a
            // total of 4. With a 2 s source, the samples fall at 0.5 s, 1.0 s and 2.0 s. The clamp
            // keeps the ratio within 0..1.
            var sampleTime = System.Math.Clamp(elapsed / total, 0f, 1f) * sourceDuration;
            // A stance used by several phases is sampled only once, at the end of its first phase;
            // later phases that use it are skipped entirely.
            if (!stanceTimes.TryAdd(phase.Stance, sampleTime)) continue;
            if (!project.Stances.TryGetValue(phase.Stance, out var stance)) throw new InvalidDataException($"Clip '{options.ClipName}' references missing stance '{phase.Stance}'.");
            // The pose is sampled into a scratch stance; only its D3 rotations and its mapped and
            // unmapped bone lists are used.
            var sample = PoseImporter.SamplePose(new PoseImportOptions { GltfPath = options.GltfPath, StanceName = "__fixed_target_sample", AnimationName = reader.Document.Animations[animation].Name, TimeSeconds = sampleTime, Map = map, Current = project, MinRotationDeg = options.MinRotationDegrees, Reader = reader, Graph = graph });
            mapped.UnionWith(sample.MappedBones); unmapped.UnionWith(sample.UnmappedTargetBones);
            foreach (var bone in sample.MappedBones)
            {
                stance.D3.Remove(bone);
                // A mapped bone with no sampled value gets a default rotation. The clone copies
                // the Px, Py and Pz fields as well, which replaces any earlier translation on that
                // bone until approved translations are written below.
                var rotation = sample.Stance.D3.TryGetValue(bone, out var value) ? Clone(value) : new BoneRotation3D();
                stance.D3[bone] = rotation;
            }
            // When groundBone is null, string.Equals inside the call never matches it, so no root
            // XZ is stripped.
            ApplyApprovedTranslations(stance, graph, graph.SampleWorldPose(animation, sampleTime), options.Contract, map, scale, options.StripRootXZ, groundBone!);
        }
        var lift = 0f;
        if (options.AutoGround && groundBone is not null)
        {
            var candidate = ElvoLinJson.Load(ElvoLinJson.Save(project));
            var newFloor = GroundingAnalyzer.AnalyzeAndGround(candidate, options.ClipName, groundBone, false).IdleFloorY;
            // The lift only raises the pose, never lowers it. For example, an old floor of 0.00
            // and a new floor of -0.05 give a lift of 0.05 on the Py of the grounding bone.
            lift = MathF.Max(0, oldFloor - newFloor);
            if (lift > 0.0001f)
                foreach (var stanceName in stanceTimes.Keys)
                {
                    var stance = project.Stances[stanceName];
                    if (!stance.D3.TryGetValue(groundBone!, out var rotation)) { rotation = new BoneRotation3D(); stance.D3[groundBone!] = rotation; }
                    rotation.Py = (rotation.Py ?? 0) + lift;
                }
        }
        // The 2D projections are refreshed from the edited D3 data before the final contract
        // check, so that check sees both views.
        StanceD2Projection.Refresh(project);
        var postflight = AnimationRigContractValidator.Validate(project, options.Contract);
        if (!postflight.IsValid) throw new InvalidOperationException("Retargeted project violates its animation contract: " + string.Join("; ", postflight.Issues.Select(issue => issue.Code)));
        return new FixedTargetRetargetResult
        {
            Project = project,
            InputFingerprint = input,
            OutputFingerprint = AnimationProjectFingerprint.Compute(project),
            Report = new FixedTargetRetargetReport
            {
                ClipName = options.ClipName,
                SourceAnimation = reader.Document.Animations[animation].Name ?? options.AnimationName ?? animation.ToString(),
                SourceDurationSeconds = sourceDuration,
                TranslationScale = scale,
                GroundLift = lift,
                MappedBones = mapped.Order(StringComparer.Ordinal).ToList(),
                UnmappedTargetBones = unmapped.Order(StringComparer.Ordinal).ToList(),
                StanceSampleTimes = stanceTimes
            }
        };
    }

    /// <summary>
    /// Clip names must be unique and the plan must not be empty. Each item runs on the project
    /// returned by the item before it, so a later clip sees earlier edits to shared stances. Any
    /// failing item throws, and no partial project is returned.
    /// </summary>
    public static FixedTargetBatchResult ReplaceMotionBatch(FixedTargetRetargetOptions template, IReadOnlyList<FixedTargetRetargetPlanItem> plan)
    {
        ArgumentNullException.ThrowIfNull(template); ArgumentNullException.ThrowIfNull(plan);
        if (plan.Count == 0) throw new InvalidDataException("A retarget plan must name at least one clip.");
        if (plan.GroupBy(item => item.ClipName, StringComparer.Ordinal).FirstOrDefault(group => group.Count() > 1) is { } duplicate)
            throw new InvalidDataException($"Clip '{duplicate.Key}' appears more than once in the retarget plan.");
        // Parsed sources are cached by path with case ignored, so items that share a file load it
        // only once.
        var sources = new Dictionary<string, (GltfReader Reader, SkeletonGraph Graph)>(StringComparer.OrdinalIgnoreCase);
        var input = AnimationProjectFingerprint.Compute(template.Current);
        var current = template.Current;
        var reports = new List<FixedTargetRetargetReport>(plan.Count);
        foreach (var item in plan)
        {
            if (!sources.TryGetValue(item.GltfPath, out var source)) { var reader = GltfReader.Load(item.GltfPath); source = (reader, SkeletonGraph.Build(reader)); sources[item.GltfPath] = source; }
            // Only shared settings come from the template. The path, reader, graph, clip and
            // animation come from each plan item.
            var result = ReplaceMotionOnly(new FixedTargetRetargetOptions { GltfPath = item.GltfPath, Current = current, Contract = template.Contract, ClipName = item.ClipName, AnimationName = item.AnimationName, Map = template.Map, TranslationScale = template.TranslationScale, StripRootXZ = template.StripRootXZ, AutoGround = template.AutoGround, GroundingBoneName = template.GroundingBoneName, MinRotationDegrees = template.MinRotationDegrees, Reader = source.Reader, Graph = source.Graph });
            current = result.Project; reports.Add(result.Report);
        }
        return new FixedTargetBatchResult { Project = current, Reports = reports, InputFingerprint = input, OutputFingerprint = AnimationProjectFingerprint.Compute(current) };
    }

    /// <summary>
    /// For each approved translation bone, the bone's displacement from rest is taken relative to
    /// its parent's displacement. For example, if the bone rises 0.3 and its parent rises 0.2, the
    /// local value is 0.1. This value is then rotated by the map's forward fix and scaled. Bones
    /// with no matching source joint are skipped and keep their existing values.
    /// </summary>
    private static void ApplyApprovedTranslations(StanceData stance, SkeletonGraph graph, (Quaternion Rotation, Vec3 Position)[] posed, AnimationRigContract contract, BoneMapConfig map, float scale, bool stripRootXZ, string rootBone)
    {
        foreach (var bone in contract.AllowedTranslationBones)
        {
            var source = map.ByName.TryGetValue(bone, out var mapped) ? mapped : bone;
            var index = graph.FindJoint(source); if (index is null) continue; var joint = graph.Joints[index.Value];
            var local = posed[index.Value].Position - joint.RestWorldPosition;
            if (joint.ParentIndex >= 0) { var parent = graph.Joints[joint.ParentIndex]; local -= posed[joint.ParentIndex].Position - parent.RestWorldPosition; }
            local = map.ForwardFix().Rotate(local) * scale;
            // With stripping on, the root keeps only its vertical motion, so the clip stays in
            // place horizontally.
            if (stripRootXZ && string.Equals(bone, rootBone, StringComparison.Ordinal)) local = new Vec3(0, local.Y, 0);
            if (!stance.D3.TryGetValue(bone, out var rotation)) { rotation = new BoneRotation3D(); stance.D3[bone] = rotation; }
            rotation.Px = Round(local.X); rotation.Py = Round(local.Y); rotation.Pz = Round(local.Z);
        }
    }

    /// <summary>
    /// Returns the median ratio of target to source lengths over parent and child pairs found on
    /// both skeletons. For example, ratios of 0.9, 1.0, 1.2 and 1.4 give (1.0 + 1.2) / 2 = 1.1.
    /// With no usable pair, the scale is 1. ToDictionary throws on duplicate target bone names.
    /// </summary>
    public static float ResolveTargetScale(IReadOnlyList<BoneDefinition> target, SkeletonGraph source, BoneMapConfig map)
    {
        var targetNames = target.ToDictionary(bone => bone.Name, StringComparer.Ordinal); var ratios = new List<float>();
        foreach (var bone in target)
        {
            // Root bones, and bones whose parent is not in the target list, have no length to
            // compare and are skipped.
            if (bone.Parent is null || !targetNames.ContainsKey(bone.Parent)) continue;
            var child = map.ByName.TryGetValue(bone.Name, out var childValue) ? childValue : bone.Name; var parent = map.ByName.TryGetValue(bone.Parent, out var parentValue) ? parentValue : bone.Parent;
            var sourceChild = source.FindJoint(child); var sourceParent = source.FindJoint(parent); if (!sourceChild.HasValue || !sourceParent.HasValue) continue;
            var sourceLength = (source.Joints[sourceChild.Value].RestWorldPosition - source.Joints[sourceParent.Value].RestWorldPosition).Length();
            // The target length comes from the bone's Offset vector; missing components count as
            // 0.
            var targetLength = new Vec3(bone.Offset.ElementAtOrDefault(0), bone.Offset.ElementAtOrDefault(1), bone.Offset.ElementAtOrDefault(2)).Length();
            // Near-zero lengths are left out, which avoids a division by zero and extreme ratios.
            if (sourceLength > 0.00001f && targetLength > 0.00001f) ratios.Add(targetLength / sourceLength);
        }
        if (ratios.Count == 0) return 1; ratios.Sort(); var middle = ratios.Count / 2;
        return ratios.Count % 2 == 1 ? ratios[middle] : (ratios[middle - 1] + ratios[middle]) * .5f;
    }

    private static string? ResolveGroundingBone(FixedTargetRetargetOptions options)
    {
        // An explicit grounding bone must be an approved translation channel. Without one, the
        // first listed name found among approved bones is used. Null turns off grounding and the
        // old floor measure.
        if (options.GroundingBoneName is not null)
        {
            if (!options.Contract.AllowedTranslationBones.Contains(options.GroundingBoneName))
                throw new InvalidOperationException($"Grounding bone '{options.GroundingBoneName}' is not an approved translation channel.");
            return options.GroundingBoneName;
        }
        return new[] { "origin", "root", "hips", "hip" }.FirstOrDefault(options.Contract.AllowedTranslationBones.Contains);
    }
    /// <summary>
    /// A null name selects the first animation. Otherwise the first name that matches, ignoring
    /// case, wins.
    /// </summary>
    private static int ResolveAnimation(GltfReader reader, string? name)
    {
        if (reader.Document.Animations is null || reader.Document.Animations.Count == 0) throw new InvalidDataException("The source glTF has no animations.");
        if (name is null) return 0;
        for (var index = 0; index < reader.Document.Animations.Count; index++) if (string.Equals(reader.Document.Animations[index].Name, name, StringComparison.OrdinalIgnoreCase)) return index;
        throw new KeyNotFoundException($"Animation '{name}' was not found in the source glTF.");
    }
    /// <summary>
    /// The duration is the largest last input time over all samplers, since glTF input times rise.
    /// It is 0 when no sampler has inputs.
    /// </summary>
    public static float DurationOf(GltfReader reader, int animationIndex)
    {
        var duration = 0f;
        foreach (var sampler in reader.Document.Animations![animationIndex].Samplers)
        {
            var inputs = reader.ReadFloats(sampler.Input); if (inputs.Length > 0) duration = MathF.Max(duration, inputs[^1]);
        }
        return duration;
    }
    /// <summary>
    /// All six fields are copied, so the stance does not hold the sample's object.
    /// </summary>
    private static BoneRotation3D Clone(BoneRotation3D value) => new() { Rx = value.Rx, Ry = value.Ry, Rz = value.Rz, Px = value.Px, Py = value.Py, Pz = value.Pz };
    private static float Round(float value) => MathF.Round(value, 5);
}

/// <summary>Computes canonical project identities without depending on environment pointer/float ToString behavior.</summary>
public static class AnimationProjectFingerprint
{
    /// <summary>
    /// The project is saved, parsed, and written again with object keys in ordinal order, so the
    /// key order of the saved JSON does not affect the SHA-256 hash; array order still does. The
    /// result is lowercase hex.
    /// </summary>
    public static string Compute(ElvoLinProject project)
    {
        var document = JsonNode.Parse(ElvoLinJson.Save(project))!; using var stream = new MemoryStream(); using (var writer = new Utf8JsonWriter(stream)) WriteCanonical(document, writer);
        return Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }
    private static void WriteCanonical(JsonNode? node, Utf8JsonWriter writer)
    {
        switch (node)
        {
            case JsonObject obj:
                writer.WriteStartObject(); foreach (var pair in obj.OrderBy(p => p.Key, StringComparer.Ordinal)) { writer.WritePropertyName(pair.Key); WriteCanonical(pair.Value, writer); } writer.WriteEndObject(); break;
            case JsonArray array: writer.WriteStartArray(); foreach (var child in array) WriteCanonical(child, writer); writer.WriteEndArray(); break;
            case null: writer.WriteNullValue(); break;
            default:
                // System.Text.Json preserves a distinct -0.0 number token. Treating it as zero gives
                // bit-for-bit equal retargeted values a stable identity and avoids an unnecessary dirty
                // state while still encoding every other numeric difference exactly.
                var value = node.AsValue().GetValue<JsonElement>();
                if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && number == 0) writer.WriteNumberValue(0);
                else value.WriteTo(writer);
                break;
        }
    }
}
/// <summary>Computes the minimum world height, excluding the origin bone, for the idle clip and all other animation clips.</summary>
public static class GroundingAnalyzer
{
    public const int SampleFps = 24;
    private const float LiftEpsilon = 0.0001f;

    /// <summary>
    /// Every clip is sampled at 24 fps, and its lowest bone height is kept, leaving out the origin
    /// bone, matched ignoring case. A clip that throws ArgumentException or KeyNotFoundException is
    /// skipped with a warning; other exceptions propagate. The floor comes from the idle clip, else
    /// from the lowest other clip, else from the bind pose.
    /// </summary>
    public static GroundingReport AnalyzeAndGround(ElvoLinProject project, string idleClipName, string rootBoneName, bool autoGround, ICollection<string>? warnings = null, string? originBoneName = "origin")
    {
        ArgumentNullException.ThrowIfNull(project);
        var minima = new Dictionary<string, float>(StringComparer.Ordinal);
        foreach (var clipName in project.Clips.Keys.ToList())
        {
            try { minima[clipName] = MinWorldY(ClipSampler.Sample(project, clipName, SampleFps, 1), originBoneName); }
            catch (Exception reason) when (reason is ArgumentException or KeyNotFoundException)
            { warnings?.Add($"grounding: clip '{clipName}' could not be sampled ({reason.Message})."); }
        }
        float idle;
        if (minima.TryGetValue(idleClipName, out var found)) idle = found;
        else if (minima.Count > 0) { idle = minima.Values.Min(); warnings?.Add($"grounding: no '{idleClipName}' clip — the floor was taken from the lowest of the other clips."); }
        else { idle = BindPoseMinY(project, originBoneName); warnings?.Add("grounding: no samplable clips — the floor was taken from the bind pose."); }

        // The suggested render offset is the negated floor, which places the floor at height zero.
        var report = new GroundingReport { IdleFloorY = idle, SuggestedRenderGroundOffset = -idle };
        var stanceLift = new Dictionary<string, float>(StringComparer.Ordinal);
        var clipLift = new Dictionary<string, float>(StringComparer.Ordinal);
        foreach (var (name, minimum) in minima.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // Only clips lower than the floor are lifted. For example, a floor of -0.02 and a clip
            // minimum of -0.10 give a lift of 0.08. Lifts up to 0.0001 count as 0.
            var lift = idle - minimum;
            if (!autoGround || lift <= LiftEpsilon) { clipLift[name] = 0f; continue; }
            clipLift[name] = lift;
            foreach (var phase in project.Clips[name].Phases)
                if (!string.IsNullOrWhiteSpace(phase.Stance)) stanceLift[phase.Stance] = stanceLift.TryGetValue(phase.Stance, out var existing) ? MathF.Max(existing, lift) : lift;
        }
        foreach (var (stanceName, lift) in stanceLift)
            if (project.Stances.TryGetValue(stanceName, out var stance) && stance is not null)
            {
                // A missing root entry is created so the lift always has somewhere to go.
                if (!stance.D3.TryGetValue(rootBoneName, out var rotation) || rotation is null) { rotation = new BoneRotation3D(); stance.D3[rootBoneName] = rotation; }
                rotation.Py = (rotation.Py ?? 0) + lift;
                report.AutoGroundApplied = true;
            }
        // Report entries follow ordinal clip order; clips that failed to sample do not appear.
        foreach (var (name, minimum) in minima.OrderBy(p => p.Key, StringComparer.Ordinal))
            report.Clips.Add(new GroundingReportEntry { Clip = name, MinWorldY = minimum, LiftApplied = clipLift.TryGetValue(name, out var lift) ? lift : 0f });
        return report;
    }

    /// <summary>
    /// Returns 0 when no bone was counted, for example when the sampled clip has no frames.
    /// </summary>
    private static float MinWorldY(SampledClip sampled, string? excludedBone)
    {
        var minimum = float.PositiveInfinity;
        foreach (var frame in sampled.Frames) foreach (var bone in frame.Bones)
            if (excludedBone is null || !bone.Name.Equals(excludedBone, StringComparison.OrdinalIgnoreCase)) minimum = MathF.Min(minimum, bone.WorldPosition.Y);
        return float.IsPositiveInfinity(minimum) ? 0f : minimum;
    }

    /// <summary>
    /// Heights are summed from Offset[1] along each parent chain and cached per bone. A parent
    /// missing from the list ends the chain. When bone names repeat, the last definition wins.
    /// </summary>
    private static float BindPoseMinY(ElvoLinProject project, string? excludedBone)
    {
        if (project.Bones is null || project.Bones.Count == 0) return 0f;
        var byName = new Dictionary<string, BoneDefinition>(StringComparer.Ordinal);
        foreach (var bone in project.Bones) byName[bone.Name] = bone;
        var worldY = new Dictionary<string, float>(StringComparer.Ordinal);
        float Resolve(string name, int depth)
        {
            if (worldY.TryGetValue(name, out var cached)) return cached;
            var bone = byName[name];
            // The depth limit stops the recursion after as many steps as there are bones, so a
            // parent cycle still ends; ancestors past that limit count as 0.
            var result = (depth < byName.Count && bone.Parent is not null && byName.ContainsKey(bone.Parent) ? Resolve(bone.Parent, depth + 1) : 0f) + (bone.Offset.Length > 1 ? bone.Offset[1] : 0f);
            worldY[name] = result;
            return result;
        }
        var minimum = float.PositiveInfinity;
        foreach (var bone in project.Bones)
        {
            var y = Resolve(bone.Name, 0);
            if (excludedBone is null || !bone.Name.Equals(excludedBone, StringComparison.OrdinalIgnoreCase)) minimum = MathF.Min(minimum, y);
        }
        return float.IsPositiveInfinity(minimum) ? 0f : minimum;
    }
}
