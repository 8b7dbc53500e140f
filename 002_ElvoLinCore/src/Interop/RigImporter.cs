using ElvoLin.Core.Interop.Gltf;
using ElvoLin.Core.Math;
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Interop;

/// <summary>
/// Builds a ElvoLin rig + clips out of a rigged GLB and its animation GLBs.
///
/// <list type="number">
/// <item>resolve the target bone set — explicit chain entries, explicit leg entries, structural classifier hits, and any
///       synthesized utility bones;</item>
/// <item>derive each chain bone's parent by walking the ORIGINAL skeleton upward until a joint claims another target;
///       the first bone with no mapped ancestor hangs under the synthesized origin, any further ones under that bone —
///       so a map that omits intermediate bones still yields a connected rig instead of a forest;</item>
/// <item>for every clip: one composed world pose per target per sampled frame, from which the parent-local rotations
///       and position deltas drop out directly; each dense clip then goes through the keyframe reducer.</item>
/// </list>
/// The per-bone frame fix from <see cref="BoneMapConfig.ForwardAxis"/> is folded into every rotation and position, and
/// <see cref="RigImportOptions.Scale"/> multiplies every position on the way out.
/// </summary>
public static class RigImporter
{
    /// <summary>
    /// A bone of the output rig, with its source joint link and the rest data the delta solve
    /// measures against.
    /// </summary>
    private sealed class TargetBone
    {
        public required string Name { get; init; }

        /// <summary>Original-skeleton joint this bone samples, or -1 for the synthesized origin root and utility bones.</summary>
        public int SourceJoint { get; set; } = -1;
        public string? SourceJointName { get; set; }

        /// <summary>Parent target name; null for the origin root.</summary>
        public string? Parent { get; set; }

        /// <summary>Attachment offset from the parent's rest position (scaled).</summary>
        public Vec3 Offset { get; set; }

        /// <summary>Rest-pose world position after the frame fix and scale — the basis the delta solve measures from.</summary>
        public Vec3 RestWorld { get; set; }
        public BoneMapOrigin Origin { get; set; }

        /// <summary>Leg entries are position-driven with a zero rotation.</summary>
        public bool IsLeg { get; set; }
        public bool IsRoot { get; set; }

        /// <summary>The synthesized origin and utility bones are not animated.</summary>
        public bool Animated => SourceJoint >= 0;
    }

    /// <summary>
    /// The output rig while it is assembled. Bones and Definitions end up in the same depth-first
    /// order.
    /// </summary>
    private sealed class TargetRig
    {
        public List<TargetBone> Bones { get; } = new();
        public Dictionary<string, TargetBone> ByName { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<BoneDefinition> Definitions { get; } = new();
        public string OriginName { get; set; } = "origin";

        /// <summary>The single mapped bone the synthesized origin anchors to.</summary>
        public string RootBoneName { get; set; } = string.Empty;
    }

    /// <summary>One animation we are willing to resolve, from either file layout.</summary>
    private sealed class SourceAnimation
    {
        public required string Key { get; init; }
        public required SkeletonGraph Graph { get; init; }
        public required int AnimationIndex { get; init; }
        public required float Duration { get; init; }
        public required string Origin { get; init; }
    }

    /// <summary>
    /// Position delta above which a bone that is neither leg nor root keeps its position channel. Below this the channel
    /// is noise and the bone stays rotation-only.
    /// </summary>
    public const float PositionChannelThresholdM = 0.005f;

    /// <summary>Rest-pose disagreement between the rigged model and an animation file now worth a warning.</summary>
    private const float RestMismatchWarnM = 0.010f;

    /// <summary>Fraction of the clip the pose holds for under <c>holdEnd</c>.</summary>
    private const float HoldEndFraction = 0.10f;

