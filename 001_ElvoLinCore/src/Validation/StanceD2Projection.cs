using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

/// <summary>
/// Refreshes legacy 2D stance angles from 3D poses so saves and older reader paths stay aligned with D3.
/// Platform projects use the dominant X/Z axis as the screen angle; top-down projects use Z.
/// </summary>
public static class StanceD2Projection
{
    public static void Refresh(ElvoLinProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (project.Stances is null)
        {
            return;
        }

        // The rig template is inferred once per call and applies to every stance.
        var topDown = RigTemplateDetector.InferTemplateId(project.Bones) == "top_down_humanoid";

        foreach (var stance in project.Stances.Values)
        {
            // Only stances that already have non-empty 2D angles are rewritten, so a stance never
            // gains a D2 map here.
            if (stance?.D2 is null || stance.D2.Count == 0 || stance.D3 is null)
            {
                continue;
            }

            // The map is rebuilt rather than merged, so D2 bones absent from D3 are dropped. A
            // null rotation becomes 0.
            var refreshed = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (var (bone, rotation) in stance.D3)
            {
                refreshed[bone] = rotation is null ? 0f : ProjectAngle(rotation, topDown);
            }

            stance.D2 = refreshed;
        }
    }

    private static float ProjectAngle(BoneRotation3D rotation, bool topDown)
    {
        if (topDown)
        {
            return rotation.Rz;
        }

        // Pick the axis with the larger magnitude; ties go to Rx.
        return MathF.Abs(rotation.Rx) >= MathF.Abs(rotation.Rz) ? rotation.Rx : rotation.Rz;
    }
}
