namespace Galtarex.Host.Serve;

using BrileTec.Shared.Networking;
using BrileTec.Simulation.Snapshot;

/// <summary>
///     Serializes a world snapshot for the wire, referring to the arena's object plan
///     when the layout carries a valid revision and hash.
/// </summary>
public static class ArenaKeyframe
{
    public static byte[] ToWireBytes(WorldStateSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var layout = snapshot.ArenaLayout;
        // The full snapshot is sent unless the layout has a positive revision and a hash of 64
        // lowercase hex characters; only then is the plan sent by reference.
        if (layout is null || layout.ObjectPlanRevision <= 0 || !IsCanonicalSha256(layout.ObjectPlanHash))
            return WorldStateSnapshotSerializer.ToBytes(snapshot);

        return WorldStateSnapshotSerializer.ToBytes(
            snapshot,
            ObjectPlanTransportMode.Reference,
            new ObjectPlanReceipt(-1, layout.ObjectPlanRevision, layout.ObjectPlanHash),
            new ObjectPlanStateReference(layout.ObjectPlanRevision, layout.ObjectPlanHash),
            null);
    }

    /// <summary>
    ///     True only for 64 lowercase hexadecimal characters.
    /// </summary>
    public static bool IsCanonicalSha256(string? hash)
    {
        if (hash is null || hash.Length != 64)
            return false;
        // Uppercase hex fails, so such a hash falls back to full serialization.
        foreach (var c in hash)
            if (c is not (>= '0' and <= '9' or >= 'a' and <= 'f'))
                return false;
        return true;
    }
}
