/*
 * Upgrades a top-down rig built around one 'shoulders' bone. The bone is replaced by left and
 * right shoulders under body, arms are reparented onto them, and grip bones are appended under
 * existing hands. In every stance, shoulders data is split into a left copy and a mirrored right
 * copy. Nothing happens unless the rig has a shoulders bone or some stance has 3D or 2D shoulders
 * data. It returns true when the rig changed or any stance held shoulders data, and then adds one
 * warning if issues was given.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

using Math = System.Math;

public static class TopDownRigMigrator
{
    /// <summary>
    /// The left shoulder sits at +ShoulderSpreadX and the right at -ShoulderSpreadX. Reparented arm
    /// offsets are shifted by the same amount.
    /// </summary>
    private const float ShoulderSpreadX = 0.05f;
    private const float DefaultShoulderOffsetY = 0.03f;
    /// <summary>
    /// The grip x offset is positive on the left hand and negative on the right.
    /// </summary>
    private const float GripOffsetX = 0.04f;

    public static bool MigrateInPlace(ElvoLinProject project, ICollection<ProjectValidationIssue>? issues = null)
    {
        if (project is null)
        {
            return false;
        }

        // With no bones list, a new list is used and stored back only if something was added to
        // it.
        var bones = project.Bones ?? new List<BoneDefinition>();
        var stances = project.Stances ?? new Dictionary<string, StanceData>(StringComparer.Ordinal);

        // This detection ignores case, while the switch below matches names exactly.
        var hasLegacyTopDownRig = bones.Any(b => string.Equals(b?.Name, "shoulders", StringComparison.OrdinalIgnoreCase));
        var hasLegacyStanceData = stances.Values.Any(stance =>
            stance is not null && (stance.D3?.ContainsKey("shoulders") == true || stance.D2?.ContainsKey("shoulders") == true));

        if (!hasLegacyTopDownRig && !hasLegacyStanceData)
        {
            return false;
        }

        var changed = false;

        BoneDefinition? legacyShoulders = null;
        BoneDefinition? lShoulder = null;
        BoneDefinition? rShoulder = null;
        BoneDefinition? lHand = null;
        BoneDefinition? rHand = null;
        BoneDefinition? lArm = null;
        BoneDefinition? rArm = null;
        BoneDefinition? lGrip = null;
        BoneDefinition? rGrip = null;

        // When several bones share a name, the last one found is used.
        foreach (var bone in bones)
        {
            if (bone is null || string.IsNullOrWhiteSpace(bone.Name))
            {
                continue;
            }

            switch (bone.Name)
            {
                case "shoulders": legacyShoulders = bone; break;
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

        // Shoulder height comes from the legacy bone's y offset when its offset has at least two
        // components, and from DefaultShoulderOffsetY otherwise.
        var legacyShoulderOffsetY = legacyShoulders?.Offset is { Length: > 1 }
            ? legacyShoulders.Offset[1]
            : DefaultShoulderOffsetY;

        if (legacyShoulders is not null)
        {
            if (bones.Remove(legacyShoulders)) changed = true;
        }

        // A new left shoulder goes right after body and the right shoulder right after it, giving
        // body, l_shoulder, r_shoulder; without a body bone both are appended. Existing shoulder
        // bones are only reparented, which does not count as a change.
        if (lShoulder is null)
        {
            lShoulder = new BoneDefinition
            {
                Name = "l_shoulder",
                Parent = "body",
                Offset = new[] { ShoulderSpreadX, legacyShoulderOffsetY, 0f }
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
                Offset = new[] { -ShoulderSpreadX, legacyShoulderOffsetY, 0f }
            };
            InsertAfter(bones, "l_shoulder", rShoulder);
            changed = true;
        }
        else
        {
            rShoulder.Parent = "body";
        }

        // Example: l_arm at x 0.09 under shoulders becomes x 0.04 under l_shoulder, and r_arm at
        // -0.09 becomes -0.04. This keeps each arm at the same x when the legacy shoulders bone
        // sat at x 0 under body. Rounding uses the default to-even mode.
        if (lArm is not null)
        {
            if (string.Equals(lArm.Parent, "shoulders", StringComparison.OrdinalIgnoreCase))
            {
                lArm.Parent = "l_shoulder";
                if (lArm.Offset is { Length: > 0 })
                {
                    lArm.Offset[0] = (float)Math.Round(lArm.Offset[0] - ShoulderSpreadX, 4);
                }
                changed = true;
            }
            else if (string.IsNullOrEmpty(lArm.Parent))
            {
                // An arm with no parent is attached to its shoulder, and its offset is left as is.
                lArm.Parent = "l_shoulder";
                changed = true;
            }
        }

        if (rArm is not null)
        {
            if (string.Equals(rArm.Parent, "shoulders", StringComparison.OrdinalIgnoreCase))
            {
                rArm.Parent = "r_shoulder";
                if (rArm.Offset is { Length: > 0 })
                {
                    rArm.Offset[0] = (float)Math.Round(rArm.Offset[0] + ShoulderSpreadX, 4);
                }
                changed = true;
            }
            else if (string.IsNullOrEmpty(rArm.Parent))
            {
                rArm.Parent = "r_shoulder";
                changed = true;
            }
        }

        // Grips are appended at the end of the list, and only where the matching hand exists.
        if (lGrip is null && lHand is not null)
        {
            lGrip = new BoneDefinition
            {
                Name = "l_grip",
                Parent = "l_hand",
                Offset = new[] { GripOffsetX, 0f, 0f }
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
                Offset = new[] { -GripOffsetX, 0f, 0f }
            };
            bones.Add(rGrip);
            changed = true;
        }

        if (changed)
        {
            project.Bones = bones;
        }

        var stancesMigrated = 0;

        foreach (var stance in stances.Values)
        {
            if (stance is null)
            {
                continue;
            }

            // Missing maps are created with ordinal keys so grip entries can be added to every
            // stance.
            stance.D3 ??= new Dictionary<string, BoneRotation3D>(StringComparer.Ordinal);
            stance.D2 ??= new Dictionary<string, float>(StringComparer.Ordinal);

            var stanceChanged = false;

            // The right side mirrors the left: Ry, Rz and Px are negated, while Rx, Py and Pz are
            // copied. For example, Ry 10, Rz -20, Px 0.1 gives right Ry -10, Rz 20, Px -0.1. An
            // entry already present for either side is kept.
            if (stance.D3.TryGetValue("shoulders", out var legacy3d) && legacy3d is not null)
            {
                if (!stance.D3.ContainsKey("l_shoulder"))
                {
                    stance.D3["l_shoulder"] = new BoneRotation3D
                    {
                        Rx = legacy3d.Rx,
                        Ry = legacy3d.Ry,
                        Rz = legacy3d.Rz,
                        Px = legacy3d.Px,
                        Py = legacy3d.Py,
                        Pz = legacy3d.Pz
                    };
                }

                if (!stance.D3.ContainsKey("r_shoulder"))
                {
                    stance.D3["r_shoulder"] = new BoneRotation3D
                    {
                        Rx = legacy3d.Rx,
                        Ry = -legacy3d.Ry,
                        Rz = -legacy3d.Rz,
                        Px = legacy3d.Px is null ? null : -legacy3d.Px.Value,
                        Py = legacy3d.Py,
                        Pz = legacy3d.Pz
                    };
                }

                // The legacy key is removed even when both sides already existed, and the stance
                // still counts as migrated.
                stance.D3.Remove("shoulders");
                stanceChanged = true;
            }

            // Grip entries are added to every stance, but adding them alone does not count toward
            // stancesMigrated or the return value.
            if (!stance.D3.ContainsKey("l_grip"))
            {
                stance.D3["l_grip"] = new BoneRotation3D();
            }

            if (!stance.D3.ContainsKey("r_grip"))
            {
                stance.D3["r_grip"] = new BoneRotation3D();
            }

            // 2D data is a single angle: the left side copies it and the right side negates it, so
            // 15 gives 15 and -15.
            if (stance.D2.TryGetValue("shoulders", out var legacy2d))
            {
                if (!stance.D2.ContainsKey("l_shoulder"))
                {
                    stance.D2["l_shoulder"] = legacy2d;
                }

                if (!stance.D2.ContainsKey("r_shoulder"))
                {
                    stance.D2["r_shoulder"] = -legacy2d;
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
                stancesMigrated++;
            }
        }

        // One warning covers both the rig and all stances. Its count reports the stances that held
        // shoulders data.
        if (issues is not null && (changed || stancesMigrated > 0))
        {
            issues.Add(ImportValidationIssueFactory.Warning(
                "legacy_topdown_split_shoulders_migrated",
                $"Legacy 9-bone top-down rig was migrated to the canonical 12-bone layout. " +
                $"The single 'shoulders' bone was split into 'l_shoulder' and 'r_shoulder' " +
                $"(locked mirror) and 'l_grip' / 'r_grip' weapon-grip tips were appended. " +
                $"{stancesMigrated} stance(s) had 'shoulders' rotation data migrated.",
                "$.bones",
                "Re-export the project from ElvoLin Studio to persist the migrated layout."));
        }

        return changed || stancesMigrated > 0;
    }

    /// <summary>
    /// Inserts right after the first bone whose name matches case-insensitively, or appends when
    /// none matches.
    /// </summary>
    private static void InsertAfter(List<BoneDefinition> bones, string anchorName, BoneDefinition newBone)
    {
        for (var index = 0; index < bones.Count; index++)
        {
            var bone = bones[index];
            if (bone is not null && string.Equals(bone.Name, anchorName, StringComparison.OrdinalIgnoreCase))
            {
                bones.Insert(index + 1, newBone);
                return;
            }
        }

        bones.Add(newBone);
    }
}