    /// <summary>Bake a rigged GLB plus its animation GLBs into a v2 project.</summary>
    public static RigImportResult Import(RigImportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var map = options.Map ?? new BoneMapConfig();
        // An absent mode defaults to collapse, and matching ignores case and surrounding
        // whitespace.
        var mode = (options.Mode ?? map.Mode ?? "collapse").Trim().ToLowerInvariant();
        if (mode != "collapse")
        {
            throw new NotSupportedException(
                $"Bone-map mode '{mode}' is not implemented. Only 'collapse' exists today (1:1 chain tables are the Track-C seam).");
        }

        var clipMap = options.ClipMap;
        // Precedence is the command option, then the clip map, then 30 fps.
        var fps = options.Fps ?? clipMap?.Fps ?? 30;
        var reduction = clipMap?.Reduction ?? new ClipReductionSettings();
        var eulerOut = (options.EulerOut ?? "xyz").Trim().ToLowerInvariant();
        // Only these two spellings are accepted, after trimming and lower-casing.
        if (eulerOut is not ("xyz" or "legacy-zyx"))
        {
            throw new InvalidDataException($"Unknown eulerOut '{options.EulerOut}'. Expected xyz|legacy-zyx.");
        }

        var riggedGraph = SkeletonGraph.Build(GltfReader.Load(options.RiggedGltfPath));
        var report = new RigImportReport
        {
            RiggedModel = Path.GetFullPath(options.RiggedGltfPath),
            Mode = mode,
            ForwardAxis = map.ForwardAxis,
            Scale = options.Scale,
            Fps = fps,
            EulerOut = eulerOut,
            SourceJointCount = riggedGraph.Joints.Count,
        };

        var rig = BuildRig(riggedGraph, map, options, report);
        report.BoneCount = rig.Definitions.Count;

        var project = new ElvoLinProject { FormatVersion = 2, Bones = rig.Definitions };
        project.Stances[options.RestStanceName] = BuildRestStance(rig);

        ImportClips(project, rig, riggedGraph, map, options, clipMap, fps, reduction, report);

        // Grounding may change the imported clips and stances, so it must see the complete clip
        // set.
        report.Grounding = GroundingAnalyzer.AnalyzeAndGround(
            project, options.IdleClipName, rig.RootBoneName, options.AutoGround, report.Warnings, rig.OriginName);

        // Convert last, after grounding has measured the imported clips.
        if (eulerOut == "legacy-zyx")
        {
            LegacyEulerCompat.ConvertProjectCurrentToLegacy(project);
        }

        return new RigImportResult { Project = project, Report = report };
    }

    // ───────────────────────── rig resolution ─────────────────────────

    private static TargetRig BuildRig(SkeletonGraph graph, BoneMapConfig map, RigImportOptions options, RigImportReport report)
    {
        // Positions are rotated by the forward fix first and only then scaled, the same order used
        // everywhere below.
        var forwardFix = map.ForwardFix();
        var scale = options.Scale;

        // 1. Explicitly dropped source joints; recorded once, consumed by chain-walking and the unmapped scan.
        var dropped = new HashSet<int>();
        for (var j = 0; j < graph.Joints.Count; j++)
        {
            if (map.IsDropped(graph.Joints[j].Name))
            {
                dropped.Add(j);
                report.DroppedSourceJoints.Add(graph.Joints[j].Name);
            }
        }

        // 2. Resolve every "our bone" → source joint. Explicit chain map first, then the leg map, then the classifier's
        //    hits for whatever is still missing.
        var chainTargets = new Dictionary<string, (int Joint, BoneMapOrigin Origin)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (target, sourceName) in map.ByName)
        {
            var joint = graph.FindJoint(sourceName);
            if (joint is null)
            {
                report.Warnings.Add($"byName: '{target}' -> '{sourceName}' — no such source joint; skipped.");
                continue;
            }

            chainTargets[target] = (joint.Value, BoneMapOrigin.ByName);
        }

        var explicitLegs = new Dictionary<string, (int Joint, string? Parent, BoneMapOrigin Origin)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (target, leg) in map.LegPositionBones)
        {
            if (leg is null || string.IsNullOrWhiteSpace(leg.SourceJoint))
            {
                report.Warnings.Add($"legPositionBones: '{target}' has no sourceJoint; skipped.");
                continue;
            }

            var joint = graph.FindJoint(leg.SourceJoint);
            if (joint is null)
            {
                report.Warnings.Add($"legPositionBones: '{target}' -> '{leg.SourceJoint}' — no such source joint; " +
                                    $"left to the structural classifier.");
                continue;
            }

            explicitLegs[target] = (joint.Value, leg.Parent, BoneMapOrigin.LegMap);
        }

        if (map.Structural.Enabled)
        {
            report.StructuralClassifierUsed = true;
            // These are the target names already resolved by explicit entries. Classifier hits
            // below overwrite a chainTargets entry with the same target name.
            var alreadyMapped = chainTargets.Keys.Concat(explicitLegs.Keys).ToList();
            var classification = StructuralClassifier.Classify(graph, map, alreadyMapped);
            report.ClassifierNotes.AddRange(classification.Notes);

            foreach (var (target, jointIndex) in classification.ByTarget)
            {
                chainTargets[target] = (jointIndex, BoneMapOrigin.Classifier);
            }

            foreach (var (target, leg) in classification.Legs)
            {
                // Classifier legs whose joint name no longer resolves are dropped without a
                // warning.
                var joint = graph.FindJoint(leg.SourceJoint);
                if (joint is not null)
                {
                    explicitLegs[target] = (joint.Value, leg.Parent, BoneMapOrigin.Classifier);
                }
            }
        }

        // Leg entries alone are not enough, because chain bones are what the root and origin hang
        // from.
        if (chainTargets.Count == 0)
        {
            throw new InvalidDataException(
                "Nothing mapped: the bone map matched no source joints and the structural classifier is disabled or " +
                "found nothing. Check the joint names in the import report.");
        }

        var rig = new TargetRig { OriginName = options.OriginBoneName };
        var jointToTarget = new Dictionary<int, string>();
        foreach (var (name, mapping) in chainTargets)
        {
            // TryAdd lets only one target name claim a joint. Any other name mapped to the same
            // joint can never be found as an ancestor during the walk below.
            jointToTarget.TryAdd(mapping.Joint, name);
        }

