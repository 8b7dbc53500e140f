using BrileTec.Shared.Networking;

namespace Galtarex.Host.Serve;

/// <summary>
/// The server's own cap on the in-flight cast list it will encode. Lists over
/// the cap keep only their most recent entries.
/// </summary>
public static class SkillCastWire
{
    public const int MaximumCasts = 64;

    /// <summary>
    /// The authoritative cast-state section for one snapshot, or <see langword="null"/>
    /// when there are no casts to report.
    /// </summary>
    public static byte[]? Section(SkillCastStateSnapshot? casts)
    {
        // When there are no casts, no section is produced at all, not an empty one.
        if (casts is null || casts.Casts.Count == 0)
        {
            return null;
        }

        if (casts.Casts.Count <= MaximumCasts)
        {
            return SkillCastStateSectionSerializer.ToBytes(casts);
        }

        SkillCastStateEntrySnapshot[] reduced = new SkillCastStateEntrySnapshot[MaximumCasts];
        for (int index = 0; index < MaximumCasts; index++)
        {
            // This copies the last MaximumCasts entries in their existing order. For example, with
            // 70 casts it keeps indices 6 to 69.
            reduced[index] = casts.Casts[casts.Casts.Count - MaximumCasts + index];
        }

        return SkillCastStateSectionSerializer.ToBytes(new SkillCastStateSnapshot(reduced));
    }
}
