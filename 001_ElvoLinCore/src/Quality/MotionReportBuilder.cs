using ElvoLin.Core.Animation;
using ElvoLin.Core.Math;
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Quality;

/// <summary>Motion statistics of a sampled clip: its loop seam, origin jumps and per-bone peak angular speed.</summary>
public sealed class MotionReport
{
    /// <summary>Worst bone rotation between the first and last frame of a loop (0 for a one-shot).</summary>
    public double SeamRotationDeg { get; set; }
    /// <summary>Origin drift between the first and last frame of a loop (0 for a one-shot).</summary>
    public double SeamOriginMeters { get; set; }
    /// <summary>True when the origin moves more than 0.5 m between two consecutive frames.</summary>
    public bool OriginTeleportSuspected { get; set; }
    public List<MotionBoneStat> BoneStats { get; set; } = [];
}

public sealed class MotionBoneStat
{
    public string Bone { get; set; } = "";
    public double MaxAngularVelocityDegPerSec { get; set; }
}

public static class MotionReportBuilder
{
    private const float OriginTeleportMeters = 0.5f;

    public static MotionReport Build(SampledClip sample, ElvoLinProject project)
    {
        ArgumentNullException.ThrowIfNull(sample);
        var report = new MotionReport();
        var frames = sample.Frames;
        if (frames.Count == 0) return report;
        // The origin is the project's root bone, the first bone without a parent.
        var origin = project?.Bones?.FirstOrDefault(b => string.IsNullOrWhiteSpace(b.Parent))?.Name ?? "origin";

        Vec3? OriginOf(SampledFrame frame) => frame.Bones.FirstOrDefault(b => b.Name == origin)?.WorldPosition;
        for (var f = 1; f < frames.Count; f++)
            if (OriginOf(frames[f - 1]) is { } a && OriginOf(frames[f]) is { } b && (b - a).Length() > OriginTeleportMeters)
                report.OriginTeleportSuspected = true;

        if (sample.Loop && frames.Count > 1)
        {
            var first = frames[0].Bones.ToDictionary(b => b.Name, StringComparer.Ordinal);
            foreach (var bone in frames[^1].Bones)
                if (first.TryGetValue(bone.Name, out var start))
                    report.SeamRotationDeg = System.Math.Max(report.SeamRotationDeg, AngleDegrees(start.LocalRotation, bone.LocalRotation));
            if (OriginOf(frames[0]) is { } a && OriginOf(frames[^1]) is { } b)
                report.SeamOriginMeters = (b - a).Length();
        }

        foreach (var name in sample.BoneNames)
        {
            double peak = 0;
            for (var f = 1; f < frames.Count; f++)
            {
                var dt = frames[f].Seconds - frames[f - 1].Seconds;
                var before = frames[f - 1].Bones.FirstOrDefault(b => b.Name == name);
                var after = frames[f].Bones.FirstOrDefault(b => b.Name == name);
                if (dt <= 0f || before is null || after is null) continue;
                peak = System.Math.Max(peak, AngleDegrees(before.LocalRotation, after.LocalRotation) / dt);
            }
            report.BoneStats.Add(new MotionBoneStat { Bone = name, MaxAngularVelocityDegPerSec = peak });
        }
        return report;
    }

    /// <summary>The angle of the rotation from a to b; q and -q count as the same rotation.</summary>
    private static double AngleDegrees(Quaternion a, Quaternion b)
    {
        var dot = MathF.Abs(Quaternion.Dot(a.Normalized(), b.Normalized()));
        return 2.0 * System.Math.Acos(System.Math.Clamp(dot, 0f, 1f)) * 180.0 / System.Math.PI;
    }
}