        // 3. Derive each chain bone's parent by walking the ORIGINAL skeleton upward until a joint claims a target
        //    (or terminates). Works for a full map and for a sparse one: skipped ancestors collapse automatically.
        var unanchored = new List<string>();
        var parentOf = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, mapping) in chainTargets)
        {
            string? parent = null;
            var index = graph.Joints[mapping.Joint].ParentIndex;
            while (index >= 0)
            {
                // Dropped joints are walked through rather than claimed, and the name check keeps
                // a bone from becoming its own parent.
                if (!dropped.Contains(index) && jointToTarget.TryGetValue(index, out var ancestor)
                    && !string.Equals(ancestor, name, StringComparison.OrdinalIgnoreCase))
                {
                    parent = ancestor;
                    break;
                }

                index = graph.Joints[index].ParentIndex;
            }

            parentOf[name] = parent;
            if (parent is null)
            {
                unanchored.Add(name);
            }
        }

        // Bones with no mapped ancestor: the one on the lowest source joint becomes the root bone under the origin; any
        // further ones become ordinary children of it rather than forming a forest.
        unanchored.Sort((a, b) => chainTargets[a].Joint.CompareTo(chainTargets[b].Joint));
        rig.RootBoneName = unanchored[0];
        for (var i = 1; i < unanchored.Count; i++)
        {
            parentOf[unanchored[i]] = rig.RootBoneName;
            report.Warnings.Add($"'{unanchored[i]}' has no mapped ancestor — parented to the root bone " +
                                $"'{rig.RootBoneName}' so it stays attached to the body.");
        }

        // 4. Materialize: origin root → chain bones (ordered by depth so parents always precede children) → legs → utilities.
        var originBone = new TargetBone
        {
            Name = rig.OriginName,
            Parent = null,
            Offset = Vec3.Zero,
            RestWorld = Vec3.Zero,
            Origin = BoneMapOrigin.Synthesized,
        };
        Add(rig, originBone);

        // Depth ordering guarantees the parent is already in ByName when the Offset below reads
        // its RestWorld. The origin was added first for depth-0 bones.
        foreach (var name in OrderByDepth(chainTargets.Keys, parentOf))
        {
            var mapping = chainTargets[name];
            var joint = graph.Joints[mapping.Joint];
            var target = new TargetBone
            {
                Name = name,
                SourceJoint = mapping.Joint,
                SourceJointName = joint.Name,
                Parent = parentOf[name] ?? rig.OriginName,
                Origin = mapping.Origin,
                IsRoot = string.Equals(name, rig.RootBoneName, StringComparison.OrdinalIgnoreCase),
            };
            // Rest positions are taken in the fixed frame and then scaled, matching the delta
            // solve.
            target.RestWorld = forwardFix.Rotate(joint.RestWorldPosition) * scale;
            target.Offset = target.RestWorld - rig.ByName[target.Parent].RestWorld;
            Add(rig, target);
        }

        // Legs are materialized after all chain bones so that a chain parent already exists. A leg
        // whose parent is unknown falls back to the root bone.
        foreach (var (name, leg) in explicitLegs)
        {
            var parent = leg.Parent ?? rig.RootBoneName;
            if (!rig.ByName.ContainsKey(parent))
            {
                report.Warnings.Add($"legPositionBones: '{name}' wants parent '{parent}', which is not a mapped bone; " +
                                    $"re-parented to '{rig.RootBoneName}'.");
                parent = rig.RootBoneName;
            }

            if (rig.ByName.ContainsKey(name))
            {
                report.Warnings.Add($"legPositionBones: '{name}' is already a chain bone; leg entry ignored.");
                continue;
            }

            var target = new TargetBone
            {
                Name = name,
                SourceJoint = leg.Joint,
                SourceJointName = graph.Joints[leg.Joint].Name,
                Parent = parent,
                Origin = leg.Origin,
                IsLeg = true,
            };
            target.RestWorld = forwardFix.Rotate(graph.Joints[leg.Joint].RestWorldPosition) * scale;
            target.Offset = target.RestWorld - rig.ByName[parent].RestWorld;
            Add(rig, target);
        }

        // 5. Synthesized utility bones: fixed offsets under an already mapped parent, never animated.
        foreach (var (name, synthesized) in map.Synthesize)
        {
            // Names already taken by the origin or by a mapped bone win over a synthesize entry.
            if (string.Equals(name, rig.OriginName, StringComparison.OrdinalIgnoreCase) || rig.ByName.ContainsKey(name))
            {
                continue;
            }

            var parent = synthesized?.Parent;
            if (string.IsNullOrWhiteSpace(parent))
            {
                parent = rig.OriginName;
            }

            if (!rig.ByName.TryGetValue(parent, out var parentBone))
            {
                report.Warnings.Add($"synthesize: '{name}' wants parent '{parent}', which was not mapped; skipped.");
                continue;
            }

            var (dx, dy, dz) = synthesized!.Resolve();
            var target = new TargetBone
            {
                Name = name,
                Parent = parent,
                Offset = new Vec3(dx, dy, dz),
                Origin = BoneMapOrigin.Synthesized,
            };
            target.RestWorld = parentBone.RestWorld + target.Offset;
            Add(rig, target);
        }

        // 6. Order depth-first so parents always precede children, then freeze into the definition list the project carries.
        OrderBonesDepthFirst(rig);

        // 7. Report and residual scan.
        var mappedJoints = new HashSet<int>(rig.Bones.Where(b => b.Animated).Select(b => b.SourceJoint));
        // Dropped joints are excluded, so this list holds only joints that nothing claimed.
        for (var j = 0; j < graph.Joints.Count; j++)
        {
            if (!mappedJoints.Contains(j) && !dropped.Contains(j))
            {
                report.UnmappedSourceJoints.Add(graph.Joints[j].Name);
            }
        }

        foreach (var bone in rig.Bones)
        {
            report.BoneMap.Add(new BoneMapReportEntry
            {
                Target = bone.Name,
                Source = bone.SourceJointName,
                Parent = bone.Parent,
                Origin = bone.Origin.ToString().ToLowerInvariant(),
                Offset = new[] { bone.Offset.X, bone.Offset.Y, bone.Offset.Z },
                PositionDriven = bone.IsLeg || bone.IsRoot,
            });
        }

        return rig;
    }

    private static void Add(TargetRig rig, TargetBone bone)
    {
        rig.Bones.Add(bone);
        // ByName is case-insensitive, so a later bone that differs only in case replaces the
        // lookup entry but not the list entry.
        rig.ByName[bone.Name] = bone;
    }

    private static IEnumerable<string> OrderByDepth(IEnumerable<string> targets, Dictionary<string, string?> parentOf)
    {
        static int Depth(string name, Dictionary<string, string?> parentOf)
        {
            var depth = 0;
            string? cursor = name;
            var guard = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The guard set stops the walk if parentOf ever contains a cycle, so Depth always
            // terminates.
            while (cursor is not null && parentOf.TryGetValue(cursor, out var parent) && parent is not null && guard.Add(cursor))
            {
                depth++;
                cursor = parent;
            }

            return depth;
        }

        // The ordinal name tiebreak keeps the bone order stable from run to run for maps with the
        // same depths.
        return targets.OrderBy(name => Depth(name, parentOf)).ThenBy(name => name, StringComparer.Ordinal);
    }

    private static void OrderBonesDepthFirst(TargetRig rig)
    {
        var ordered = new List<TargetBone>(rig.Bones.Count);
        var childrenOf = new Dictionary<string, List<TargetBone>>(StringComparer.OrdinalIgnoreCase);
        foreach (var bone in rig.Bones)
        {
            if (bone.Parent is not null)
            {
                if (!childrenOf.TryGetValue(bone.Parent, out var children))
                {
                    children = new List<TargetBone>();
                    childrenOf[bone.Parent] = children;
                }

                children.Add(bone);
            }
        }

        void Visit(TargetBone bone)
        {
            ordered.Add(bone);
            if (childrenOf.TryGetValue(bone.Name, out var children))
            {
                foreach (var child in children)
                {
                    Visit(child);
                }
            }
        }

        // Only the origin is created with a null Parent, because chain bones fall back to the
        // origin name and legs and utilities always get a parent. So this normally visits a single
        // root.
        foreach (var root in rig.Bones.Where(b => b.Parent is null))
        {
            Visit(root);
        }

        // Anything left over (a malformed map) is appended rather than dropped, so the author sees the problem in-file.
        foreach (var leftover in rig.Bones.Where(b => !ordered.Contains(b)))
        {
            ordered.Add(leftover);
        }

        rig.Bones.Clear();
        rig.Bones.AddRange(ordered);
        // Definitions are rebuilt from the depth-first list, so the project's bone order matches
        // rig.Bones and parents precede children.
        rig.Definitions.Clear();
        foreach (var bone in ordered)
        {
            rig.Definitions.Add(new BoneDefinition
            {
                Name = bone.Name,
                Parent = bone.Parent,
                Offset = new[] { bone.Offset.X, bone.Offset.Y, bone.Offset.Z },
            });
        }
    }

    /// <summary>Default stance: every animated bone zeroed, so the "pose" is the model. Leg bones are position-only, so zero is also right.</summary>
    private static StanceData BuildRestStance(TargetRig rig)
    {
        var stance = new StanceData();
        // Only animated bones get an entry; the origin and utility bones have no channels.
        foreach (var bone in rig.Bones.Where(b => b.Animated))
        {
            stance.D3[bone.Name] = new BoneRotation3D();
        }

        return stance;
    }

    // ───────────────────────── clips ─────────────────────────

    private static void ImportClips(
        ElvoLinProject project,
        TargetRig rig,
        SkeletonGraph riggedGraph,
        BoneMapConfig map,
        RigImportOptions options,
        ClipMapConfig? clipMap,
        int fps,
        ClipReductionSettings reduction,
        RigImportReport report)
    {
        var readers = new Dictionary<string, SkeletonGraph>(StringComparer.OrdinalIgnoreCase);
        var requested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A clip map replaces the default plan entirely; embedded animations it does not list are
        // not imported.
        var plan = clipMap is null ? DefaultPlan(options, riggedGraph) : clipMap.Clips.Select(pair => (pair.Key, pair.Value)).ToList();

        var produced = new Dictionary<string, ReducedClip>(StringComparer.OrdinalIgnoreCase);
        foreach (var (clipName, entry) in plan)
        {
            // Aliases are skipped here and resolved after all real clips exist.
            if (!string.IsNullOrWhiteSpace(entry.Alias))
            {
                continue;
            }

            var animation = ResolveAnimation(entry, options, riggedGraph, readers, report);
            if (animation is null)
            {
                var message = $"clip '{clipName}': no source for '{entry.From}'.";
                if (entry.Optional)
                {
                    report.Warnings.Add(message + " Marked optional — skipped.");
                }
                else
                {
                    report.Warnings.Add(message + " The game expects this clip.");
                }

                continue;
            }

            // The rest-mismatch check runs at most once per source file; requested records the
            // files already checked.
            WarnOnRestMismatch(rig, riggedGraph, animation, map, options, requested, report);
            report.Warnings.AddRange(AnimationSampling
                .UnsupportedScaleWarnings(animation.Graph.Reader.Document, animation.AnimationIndex)
                .Select(warning => $"clip '{clipName}': {warning}"));
            var dense = BuildDenseClip(rig, riggedGraph, animation, map, options, clipName, entry, fps);
            var reduced = KeyframeReducer.Reduce(rig.Definitions, dense, reduction);
            produced[clipName] = reduced;

            foreach (var (name, stance) in reduced.Stances)
            {
                project.Stances[name] = stance;
            }

            var clip = reduced.Clip;
            if (entry.HoldEnd)
            {
                if (clip.Loop)
                {
                    report.Warnings.Add($"clip '{clipName}': holdEnd is meaningless on a loop clip; ignored.");
                }
                else
                {
                    // The last reduced stance becomes the held pose.
                    ApplyHoldEnd(clip, reduced.StanceNames[^1]);
                }
            }

            // A zero or negative time scale counts as 1. It multiplies the duration after any
            // hold-end stretch: 1.8 s stretched to 2.0 s, with a scale of 1.5, ends at 3.0 s.
            var timeScale = entry.TimeScale > 0f ? entry.TimeScale : 1f;
            clip.TotalDur *= timeScale;
            project.Clips[clipName] = clip;

            // The seam is taken from the dense frames, so it is independent of reduction and time
            // scale.
            var seam = LoopSeam(dense);
            report.Clips.Add(new ClipImportReportEntry
            {
                Name = clipName,
                Source = animation.Origin,
                Loop = clip.Loop,
                DurationSeconds = clip.TotalDur,
                SourceFrames = dense.FrameCount,
                StanceCount = reduced.StanceNames.Count,
                MaxRotationErrorDeg = reduced.MaxRotationErrorDeg,
                MaxPositionErrorM = reduced.MaxPositionErrorM,
                WithinTolerance = reduced.WithinTolerance,
                StripRootXZ = options.StripRootXZ || entry.StripRootXZ,
                HoldEnd = entry.HoldEnd && !clip.Loop,
                TimeScale = timeScale,
                LoopSeamRotationDeg = seam.RotationDeg,
                LoopSeamPositionM = seam.PositionM,
            });

            if (!reduced.WithinTolerance)
            {
                report.Warnings.Add(
                    $"clip '{clipName}': reduction hit the {reduction.MaxStancesPerClip}-stance budget with " +
                    $"{reduced.MaxRotationErrorDeg:F2}° / {reduced.MaxPositionErrorM * 1000f:F1} mm residual.");
            }
        }

        // Aliases resolve last, against clips that actually imported.
        foreach (var (clipName, entry) in plan)
        {
            if (string.IsNullOrWhiteSpace(entry.Alias))
            {
                continue;
            }

            // Both lookups must succeed. produced holds only clips imported in the first pass, so
            // an alias that points at another alias is reported as not imported.
            if (!project.Clips.TryGetValue(entry.Alias!, out var source) || !produced.TryGetValue(entry.Alias!, out var reduced))
            {
                report.Warnings.Add($"clip '{clipName}': aliases '{entry.Alias}', which was not imported.");
                continue;
            }

            // Phases are copied into new objects so that later edits to one clip do not change the
            // other. Stance names are shared.
            project.Clips[clipName] = new ClipData
            {
                Loop = source.Loop,
                TotalDur = source.TotalDur,
                Phases = source.Phases.Select(p => new PhaseData { Stance = p.Stance, Fraction = p.Fraction, Ease = p.Ease }).ToList(),
            };
            // Aliases report their source's reduction figures but no source frame count.
            report.Clips.Add(new ClipImportReportEntry
            {
                Name = clipName,
                AliasOf = entry.Alias,
                Loop = source.Loop,
                DurationSeconds = source.TotalDur,
                StanceCount = reduced.StanceNames.Count,
                MaxRotationErrorDeg = reduced.MaxRotationErrorDeg,
                MaxPositionErrorM = reduced.MaxPositionErrorM,
                WithinTolerance = reduced.WithinTolerance,
            });
        }

        // This is a warning rather than an error, because the rig and rest stance are still
        // produced.
        if (project.Clips.Count == 0)
        {
            report.Warnings.Add("No animations were imported — a rigged GLB carries none by design; clips arrive as " +
                                "separate retarget files. The rig itself (bones + rest stance) is complete.");
        }
    }

    /// <summary>
    /// Default plan (no clip map): each supplied animation file under its preset id, then every animation embedded in
    /// the rigged GLB under its own name (disk files win a name collision). This is what makes a single-file export
    /// work without writing any clip map at all.
    /// </summary>
    private static List<(string ClipName, ClipMapEntry Entry)> DefaultPlan(RigImportOptions options, SkeletonGraph riggedGraph)
    {
        var plan = new List<(string, ClipMapEntry)>();
        foreach (var source in options.Animations)
        {
            plan.Add((source.Preset, new ClipMapEntry { From = source.Preset }));
        }

        var embedded = riggedGraph.Reader.Document.Animations;
        if (embedded is not null)
        {
            for (var i = 0; i < embedded.Count; i++)
            {
                // Unnamed embedded animations get a positional clip name.
                var name = string.IsNullOrWhiteSpace(embedded[i].Name) ? $"clip_{i}" : embedded[i].Name;
                // Supplied files were added first, so they win a name collision.
                if (plan.Any(p => string.Equals(p.Item1, name, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                plan.Add((name, new ClipMapEntry { From = name }));
            }
        }

        return plan;
    }

    private static SourceAnimation? ResolveAnimation(
        ClipMapEntry entry,
        RigImportOptions options,
        SkeletonGraph riggedGraph,
        Dictionary<string, SkeletonGraph> cache,
        RigImportReport report)
    {
        var key = entry.PresetId;
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        // 1. User-supplied animation GLB whose preset matches.
        var supplied = options.Animations.FirstOrDefault(a => string.Equals(StripPresetPrefix(a.Preset), key, StringComparison.OrdinalIgnoreCase));
        if (supplied is not null)
        {
            if (!File.Exists(supplied.Path))
            {
                report.Warnings.Add($"animation file '{supplied.Path}' does not exist.");
                return null;
            }

            // Graphs are cached by path, so several clips drawing on one file parse it once.
            if (!cache.TryGetValue(supplied.Path, out var graph))
            {
                graph = SkeletonGraph.Build(GltfReader.Load(supplied.Path));
                cache[supplied.Path] = graph;
            }

            var animations = graph.Reader.Document.Animations;
            if (animations is null || animations.Count == 0)
            {
                report.Warnings.Add($"animation file '{supplied.Path}' contains no animations.");
                return null;
            }

            return new SourceAnimation
            {
                Key = key,
                Graph = graph,
                AnimationIndex = 0,
                Duration = DurationOf(graph, 0),
                Origin = Path.GetFileName(supplied.Path),
            };
        }

        // 2. Animation embedded in the rigged GLB.
        var embedded = riggedGraph.Reader.Document.Animations;
        if (embedded is not null)
        {
            for (var i = 0; i < embedded.Count; i++)
            {
                if (string.Equals(StripPresetPrefix(embedded[i].Name), key, StringComparison.OrdinalIgnoreCase))
                {
                    return new SourceAnimation
                    {
                        Key = key,
                        Graph = riggedGraph,
                        AnimationIndex = i,
                        Duration = DurationOf(riggedGraph, i),
                        Origin = Path.GetFileName(options.RiggedGltfPath) + "#" + embedded[i].Name,
                    };
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A null or blank value becomes empty. The prefix match ignores case and the remainder is
    /// trimmed.
    /// </summary>
    private static string StripPresetPrefix(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.StartsWith("preset:", StringComparison.OrdinalIgnoreCase)
            ? value["preset:".Length..].Trim()
            : value.Trim();
    }

    /// <summary>
    /// The duration is the latest input time across all samplers. An animation with no keyed
    /// samplers yields 0.
    /// </summary>
    private static float DurationOf(SkeletonGraph graph, int animationIndex)
    {
        var animation = graph.Reader.Document.Animations![animationIndex];
        var duration = 0f;
        foreach (var sampler in animation.Samplers)
        {
            var times = graph.Reader.ReadFloats(sampler.Input);
            if (times.Length > 0)
            {
                duration = MathF.Max(duration, times[^1]);
            }
        }

        return duration;
    }

    /// <summary>A source file whose rest pose differs from the rigged model is legal, but worth one warning per file.</summary>
    private static void WarnOnRestMismatch(
        TargetRig rig,
        SkeletonGraph riggedGraph,
        SourceAnimation animation,
        BoneMapConfig map,
        RigImportOptions options,
        HashSet<string> alreadyChecked,
        RigImportReport report)
    {
        // The rigged model is the reference itself, and HashSet.Add returns false for an origin
        // already checked.
        if (ReferenceEquals(animation.Graph, riggedGraph) || !alreadyChecked.Add(animation.Origin))
        {
            return;
        }

        var forwardFix = map.ForwardFix();
        var worst = 0f;
        var worstBone = string.Empty;
        foreach (var bone in rig.Bones.Where(b => b.Animated))
        {
            // SourceJointName is set for every animated bone, chain or leg.
            var joint = animation.Graph.FindJoint(bone.SourceJointName!);
            if (joint is null)
            {
                report.Warnings.Add($"'{animation.Origin}' has no joint '{bone.SourceJointName}' — '{bone.Name}' holds its rest pose there.");
                continue;
            }

            // The file's rest is brought into the same fixed, scaled frame as RestWorld before
            // comparing, so the error is in output metres.
            var measured = (forwardFix.Rotate(animation.Graph.Joints[joint.Value].RestWorldPosition) * options.Scale) - bone.RestWorld;
            var error = measured.Length();
            if (error > worst)
            {
                worst = error;
                worstBone = bone.Name;
            }
        }

        // The warning only fires above RestMismatchWarnM (10 mm); per-bone missing-joint warnings
        // above are not gated by it.
        if (worst > RestMismatchWarnM)
        {
            report.Warnings.Add(
                $"'{animation.Origin}' rest pose differs from the rigged model by up to {worst * 1000f:F0} mm " +
                $"(worst: '{worstBone}'); imported clips will carry that offset.");
        }
    }

    // ───────────────────────── dense evaluation ─────────────────────────

    private static DenseClip BuildDenseClip(
        TargetRig rig,
        SkeletonGraph riggedGraph,
        SourceAnimation animation,
        BoneMapConfig map,
        RigImportOptions options,
        string clipName,
        ClipMapEntry entry,
        int fps)
    {
        var forwardFix = map.ForwardFix();
        var forwardInverse = forwardFix.Conjugated();
        var scale = options.Scale;
        var stripXz = options.StripRootXZ || entry.StripRootXZ;

        // One sample per frame plus both ends, clamped to 2..1024. For example, 30 fps over 1.5 s
        // gives 46 frames, while 60 s at 30 fps asks for 1801 and is capped at 1024, which lowers
        // the effective rate. A zero-length clip still gets two frames.
        var frameCount = System.Math.Clamp((int)MathF.Round(fps * animation.Duration) + 1, 2, 1024);
        // This is duration over intervals, not over frames, so the last sample lands exactly on
        // Duration. For 1.5 s and 46 frames the step is 1.5/45 ≈ 0.0333 s; for a zero duration it
        // is 0, and both frames sample t = 0.
        var step = animation.Duration / (frameCount - 1);

        var animatedBones = rig.Bones.Where(b => b.Animated).ToList();
        // The default of -1 marks bones that have no sampled joint in this file.
        var sourceJointOf = new int[rig.Bones.Count];
        for (var i = 0; i < rig.Bones.Count; i++)
        {
            sourceJointOf[i] = -1;
        }

        var targetIndexOf = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < rig.Bones.Count; i++)
        {
            targetIndexOf[rig.Bones[i].Name] = i;
            if (rig.Bones[i].Animated)
            {
                sourceJointOf[i] = animation.Graph.FindJoint(rig.Bones[i].SourceJointName!) ?? -1;
            }
        }

        var rotationOf = new Dictionary<string, Quaternion[]>(StringComparer.Ordinal);
        var deltaOf = new Dictionary<string, Vec3[]>(StringComparer.Ordinal);
        foreach (var bone in animatedBones)
        {
            rotationOf[bone.Name] = new Quaternion[frameCount];
            deltaOf[bone.Name] = new Vec3[frameCount];
        }

        // These arrays are reused across frames; every frame overwrites every entry before they
        // are read.
        var worldRotation = new Quaternion[rig.Bones.Count];
        var worldPosition = new Vec3[rig.Bones.Count];
        for (var f = 0; f < frameCount; f++)
        {
            var poses = animation.Graph.SampleWorldPose(animation.AnimationIndex, f * step);
            for (var i = 0; i < rig.Bones.Count; i++)
            {
                var bone = rig.Bones[i];
                if (!bone.Animated)
                {
                    // The synthesized origin and utility bones stay at rest.
                    worldRotation[i] = Quaternion.Identity;
                    worldPosition[i] = bone.RestWorld;
                    continue;
                }

                var sourceJoint = sourceJointOf[i];
                // A mapped bone whose joint is absent from this animation file is treated like a
                // non-animated one, so it holds its rest.
                if (sourceJoint < 0)
                {
                    worldRotation[i] = Quaternion.Identity;
                    worldPosition[i] = bone.RestWorld;
                    continue;
                }

                var sourceRest = animation.Graph.Joints[sourceJoint].RestWorldRotation;
                var (poseRotation, poseTranslation) = poses[sourceJoint];
                // The sampled joint's rotation away from its own rest, moved into the fixed frame
                // by conjugating with the forward fix. When the pose equals the rest pose this is
                // identity, which is why the rest stance can be all zeros.
                worldRotation[i] = (forwardFix * poseRotation * sourceRest.Conjugated() * forwardInverse).Normalized();
                worldPosition[i] = forwardFix.Rotate(poseTranslation) * scale;
            }

            // This is a second pass so that every bone's world rotation and position for this
            // frame exist before any child reads its parent's, whatever order the bones are in.
            foreach (var bone in animatedBones)
            {
                var i = targetIndexOf[bone.Name];
                // Bones hung directly under the synthesized origin are measured against identity
                // and the world origin, which is the origin's own rest.
                var noParent = bone.Parent is null || string.Equals(bone.Parent, rig.OriginName, StringComparison.OrdinalIgnoreCase);
                var parentRotation = noParent ? Quaternion.Identity : worldRotation[targetIndexOf[bone.Parent!]];
                var parentPosition = noParent ? Vec3.Zero : worldPosition[targetIndexOf[bone.Parent!]];

                // Rotation relative to the parent's world rotation; leg bones carry no rotation.
                rotationOf[bone.Name][f] = bone.IsLeg ? Quaternion.Identity : (parentRotation.Conjugated() * worldRotation[i]).Normalized();

                // The point the pose puts at our rest offset, taken back into the parent's local frame.
                var actualOffset = parentRotation.Conjugated().Rotate(worldPosition[i] - parentPosition);
                deltaOf[bone.Name][f] = actualOffset - bone.Offset;
            }
        }

        // Applied before the threshold scan below, so stripping only ever removes motion. Only the
        // root's X and Z are zeroed; its vertical motion is kept.
        if (stripXz && deltaOf.TryGetValue(rig.RootBoneName, out var rootDeltas))
        {
            for (var f = 0; f < frameCount; f++)
            {
                rootDeltas[f] = new Vec3(0f, rootDeltas[f].Y, 0f);
            }
        }

        var tracks = new List<DenseClipTrack>(animatedBones.Count);
        foreach (var bone in animatedBones)
        {
            var deltas = deltaOf[bone.Name];
            // Legs and the root always keep a position channel. Any other bone keeps one only if
            // some frame moves it more than PositionChannelThresholdM, which is 5 mm.
            var carriesPosition = bone.IsLeg || bone.IsRoot;
            if (!carriesPosition)
            {
                foreach (var delta in deltas)
                {
                    if (delta.Length() > PositionChannelThresholdM)
                    {
                        carriesPosition = true;
                        break;
                    }
                }
            }

            tracks.Add(new DenseClipTrack
            {
                BoneName = bone.Name,
                Rotation = rotationOf[bone.Name],
                PositionDelta = carriesPosition ? deltas : null,
            });
        }

        return new DenseClip
        {
            ClipName = clipName,
            Loop = entry.Loop,
            Fps = fps,
            FrameCount = frameCount,
            Tracks = tracks,
        };
    }

    /// <summary>Last-to-first residual, measured on the dense frames before any reduction.</summary>
    private static (float RotationDeg, float PositionM) LoopSeam(DenseClip dense)
    {
        var rotation = 0f;
        var position = 0f;
        var last = dense.FrameCount - 1;
        foreach (var track in dense.Tracks)
        {
            // This is the worst per-bone angle between the first and last frames, taken across all
            // tracks.
            rotation = MathF.Max(rotation, KeyframeReducer.AngleDegrees(track.Rotation[0], track.Rotation[last]));
            if (track.PositionDelta is not null)
            {
                position = MathF.Max(position, (track.PositionDelta[0] - track.PositionDelta[last]).Length());
            }
        }

        return (rotation, position);
    }

    /// <summary>
    /// Stretch a one-shot so its final stance holds for a tail: the existing fractions scale by 0.9 so their sum stays
    /// 0.9, a linear phase holding the final stance takes the remaining 0.1, and the duration grows by exactly 1/0.9.
    /// </summary>
    private static void ApplyHoldEnd(ClipData clip, string finalStance)
    {
        // For example, phases of 0.5 and 0.5 become 0.45, 0.45 and a tail of 0.1, and a 1.8 s clip
        // becomes 2.0 s.
        foreach (var phase in clip.Phases)
        {
            phase.Fraction *= (1f - HoldEndFraction);
        }

        clip.Phases.Add(new PhaseData { Stance = finalStance, Fraction = HoldEndFraction, Ease = "linear" });
        clip.TotalDur /= (1f - HoldEndFraction);

        var head = 0f;
        for (var i = 0; i < clip.Phases.Count - 1; i++)
        {
            head += clip.Phases[i].Fraction;
        }

        // Snap the tail to the remainder so fp drift in the scaled heads can never push the final stance past 1.
        clip.Phases[^1].Fraction = MathF.Max(1f - head, 0.001f);
    }
}
