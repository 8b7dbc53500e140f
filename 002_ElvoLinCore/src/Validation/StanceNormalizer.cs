/*
 * Cleans up a project's stances during import and replaces project.Stances with a new ordinal
 * dictionary of the stances that survive. For the top-down template the rig is migrated first.
 * Names are then trimmed, empty and repeated names dropped, missing maps created and non-finite
 * values repaired. Legacy translation on body, hips or root is moved onto the shared origin entry
 * minus that bone's bind offset. Findings go to issues and repair texts to autoRepairs, which can
 * receive the same text once per stance; stance objects are edited in place.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

using Math = System.Math;

internal static class StanceNormalizer
{
    /// <summary>
    /// These are the bones whose translation counts as a legacy root offset, checked in this order.
    /// Earlier bones fill origin axes first.
    /// </summary>
    private static readonly string[] LegacyTranslationBones = new[] { "body", "hips", "root" };

    public static void Normalize(
        ElvoLinProject project,
        string templateId,
        ICollection<ProjectValidationIssue> issues,
        ICollection<string> autoRepairs)
    {
        // Migration runs before the bone set is built, so the split shoulder and grip bones count
        // as known in the checks below.
        if (templateId == "top_down_humanoid")
        {
            TopDownRigMigrator.MigrateInPlace(project, issues);
        }

        // This is a case-insensitive set of rig bone names. With no bones it stays empty, and the
        // unknown-bone warnings are skipped.
        var bones = project.Bones?.Select(bone => bone.Name).ToHashSet(StringComparer.OrdinalIgnoreCase)
            ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Origin entries are enforced for both humanoid templates and for any rig that declares an
        // origin bone in any casing.
        var rigUsesOriginMarker = templateId == "platform_humanoid"
            || templateId == "top_down_humanoid"
            || bones.Contains("origin");
        var normalizedStances = new Dictionary<string, StanceData>(StringComparer.Ordinal);

        foreach (var entry in project.Stances ?? new Dictionary<string, StanceData>())
        {
            // Names are trimmed before duplicate detection, so ' idle' and 'idle' collide. 'Idle'
            // and 'idle' stay distinct because the comparison is ordinal.
            var stanceName = entry.Key?.Trim() ?? string.Empty;
            if (stanceName.Length == 0)
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "empty_stance_name",
                    "A stance with an empty name was ignored.",
                    "$.stances",
                    "Give every stance a unique name."));
                continue;
            }

            // The first stance in the source dictionary's enumeration order is kept.
            if (normalizedStances.ContainsKey(stanceName))
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "duplicate_stance_name",
                    $"Stance '{stanceName}' was defined more than once. The first definition was kept.",
                    $"$.stances.{stanceName}",
                    "Give every stance a unique name."));
                autoRepairs.Add("Collapsed duplicate stance definitions.");
                continue;
            }

            // A null stance becomes an empty one, and null maps are created so later steps can
            // index them directly.
            var stance = entry.Value ?? new StanceData();
            stance.D3 ??= new Dictionary<string, BoneRotation3D>();
            stance.D2 ??= new Dictionary<string, float>();
            stance.BoneAssets ??= new Dictionary<string, BoneAssetBinding>();

            // A default origin entry is added here so that legacy root translation found below has
            // somewhere to go.
            if (rigUsesOriginMarker && !stance.D3.ContainsKey("origin"))
            {
                stance.D3["origin"] = new BoneRotation3D();
                issues.Add(ImportValidationIssueFactory.Warning(
                    "origin_pose_added",
                    $"Stance '{stanceName}' did not define a Game Origin transform. A default origin entry was added.",
                    $"$.stances.{stanceName}.d3.origin",
                    "Store the shared game-object offset on the origin entry."));
                autoRepairs.Add("Added missing origin transforms to imported stances.");
            }

            // Keys are copied to a list because entries are reassigned inside the loop. Null
            // transforms are replaced with defaults before their values are checked.
            foreach (var boneName in stance.D3.Keys.ToList())
            {
                var transform = stance.D3[boneName] ?? new BoneRotation3D();
                stance.D3[boneName] = transform;
                // Non-finite rotations become 0 and non-finite translations become null, so a NaN
                // translation counts as absent in the migration below.
                if (NormalizeFiniteTransform(transform))
                {
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "invalid_stance_transform_value",
                        $"Stance '{stanceName}' had non-finite 3D transform values on '{boneName}'. Invalid rotations were reset to 0 and invalid translations were removed.",
                        $"$.stances.{stanceName}.d3.{boneName}",
                        "Use finite rotation degrees and translation values in 3D stance data."));
                    autoRepairs.Add("Reset or removed non-finite 3D stance transform values.");
                }
            }

            // Only origin-marker rigs migrate legacy translation. On other rigs originTransform is
            // null, and every legacy bone keeps its translation.
            var originTransform = rigUsesOriginMarker
                ? GetOrAddOrigin(stance.D3)
                : null;
            // This is computed once before the loop. If origin already holds any translation axis,
            // no legacy bone is migrated or cleared, not even into origin's empty axes.
            var hasExplicitOriginTranslation = originTransform is not null && HasTranslation(originTransform);
            var migratedLegacyTranslation = false;
            foreach (var legacyBoneName in LegacyTranslationBones)
            {
                if (!stance.D3.TryGetValue(legacyBoneName, out var legacyTransform) || legacyTransform is null || !HasTranslation(legacyTransform) || originTransform is null)
                {
                    continue;
                }

                if (hasExplicitOriginTranslation)
                {
                    continue;
                }

                var bindOffset = GetBoneBindOffset(project.Bones, legacyBoneName);
                // Example: body.py 1.2 with bind offset y 0.95 gives origin.py 0.25. Only origin
                // axes that are still empty are written, so when body.px and hips.px are both set,
                // body's value is kept and hips.px is cleared anyway.
                MigrateLegacyTranslation(originTransform, legacyTransform, bindOffset);
                migratedLegacyTranslation = true;
                // Only the translation is cleared; the rotation on the legacy bone stays.
                legacyTransform.Px = null;
                legacyTransform.Py = null;
                legacyTransform.Pz = null;
                issues.Add(ImportValidationIssueFactory.Warning(
                    "legacy_translation_migrated",
                    $"Stance '{stanceName}' stored translation on '{legacyBoneName}'. The animated game-object offset was moved to 'origin' with bind-pose compensation.",
                    $"$.stances.{stanceName}.d3.{legacyBoneName}",
                    "Keep the game-object/root offset on the shared origin entry and treat it as a delta from the gameplay object and bind pose."));
            }

            if (migratedLegacyTranslation)
            {
                autoRepairs.Add("Moved legacy root translation values onto origin transforms with bind-pose compensation.");
            }

            // This second pass runs over the final key set, including any added origin, and only
            // reports; it changes nothing.
            foreach (var boneName in stance.D3.Keys.ToList())
            {
                var transform = stance.D3[boneName] ?? new BoneRotation3D();
                stance.D3[boneName] = transform;
                if (bones.Count > 0 && !bones.Contains(boneName) && !boneName.Equals("origin", StringComparison.OrdinalIgnoreCase))
                {
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "unknown_stance_bone",
                        $"Stance '{stanceName}' references unknown bone '{boneName}'.",
                        $"$.stances.{stanceName}.d3.{boneName}",
                        "Remove unknown bones or add them to the rig definition."));
                }

                // Rotations beyond ±180 degrees, such as 270, are reported as a suggestion and
                // left as stored.
                if (Math.Abs(transform.Rx) > 180 || Math.Abs(transform.Ry) > 180 || Math.Abs(transform.Rz) > 180)
                {
                    issues.Add(ImportValidationIssueFactory.Suggestion(
                        "extreme_rotation",
                        $"Stance '{stanceName}' contains extreme rotation values on '{boneName}'.",
                        $"$.stances.{stanceName}.d3.{boneName}",
                        "Check whether the stance should be mirrored, wrapped, or reduced."));
                }
            }

            // A 2D value that was reset to 0 is still checked against the rig below.
            foreach (var boneName in stance.D2.Keys.ToList())
            {
                var value = stance.D2[boneName];
                if (!float.IsFinite(value))
                {
                    stance.D2[boneName] = 0;
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "invalid_2d_rotation_value",
                        $"Stance '{stanceName}' had a non-finite 2D rotation value on '{boneName}' and it was reset to 0.",
                        $"$.stances.{stanceName}.d2.{boneName}",
                        "Use finite rotation degrees in 2D stance data."));
                    autoRepairs.Add("Reset non-finite 2D stance rotation values to 0.");
                }

                if (bones.Count > 0 && !bones.Contains(boneName) && !boneName.Equals("origin", StringComparison.OrdinalIgnoreCase))
                {
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "unknown_2d_bone",
                        $"Stance '{stanceName}' has 2D data for unknown bone '{boneName}'.",
                        $"$.stances.{stanceName}.d2.{boneName}",
                        "Remove unknown 2D entries or add matching bones."));
                }
            }

            // The plausibility check sees the repaired and migrated stance, so a migrated
            // origin.py is what gets assessed.
            AssessStancePlausibility(templateId, stanceName, stance, issues);
            normalizedStances[stanceName] = stance;
        }

        // Replacing the dictionary drops ignored and duplicate stances. A null project.Stances
        // ends up as an empty dictionary.
        project.Stances = normalizedStances;
    }

    /// <summary>
    /// Returns true when any component was repaired. Rotations are plain values reset to 0, while
    /// optional translations are removed.
    /// </summary>
    private static bool NormalizeFiniteTransform(BoneRotation3D rotation)
    {
        var repaired = false;

        if (!float.IsFinite(rotation.Rx))
        {
            rotation.Rx = 0;
            repaired = true;
        }

        if (!float.IsFinite(rotation.Ry))
        {
            rotation.Ry = 0;
            repaired = true;
        }

        if (!float.IsFinite(rotation.Rz))
        {
            rotation.Rz = 0;
            repaired = true;
        }

        if (rotation.Px is { } px && !float.IsFinite(px))
        {
            rotation.Px = null;
            repaired = true;
        }

        if (rotation.Py is { } py && !float.IsFinite(py))
        {
            rotation.Py = null;
            repaired = true;
        }

        if (rotation.Pz is { } pz && !float.IsFinite(pz))
        {
            rotation.Pz = null;
            repaired = true;
        }

        return repaired;
    }

    /// <summary>
    /// A null origin value is treated like a missing one. The new instance is stored so later edits
    /// land in the stance.
    /// </summary>
    private static BoneRotation3D GetOrAddOrigin(IDictionary<string, BoneRotation3D> d3)
    {
        if (!d3.TryGetValue("origin", out var origin) || origin is null)
        {
            origin = new BoneRotation3D();
            d3["origin"] = origin;
        }

        return origin;
    }

    private static bool HasTranslation(BoneRotation3D rotation)
        => rotation.Px.HasValue || rotation.Py.HasValue || rotation.Pz.HasValue;

    /// <summary>
    /// Each axis is written only when origin lacks it and the legacy bone has it. The new value is
    /// the legacy value minus the bind offset, rounded to four places.
    /// </summary>
    private static void MigrateLegacyTranslation(BoneRotation3D origin, BoneRotation3D legacyTransform, IReadOnlyList<float> bindOffset)
    {
        if (!origin.Px.HasValue && legacyTransform.Px.HasValue)
        {
            origin.Px = RoundPosePosition(legacyTransform.Px.Value - bindOffset[0]);
        }

        if (!origin.Py.HasValue && legacyTransform.Py.HasValue)
        {
            origin.Py = RoundPosePosition(legacyTransform.Py.Value - bindOffset[1]);
        }

        if (!origin.Pz.HasValue && legacyTransform.Pz.HasValue)
        {
            origin.Pz = RoundPosePosition(legacyTransform.Pz.Value - bindOffset[2]);
        }
    }

    /// <summary>
    /// Takes the first bone that matches case-insensitively and copies its offset. A missing bone,
    /// or an offset whose length is not 3, yields zeros, so the translation moves unchanged.
    /// </summary>
    private static float[] GetBoneBindOffset(IReadOnlyCollection<BoneDefinition>? bones, string boneName)
    {
        var bone = bones?.FirstOrDefault(candidate => candidate.Name.Equals(boneName, StringComparison.OrdinalIgnoreCase));
        if (bone?.Offset is null || bone.Offset.Length != 3)
        {
            return new float[3];
        }

        return new[] { bone.Offset[0], bone.Offset[1], bone.Offset[2] };
    }

    /// <summary>
    /// Rounds to four decimal places with midpoints away from zero, so 1.23456 becomes 1.2346.
    /// </summary>
    private static float RoundPosePosition(float value)
        => (float)Math.Round(value, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Only adds suggestions and never edits the stance. Stances without an origin entry are
    /// skipped.
    /// </summary>
    private static void AssessStancePlausibility(
        string templateId,
        string stanceName,
        StanceData stance,
        ICollection<ProjectValidationIssue> issues)
    {
        if (!stance.D3.TryGetValue("origin", out var origin) || origin is null)
        {
            return;
        }

        if (templateId == "platform_humanoid")
        {
            // For the platform template, origin.py outside -0.9..0.45 is flagged, for example 0.6
            // or -1.0. An absent py is not checked.
            if (origin.Py.HasValue && (origin.Py.Value < -0.9f || origin.Py.Value > 0.45f))
            {
                issues.Add(ImportValidationIssueFactory.Suggestion(
                    "origin_height_unusual",
                    $"Stance '{stanceName}' places origin.py at {origin.Py.Value:0.###}, which is unusual for the shipped platform rig's shared-origin delta.",
                    $"$.stances.{stanceName}.d3.origin.py",
                    "Keep neutral standing stances near 0 on d3.origin.py and reserve larger deltas for deliberate jumps, crouches, knockbacks, or ground poses."));
            }
        }

        // For the top-down template, an origin twist with absolute rz above 90 degrees, for
        // example -120, is flagged.
        if (templateId == "top_down_humanoid"
            && Math.Abs(origin.Rz) > 90f)
        {
            issues.Add(ImportValidationIssueFactory.Suggestion(
                "origin_twist_unusual",
                $"Stance '{stanceName}' rotates the top-down origin by {origin.Rz:0.###} degrees.",
                $"$.stances.{stanceName}.d3.origin.rz",
                "Reserve large origin twists for intentional spins and keep neutral/combat stances closer to the facing direction."));
        }
    }
}
