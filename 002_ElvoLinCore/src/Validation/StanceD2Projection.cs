namespace ElvoLin.Core.Validation;
using System;
using System.Collections.Generic;
using ElvoLin.Core.Models;

/// <summary>
/// Keeps runtime-facing stance D2 read models synchronized with the authored D3 source.
/// </summary>
public static class StanceD2Projection
{
    /// <summary>
    /// Recomputes persisted D2 stance angles from their corresponding D3 data.
    /// Stances without D2 data are left unchanged.
    /// </summary>
    public static void Refresh(ElvoLinProject? project)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (project.Stances == null)
        {
            return;
        }

        // The template is inferred from the bones once per refresh, not read from the project.
        bool topDown = RigTemplateDetector.InferTemplateId(project.Bones) == "top_down_humanoid";
        foreach (StanceData stance in project.Stances.Values)
        {
            // Only stances that already hold D2 angles are rewritten.
            if (stance?.D2 == null || stance.D2.Count == 0 || stance.D3 == null)
            {
                continue;
            }

            var projected = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach ((string boneName, BoneRotation3D rotation) in stance.D3)
            {
                projected[boneName] = rotation == null ? 0f : ProjectAngle(rotation, topDown);
            }

            // D2 is replaced as a whole, so angles for bones absent from D3 are dropped. A null
            // rotation projects to 0.
            stance.D2 = projected;
        }
    }

    private static float ProjectAngle(BoneRotation3D rotation, bool topDown)
    {
        if (topDown)
        {
            return rotation.Rz;
        }

        // The side view keeps whichever axis has the larger magnitude, and ties go to Rx. For
        // example, Rx = -30 and Rz = 20 give -30.
        return MathF.Abs(rotation.Rx) >= MathF.Abs(rotation.Rz) ? rotation.Rx : rotation.Rz;
    }
}
