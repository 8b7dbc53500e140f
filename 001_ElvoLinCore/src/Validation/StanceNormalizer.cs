/*
 * Repairs and checks a project's stances during import, adding warnings and suggestions to issues
 * and short notes to autoRepairs. The top-down template first goes through TopDownRigMigrator, so
 * later bone checks see the split-shoulder names. Each stance is then trimmed, deduplicated, given
 * non-null D3, D2 and BoneAssets maps, and cleared of non-finite numbers. For rigs sharing an
 * origin transform, translation stored on body, hips or root moves onto origin minus that bone's
 * bind offset. The surviving stances replace project.Stances as a new ordinal dictionary.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

internal static class StanceNormalizer
{
    /// <summary>
    /// Checked in this order. For each axis, the first of these bones that has a translation fills
    /// origin.
    /// </summary>
    private static readonly string[] LegacyTranslationBones = ["body", "hips", "root"];

    public static void Normalize(
        ElvoLinProject project,
        string templateId,
        ICollection<ProjectValidationIssue> issues,
        ICollection<string> autoRepairs)
    {
        // Runs before boneNames is built, because the migration renames bones that the
        // unknown-bone checks compare against.
        if (templateId == "top_down_humanoid")
        {
            TopDownRigMigrator.MigrateInPlace(project, issues);
        }

        // Case-insensitive set of rig bone names. If the rig defines no bones it is empty, and
        // both unknown-bone warnings are skipped.
        var boneNames = (project.Bones ?? [])
            .Select(bone => bone.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Origin handling applies to both humanoid templates and to any rig with a bone named
        // origin, in any casing.
        var usesSharedOriginTransform =
            templateId == "platform_humanoid" ||
            templateId == "top_down_humanoid" ||
            boneNames.Contains("origin");

        var normalizedStances = new Dictionary<string, StanceData>(StringComparer.Ordinal);

        // Keys are compared after trimming, so " idle" and "idle" collide and the first enumerated
        // wins. A null key trims to empty and is dropped with a warning.
        foreach (var pair in project.Stances ?? new Dictionary<string, StanceData>())
        {
            var originalName = pair.Key?.Trim() ?? string.Empty;
            if (originalName.Length == 0)
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "empty_stance_name",
                    "A stance with an empty name was ignored.",
                    "$.stances",
                    "Give every stance a unique name."));
                continue;
            }

            if (normalizedStances.ContainsKey(originalName))
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "duplicate_stance_name",
                    $"Stance '{originalName}' was defined more than once. The first definition was kept.",
                    $"$.stances.{originalName}",
                    "Give every stance a unique name."));
                autoRepairs.Add("Collapsed duplicate stance definitions.");
                continue;
            }

            // Null sub-maps are filled on the existing StanceData object, so the caller's
            // instances are mutated rather than copied. A null stance becomes a fresh empty one.
            var stance = pair.Value ?? new StanceData();
            stance.D3 ??= new Dictionary<string, BoneRotation3D>();
            stance.D2 ??= new Dictionary<string, float>();
            stance.BoneAssets ??= new Dictionary<string, BoneAssetBinding>();

            if (usesSharedOriginTransform && !stance.D3.ContainsKey("origin"))
            {
                stance.D3["origin"] = new BoneRotation3D();
                issues.Add(ImportValidationIssueFactory.Warning(
                    "origin_pose_added",
                    $"Stance '{originalName}' did not define a Game Origin transform. A default origin entry was added.",
                    $"$.stances.{originalName}.d3.origin",
                    "Store the shared game-object offset on the origin entry."));
                autoRepairs.Add("Added missing origin transforms to imported stances.");
            }

            // Keys are snapshotted with ToList because entries are reassigned inside the loop. A
            // null entry becomes an identity transform before the finite check, so later passes
            // never see null values.
            foreach (var boneName in stance.D3.Keys.ToList())
            {
                var rotation = stance.D3[boneName] ?? new BoneRotation3D();
                stance.D3[boneName] = rotation;

                if (NormalizeFiniteTransform(rotation))
                {
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "invalid_stance_transform_value",
                        $"Stance '{originalName}' had non-finite 3D transform values on '{boneName}'. Invalid rotations were reset to 0 and invalid translations were removed.",
                        $"$.stances.{originalName}.d3.{boneName}",
                        "Use finite rotation degrees and translation values in 3D stance data."));
                    autoRepairs.Add("Reset or removed non-finite 3D stance transform values.");
                }
            }

            // After the steps above, origin exists and is non-null for shared-origin rigs, so this
            // only fetches it. For other rigs it stays null and every legacy bone is skipped.
            var originTransform = usesSharedOriginTransform ? GetOrAddOrigin(stance.D3) : null;
            // Taken once, before any migration. An origin that already had any translation axis
            // blocks migration for this stance. An origin with none can receive axes from several
            // legacy bones in turn.
            var originAlreadyHasTranslation = originTransform is not null && HasTranslation(originTransform);
            var legacyTranslationMigrated = false;

            foreach (var translationBone in LegacyTranslationBones)
            {
                if (!stance.D3.TryGetValue(translationBone, out var legacyTransform) ||
                    legacyTransform is null ||
                    !HasTranslation(legacyTransform) ||
                    originTransform is null ||
                    originAlreadyHasTranslation)
                {
                    continue;
                }

                // Example: hips Py 1.0 with a hips bind offset of [0, 0.95, 0] gives origin.Py
                // 0.05 after rounding to four places. A bone missing from the rig subtracts zero.
                var bindOffset = GetBoneBindOffset(project.Bones, translationBone);
                MigrateLegacyTranslation(originTransform, legacyTransform, bindOffset);
                legacyTranslationMigrated = true;

                // The legacy translation is cleared on every axis, including axes that origin had
                // already taken from an earlier bone.
                legacyTransform.Px = null;
                legacyTransform.Py = null;
                legacyTransform.Pz = null;

                issues.Add(ImportValidationIssueFactory.Warning(
                    "legacy_translation_migrated",
                    $"Stance '{originalName}' stored translation on '{translationBone}'. The animated game-object offset was moved to 'origin' with bind-pose compensation.",
                    $"$.stances.{originalName}.d3.{translationBone}",
                    "Keep the game-object/root offset on the shared origin entry and treat it as a delta from the gameplay object and bind pose."));
            }

            if (legacyTranslationMigrated)
            {
                autoRepairs.Add("Moved legacy root translation values onto origin transforms with bind-pose compensation.");
            }

            // This second pass runs after migration, so it also checks the origin entry. Origin is
            // exempt from the unknown-bone warning.
            foreach (var boneName in stance.D3.Keys.ToList())
            {
                var rotation = stance.D3[boneName] ?? new BoneRotation3D();
                stance.D3[boneName] = rotation;

                if (boneNames.Count > 0 && !boneNames.Contains(boneName) && !boneName.Equals("origin", StringComparison.OrdinalIgnoreCase))
                {
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "unknown_stance_bone",
                        $"Stance '{originalName}' references unknown bone '{boneName}'.",
                        $"$.stances.{originalName}.d3.{boneName}",
                        "Remove unknown bones or add them to the rig definition."));
                }

                // Values are finite after the first pass. A magnitude above 180 degrees only
                // raises a suggestion and is left unchanged.
                if (Math.Abs(rotation.Rx) > 180f || Math.Abs(rotation.Ry) > 180f || Math.Abs(rotation.Rz) > 180f)
                {
                    issues.Add(ImportValidationIssueFactory.Suggestion(
                        "extreme_rotation",
                        $"Stance '{originalName}' contains extreme rotation values on '{boneName}'.",
                        $"$.stances.{originalName}.d3.{boneName}",
                        "Check whether the stance should be mirrored, wrapped, or reduced."));
                }
            }

            foreach (var boneName in stance.D2.Keys.ToList())
            {
                // NaN or infinity becomes 0. The unknown-bone check below then runs on the entry
                // either way.
                if (!float.IsFinite(stance.D2[boneName]))
                {
                    stance.D2[boneName] = 0f;
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "invalid_2d_rotation_value",
                        $"Stance '{originalName}' had a non-finite 2D rotation value on '{boneName}' and it was reset to 0.",
                        $"$.stances.{originalName}.d2.{boneName}",
                        "Use finite rotation degrees in 2D stance data."));
                    autoRepairs.Add("Reset non-finite 2D stance rotation values to 0.");
                }

                if (boneNames.Count > 0 && !boneNames.Contains(boneName) && !boneName.Equals("origin", StringComparison.OrdinalIgnoreCase))
                {
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "unknown_2d_bone",
                        $"Stance '{originalName}' has 2D data for unknown bone '{boneName}'.",
                        $"$.stances.{originalName}.d2.{boneName}",
                        "Remove unknown 2D entries or add matching bones."));
                }
            }

            // Runs on the repaired stance, so origin values seen there are finite and already
            // migrated.
            AssessStancePlausibility(templateId, originalName, stance, issues);

            normalizedStances[originalName] = stance;
        }

        project.Stances = normalizedStances;
    }

    /// <summary>
    /// Returns true if any component was repaired. Rotations are non-nullable and get 0, while bad
    /// translations become null so that HasTranslation no longer counts them.
    /// </summary>
    private static bool NormalizeFiniteTransform(BoneRotation3D rotation)
    {
        var changed = false;

        if (!float.IsFinite(rotation.Rx))
        {
            rotation.Rx = 0f;
            changed = true;
        }

        if (!float.IsFinite(rotation.Ry))
        {
            rotation.Ry = 0f;
            changed = true;
        }

        if (!float.IsFinite(rotation.Rz))
        {
            rotation.Rz = 0f;
            changed = true;
        }

        if (rotation.Px.HasValue && !float.IsFinite(rotation.Px.Value))
        {
            rotation.Px = null;
            changed = true;
        }

        if (rotation.Py.HasValue && !float.IsFinite(rotation.Py.Value))
        {
            rotation.Py = null;
            changed = true;
        }

        if (rotation.Pz.HasValue && !float.IsFinite(rotation.Pz.Value))
        {
            rotation.Pz = null;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// A missing key and a key holding null are both replaced by a new identity transform stored
    /// under "origin".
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

    private static bool HasTranslation(BoneRotation3D rotation) =>
        rotation.Px.HasValue || rotation.Py.HasValue || rotation.Pz.HasValue;

    /// <summary>
    /// Only axes still empty on origin are filled, each with the legacy value minus the matching
    /// bind offset component, rounded to four decimals. Axes the legacy transform lacks stay empty.
    /// </summary>
    private static void MigrateLegacyTranslation(
        BoneRotation3D origin,
        BoneRotation3D legacyTransform,
        IReadOnlyList<float> bindOffset)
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
    /// The bone is matched ignoring case. The result is always a new three-element array, and zeros
    /// are returned when the bone is absent or its Offset does not have exactly three components,
    /// so indexes 0 to 2 are always valid.
    /// </summary>
    private static float[] GetBoneBindOffset(IReadOnlyCollection<BoneDefinition>? bones, string boneName)
    {
        var bone = bones?.FirstOrDefault(bone => bone.Name.Equals(boneName, StringComparison.OrdinalIgnoreCase));
        if (bone?.Offset is not { Length: 3 })
        {
            return [0f, 0f, 0f];
        }

        return [bone.Offset[0], bone.Offset[1], bone.Offset[2]];
    }

    /// <summary>
    /// Rounds to the nearest 0.0001. AwayFromZero decides only exact midpoints at the fifth
    /// decimal.
    /// </summary>
    private static float RoundPosePosition(float value) =>
        (float)Math.Round(value, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Only adds suggestions and never edits the stance. A stance without an origin entry is
    /// skipped, and templates other than these two get no checks.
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
            // The accepted range is -0.9 to 0.45 inclusive: -1.2 or 0.5 raises a suggestion, and
            // an unset Py raises none.
            if (origin.Py.HasValue && (origin.Py.Value < -0.9f || origin.Py.Value > 0.45f))
            {
                issues.Add(ImportValidationIssueFactory.Suggestion(
                    "origin_height_unusual",
                    $"Stance '{stanceName}' places origin.py at {origin.Py.Value:0.###}, which is unusual for the shipped platform rig's shared-origin delta.",
                    $"$.stances.{stanceName}.d3.origin.py",
                    "Keep neutral standing stances near 0 on d3.origin.py and reserve larger deltas for deliberate jumps, crouches, knockbacks, or ground poses."));
            }
        }

        if (templateId == "top_down_humanoid")
        {
            // A Z twist beyond 90 degrees either way, such as 120 or -95, is flagged.
            if (Math.Abs(origin.Rz) > 90f)
            {
                issues.Add(ImportValidationIssueFactory.Suggestion(
                    "origin_twist_unusual",
                    $"Stance '{stanceName}' rotates the top-down origin by {origin.Rz:0.###} degrees.",
                    $"$.stances.{stanceName}.d3.origin.rz",
                    "Reserve large origin twists for intentional spins and keep neutral/combat stances closer to the facing direction."));
            }
        }
    }
}
