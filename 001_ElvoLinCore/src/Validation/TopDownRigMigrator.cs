/*
 * Rewrites a legacy top-down rig's bone list and stance data in place. A single pass finds the
 * bones by role. Edits to the bone list then follow a fixed order: remove shoulders, add or
 * re-parent both shoulders, re-parent arms, add grips. Every stance is then visited to split
 * shoulders data and ensure grip entries. One summary warning goes to issues when anything
 * changed, and the boolean result reports the same.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

/// <summary>
/// Open-time migration for top_down_humanoid projects that still use the legacy
/// single-shoulder layout.
///
/// The single <c>shoulders</c> bone is split into <c>l_shoulder</c>/<c>r_shoulder</c>
/// bones parented to <c>body</c>, and <c>l_grip</c>/<c>r_grip</c> tip bones are
/// appended under the hands.
///
/// Mechanical only — no motion data is invented. Hand/arm/stance local rotations carry
/// over unchanged; legacy <c>shoulders</c> rotation is copied onto the new bones
/// (mirrored for the right side), and grips start identity.
/// </summary>
public static class TopDownRigMigrator
{
    /// <summary>
    /// Returns false and changes nothing for a null project, or when neither the bone list nor any
    /// stance mentions shoulders. The bone test ignores case, while the role switch below matches
    /// exact names.
    /// </summary>
    public static bool MigrateInPlace(ElvoLinProject project, ICollection<ProjectValidationIssue>? issues = null)
    {
        if (project == null)
        {
            return false;
        }

        // If project.Bones is null, a new empty list is used and is attached to the project only
        // when a bone change happens.
        var bones = project.Bones ?? [];
        var stances = project.Stances ?? new Dictionary<string, StanceData>(StringComparer.Ordinal);

        var hasShoulders = bones.Any(b => string.Equals(b?.Name, "shoulders", StringComparison.OrdinalIgnoreCase));
        var stanceUsesShoulders = stances.Values.Any(stance =>
            stance != null &&
            ((stance.D3?.ContainsKey("shoulders") ?? false) || (stance.D2?.ContainsKey("shoulders") ?? false)));

        // Not a recognized legacy layout: leave it to the normal import path.
        if (!hasShoulders && !stanceUsesShoulders)
        {
            return false;
        }

        var changed = false;

        BoneDefinition? shoulders = null;
        BoneDefinition? lShoulder = null;
        BoneDefinition? rShoulder = null;
        BoneDefinition? lArm = null;
        BoneDefinition? rArm = null;
        BoneDefinition? lHand = null;
        BoneDefinition? rHand = null;
        BoneDefinition? lGrip = null;
        BoneDefinition? rGrip = null;

        // Null and blank-named bones are skipped. If a role name repeats, the last occurrence
        // wins.
        foreach (var bone in bones)
        {
            if (bone == null || string.IsNullOrWhiteSpace(bone.Name))
            {
                continue;
            }

            switch (bone.Name)
            {
                case "shoulders": shoulders = bone; break;
                case "l_shoulder": lShoulder = bone; break;
                case "r_shoulder": rShoulder = bone; break;
                case "l_arm": lArm = bone; break;
                case "r_arm": rArm = bone; break;
                case "l_hand": lHand = bone; break;
                case "r_hand": rHand = bone; break;
                case "l_grip": lGrip = bone; break;
                case "r_grip": rGrip = bone; break;
            }
        }

        // Read before the bone is removed. The new shoulders inherit its Y offset, or 0.03 when
        // there was no shoulders bone or its Offset has fewer than two components.
        var shoulderOffsetY = shoulders?.Offset is { Length: > 1 } ? shoulders.Offset[1] : 0.03f;

        // 1. Retire the single shoulders bone.
        if (shoulders is not null && bones.Remove(shoulders))
        {
            changed = true;
        }

        // 2. Insert l_shoulder / r_shoulder right after body.
        if (lShoulder is null)
        {
            // The new left shoulder sits 0.05 toward +X from body, and the right one is mirrored
            // at -0.05. An existing shoulder is only re-parented to body, which does not count as
            // a change.
            lShoulder = new BoneDefinition
            {
                Name = "l_shoulder",
                Parent = "body",
                Offset = [0.05f, shoulderOffsetY, 0f]
            };
            InsertAfter(bones, "body", lShoulder);
            changed = true;
        }
        else
        {
            lShoulder.Parent = "body";
        }

        if (rShoulder is null)
        {
            rShoulder = new BoneDefinition
            {
                Name = "r_shoulder",
                Parent = "body",
                Offset = [-0.05f, shoulderOffsetY, 0f]
            };
            // Anchoring on l_shoulder keeps the pair adjacent. Without a body bone, InsertAfter
            // appends both at the end.
            InsertAfter(bones, "l_shoulder", rShoulder);
            changed = true;
        }
        else
        {
            rShoulder.Parent = "body";
        }

        // 3. Arms move off the retired shoulders bone onto their matching shoulder.
        const float shoulderSpreadX = 0.05f;
        const float gripOffsetX = 0.04f;

        // The X offset becomes relative to the new shoulder. An l_arm at 0.12 becomes 0.07, and an
        // r_arm at -0.12 becomes -0.07, both rounded to four decimals. An arm with no parent is
        // attached without any offset change, and an arm under any other parent is left alone.
        if (lArm is not null && string.Equals(lArm.Parent, "shoulders", StringComparison.OrdinalIgnoreCase))
        {
            lArm.Parent = "l_shoulder";
            if (lArm.Offset is { Length: > 0 })
            {
                lArm.Offset[0] = (float)Math.Round(lArm.Offset[0] - shoulderSpreadX, 4);
            }

            changed = true;
        }
        else if (lArm is not null && string.IsNullOrEmpty(lArm.Parent))
        {
            lArm.Parent = "l_shoulder";
            changed = true;
        }

        if (rArm is not null && string.Equals(rArm.Parent, "shoulders", StringComparison.OrdinalIgnoreCase))
        {
            rArm.Parent = "r_shoulder";
            if (rArm.Offset is { Length: > 0 })
            {
                rArm.Offset[0] = (float)Math.Round(rArm.Offset[0] + shoulderSpreadX, 4);
            }

            changed = true;
        }
        else if (rArm is not null && string.IsNullOrEmpty(rArm.Parent))
        {
            rArm.Parent = "r_shoulder";
            changed = true;
        }

        // 4. Grip tip bones hang off their hand (identity, hand-relative offset).
        if (lGrip is null && lHand is not null)
        {
            lGrip = new BoneDefinition
            {
                Name = "l_grip",
                Parent = "l_hand",
                Offset = [gripOffsetX, 0f, 0f]
            };
            bones.Add(lGrip);
            changed = true;
        }

        if (rGrip is null && rHand is not null)
        {
            rGrip = new BoneDefinition
            {
                Name = "r_grip",
                Parent = "r_hand",
                Offset = [-gripOffsetX, 0f, 0f]
            };
            bones.Add(rGrip);
            changed = true;
        }

        // Needed when project.Bones was null, since bones is then a list the project does not yet
        // hold.
        if (changed)
        {
            project.Bones = bones;
        }

        // 5. Copy legacy `shoulders` rotation data into the new bone names; fill grips.
        var migratedStances = 0;
        // Every non-null stance gets grip entries even without shoulders data. Adding only grips
        // does not count the stance as migrated.
        foreach (var (_, stance) in stances)
        {
            if (stance is null)
            {
                continue;
            }

            stance.D3 ??= new Dictionary<string, BoneRotation3D>(StringComparer.Ordinal);
            stance.D2 ??= new Dictionary<string, float>(StringComparer.Ordinal);

            var stanceChanged = false;

            // Existing l_shoulder or r_shoulder entries are never overwritten, but the shoulders
            // entry is removed in every case.
            if (stance.D3.TryGetValue("shoulders", out var legacy3) && legacy3 is not null)
            {
                if (!stance.D3.ContainsKey("l_shoulder"))
                {
                    stance.D3["l_shoulder"] = new BoneRotation3D
                    {
                        Rx = legacy3.Rx,
                        Ry = legacy3.Ry,
                        Rz = legacy3.Rz,
                        Px = legacy3.Px,
                        Py = legacy3.Py,
                        Pz = legacy3.Pz
                    };
                }

                // Y and Z rotation and X translation are negated: shoulders Ry 20, Rz 10, Px 0.01
                // gives r_shoulder Ry -20, Rz -10, Px -0.01, while l_shoulder copies the values
                // unchanged.
                if (!stance.D3.ContainsKey("r_shoulder"))
                {
                    // Right shoulder is the mirrored counterpart.
                    stance.D3["r_shoulder"] = new BoneRotation3D
                    {
                        Rx = legacy3.Rx,
                        Ry = -legacy3.Ry,
                        Rz = -legacy3.Rz,
                        Px = legacy3.Px.HasValue ? -legacy3.Px.Value : null,
                        Py = legacy3.Py,
                        Pz = legacy3.Pz
                    };
                }

                stance.D3.Remove("shoulders");
                stanceChanged = true;
            }

            if (!stance.D3.ContainsKey("l_grip"))
            {
                stance.D3["l_grip"] = new BoneRotation3D();
            }

            if (!stance.D3.ContainsKey("r_grip"))
            {
                stance.D3["r_grip"] = new BoneRotation3D();
            }

            // The 2D value splits the same way: shoulders 15 gives l_shoulder 15 and r_shoulder
            // -15.
            if (stance.D2.TryGetValue("shoulders", out var legacy2))
            {
                if (!stance.D2.ContainsKey("l_shoulder"))
                {
                    stance.D2["l_shoulder"] = legacy2;
                }

                if (!stance.D2.ContainsKey("r_shoulder"))
                {
                    stance.D2["r_shoulder"] = -legacy2;
                }

                stance.D2.Remove("shoulders");
                stanceChanged = true;
            }

            if (!stance.D2.ContainsKey("l_grip"))
            {
                stance.D2["l_grip"] = 0f;
            }

            if (!stance.D2.ContainsKey("r_grip"))
            {
                stance.D2["r_grip"] = 0f;
            }

            if (stanceChanged)
            {
                migratedStances++;
            }
        }

        // At most one warning per call. The count covers stances whose shoulders data was moved in
        // D3 or D2.
        if (issues is not null && (changed || migratedStances > 0))
        {
            issues.Add(ImportValidationIssueFactory.Warning(
                "legacy_topdown_split_shoulders_migrated",
                $"Legacy 9-bone top-down rig was migrated to the canonical 12-bone layout. " +
                $"The single 'shoulders' bone was split into 'l_shoulder' and 'r_shoulder' " +
                $"(locked mirror) and 'l_grip' / 'r_grip' weapon-grip tips were appended. " +
                $"{migratedStances} stance(s) had 'shoulders' rotation data migrated.",
                "$.bones",
                "Re-export the project from ElvoLin Studio to persist the migrated layout."));
        }

        // True if any bone or stance changed. Grip entries added to stances alone do not make it
        // true.
        return changed || migratedStances > 0;
    }

    /// <summary>
    /// Inserts the new bone immediately after the anchor, keeping the rest of the array stable.
    /// If the anchor is absent, appends.
    /// </summary>
    private static void InsertAfter(List<BoneDefinition> bones, string anchorName, BoneDefinition newBone)
    {
        // Null entries are skipped, the anchor is matched ignoring case, and the new bone goes in
        // after the first match only.
        for (var i = 0; i < bones.Count; i++)
        {
            var candidate = bones[i];
            if (candidate is null || !string.Equals(candidate.Name, anchorName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            bones.Insert(i + 1, newBone);
            return;
        }

        bones.Add(newBone);
    }
}
