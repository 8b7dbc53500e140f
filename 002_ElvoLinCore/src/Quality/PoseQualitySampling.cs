/*
 * Converts animation output into pose-quality input. FromBones turns one frame of world-space bone
 * snapshots into a QualityPose with local rotations derived from each parent. FromSampledClip
 * applies it to every clip frame under the "authored" stage. It adds a coverage note whenever
 * phase data, requested cycles or sampling density fall short, and marks the sequence Complete
 * only when no note was added.
 */
using ElvoLin.Core.Animation;

namespace ElvoLin.Core.Quality;

public static class PoseQualitySampling
{
    public static QualityPose FromBones(IEnumerable<BonePoseSnapshot> bones)
    {
        // ToDictionary throws ArgumentException if two bones share a name.
        var dict = bones.ToDictionary(b => b.Name, StringComparer.Ordinal);
        // A quaternion is accepted only when all components are finite and its squared length lies
        // strictly between 1e-6 and 1e6.
        static bool Valid(ElvoLin.Core.Math.Quaternion q) =>
            float.IsFinite(q.X)&&float.IsFinite(q.Y)&&float.IsFinite(q.Z)&&float.IsFinite(q.W) &&
            q.X*q.X+q.Y*q.Y+q.Z*q.Z+q.W*q.W is >1e-6f and <1e6f;
        var pose = new QualityPose();
        foreach (var b in dict.Values)
        {
            // A bone whose named parent is absent from the snapshot gets no local rotation. A root
            // bone, which has a null parent, keeps its world rotation as its local rotation.
            var q = b.WorldRotation; var localRotationAvailable = b.Parent == null || dict.ContainsKey(b.Parent);
            if (Valid(q))
            {
                q = q.Normalized();
                if (b.Parent != null && dict.TryGetValue(b.Parent, out var parent))
                {
                    localRotationAvailable = Valid(parent.WorldRotation);
                    // The local rotation is conj(parentWorld) * childWorld, both normalized, so
                    // applying the parent's world rotation to it gives back the child's world
                    // rotation.
                    if (localRotationAvailable) q = (parent.WorldRotation.Normalized().Conjugated() * q).Normalized();
                }
            }
            // The position is copied even when the rotation is rejected. The rotation is written
            // only if both its own and the parent's rotations are valid; otherwise LocalRotation
            // is left empty.
            pose.Joints.Add(b.Name, new QualityJoint { Position = [b.WorldPosition.X, b.WorldPosition.Y, b.WorldPosition.Z], LocalRotation = localRotationAvailable && Valid(q) ? [q.X, q.Y, q.Z, q.W] : [] });
        }
        return pose;
    }

    public static PoseQualitySequence FromSampledClip(SampledClip clip, PoseQualityProfile profile, int requestedFps, int requestedCycles)
    {
        var seq = new PoseQualitySequence { Profile = profile };
        if (profile.Contacts.Any(r => r.Phases.Count > 0) || profile.Balance.Count > 0 || profile.Collisions.Any(r => r.AllowedPhases.Count > 0)) seq.CoverageNotes.Add("phase_metadata_unavailable_in_authored_sampler");
        // This applies only to looping clips that recorded fewer cycles than requested.
        if (clip.Loop && clip.RecordedCycles < requestedCycles) seq.CoverageNotes.Add("recorded_cycles_reduced");
        foreach (var frame in clip.Frames)
        {
            var pose = FromBones(frame.Bones);
            seq.Frames.Add(new QualityFrame { Seconds = frame.Seconds, Stages = new() { ["authored"] = pose } });
        }
        // A gap counts as too coarse when it exceeds the requested frame period by more than 1%,
        // with fps clamped to the range 1 to 240. Example: at 30 fps the limit is 1.01 / 30 ≈
        // 0.0337 s. A clip with fewer than two frames yields no gaps and adds no note.
        if (clip.Frames.Zip(clip.Frames.Skip(1), (a, b) => b.Seconds - a.Seconds).Any(dt => dt > 1.01 / System.Math.Clamp(requestedFps, 1, 240))) seq.CoverageNotes.Add("sampling_resolution_reduced");
        seq.Complete = seq.CoverageNotes.Count == 0;
        return seq;
    }
}
