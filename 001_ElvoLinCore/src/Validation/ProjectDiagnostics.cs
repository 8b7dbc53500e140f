/*
 * Collects readable problem lines in a fixed order of bones, then stances, then clips, each
 * prefixed with Warning: or Error:. Bone names are compared ordinally without trimming. Each
 * non-null clip's own checks are delegated to AnimClipCompiler.ValidateClip together with the
 * project's stances.
 */
using ElvoLin.Core.Animation;
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

/// <summary>
/// 项目诊断工具 - 检测潜在问题
/// </summary>
public static class ProjectDiagnostics
{
    /// <summary>
    /// 验证项目数据完整性
    /// </summary>
    public static IReadOnlyList<string> Validate(ElvoLinProject project)
    {
        ArgumentNullException.ThrowIfNull(project);

        var issues = new List<string>();

        // 检查骨骼
        if (project.Bones == null || project.Bones.Count == 0)
        {
            issues.Add("Warning: project has no bone definitions.");
        }
        else
        {
            // Duplicates are gathered in a set and reported once each in ordinal order, so three
            // bones named spine give a single error.
            var duplicateNames = new HashSet<string>(StringComparer.Ordinal);
            var seenNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (var bone in project.Bones)
            {
                if (!string.IsNullOrWhiteSpace(bone.Name) && !seenNames.Add(bone.Name))
                {
                    duplicateNames.Add(bone.Name);
                }
            }

            foreach (var duplicateName in duplicateNames.OrderBy(static name => name, StringComparer.Ordinal))
            {
                issues.Add($"Error: duplicate bone name '{duplicateName}'.");
            }

            foreach (var bone in project.Bones)
            {
                if (string.IsNullOrWhiteSpace(bone.Parent))
                {
                    continue;
                }

                // The parent lookup uses the same case-sensitive set, so a parent written as Spine
                // against a bone named spine is reported missing.
                if (!seenNames.Contains(bone.Parent))
                {
                    issues.Add($"Error: bone '{bone.Name}' references missing parent '{bone.Parent}'.");
                }
            }
        }

        // 检查姿态
        if (project.Stances == null || project.Stances.Count == 0)
        {
            issues.Add("Warning: project has no stances.");
        }

        // 检查动画
        if (project.Clips == null || project.Clips.Count == 0)
        {
            issues.Add("Warning: project has no clips.");
        }
        else
        {
            // A missing stances map is replaced by an empty one so clip checks still run, against
            // an empty stance set.
            var availableStances = project.Stances ?? new Dictionary<string, StanceData>();
            foreach (var (clipName, clip) in project.Clips)
            {
                if (clip == null)
                {
                    continue;
                }

                foreach (var issue in AnimClipCompiler.ValidateClip(clipName, clip, availableStances))
                {
                    issues.Add($"Clip '{clipName}': {issue}");
                }
            }
        }

        return issues;
    }
}
