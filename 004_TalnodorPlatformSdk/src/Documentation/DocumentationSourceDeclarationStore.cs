/*
 * Keeps a small JSON state file of observed documentation sources, one per slot, with a revision
 * counter that advances when the source set changes. Each public operation takes an exclusive lock
 * file beside the state path and reads and validates the state. Where a change is needed, it
 * writes the new state to a temp file and moves that file over the original. Observe records or
 * replaces a slot, Invalidate removes one, and Declare drops sources whose route no longer matches
 * before passing the remaining identities and revision to
 * DocumentationCounterpartIdentity.Declare.
 */
using System.Text;
using System.Text.Json;

namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>Atomic declarations live in machine-local instance state; never commit them.</summary>
public sealed class DocumentationSourceDeclarationStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string path;
    private readonly TimeProvider clock;
    public DocumentationSourceDeclarationStore(string path, TimeProvider? clock = null)
    {
        // Only fully qualified paths are accepted. GetFullPath then normalizes segments such as
        // '..'.
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("Absolute instance-local declaration path required.");
        this.path = Path.GetFullPath(path);
        this.clock = clock ?? TimeProvider.System;
    }
    /// <summary>
    /// Hashes a version tag and the three values joined by newlines, giving 64 lowercase hex
    /// characters. The separators keep slot 'a' with engine 'bc' distinct from slot 'ab' with
    /// engine 'c'.
    /// </summary>
    public static string RouteFingerprint(string slot, string engine, string endpoint) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("documentation-route-v1\n" + slot + "\n" + engine + "\n" + endpoint))).ToLowerInvariant();

    /// <summary>
    /// The read happens under the lock, so the revision returned reflects a finished operation.
    /// </summary>
    public long ReadRevision() { using var _ = Lease(); return Read().Revision; }

    public void Observe(string slot, string routeSha256, DocumentationSourceIdentity identity, long? expectedRevision = null)
    {
        if (!ValidSlot(slot) || !DocumentationCounterpartIdentity.IsSha256(routeSha256) || !identity.IsValid)
            throw new ArgumentException("Complete verified documentation observation required.");
        using var _ = Lease();
        var state = Read();
        // A caller that inspected at revision N passes N here. The write is refused if any other
        // operation has moved the revision since then.
        if (expectedRevision is { } expected && state.Revision != expected)
            throw new InvalidDataException("Documentation changed during identity inspection; inspect again.");
        // Read guarantees that slots are distinct, so at most one entry can match.
        var old = state.Sources.SingleOrDefault(x => x.Slot == slot);
        var next = state.Sources.Where(x => x.Slot != slot).Append(new Observation(slot, routeSha256, identity, clock.GetUtcNow())).OrderBy(x => x.Slot, StringComparer.Ordinal).ToArray();
        // The check runs after the slot is replaced. A slot re-observed with its own engine and
        // profile therefore passes, while a ninth slot or a second slot with the same pair is
        // rejected.
        if (next.Length > 8 || next.Select(x => (x.Identity.Engine, x.Identity.Profile)).Distinct().Count() != next.Length)
            throw new InvalidDataException("Duplicate or excessive documentation sources.");
        // The revision advances only on a real change. Re-observing the same route and identity
        // still writes, which refreshes the observation time.
        var changed = old is null || old.RouteSha256 != routeSha256 || old.Identity != identity;
        // The checked increment throws OverflowException at long.MaxValue instead of wrapping.
        Write(new State(1, changed ? checked(state.Revision + 1) : state.Revision, next));
    }
    public void Invalidate(string slot)
    {
        if (!ValidSlot(slot)) throw new ArgumentException("Invalid documentation slot.");
        using var _ = Lease();
        var state = Read();
        // The revision increments even when the slot was absent.
        Write(new State(1, checked(state.Revision + 1), state.Sources.Where(x => x.Slot != slot).ToArray()));
    }
    public string Declare(string sanitizedCapabilities, IReadOnlyDictionary<string, string> currentRoutes)
    {
        using var _ = Lease();
        var state = Read();
        // A source is kept only if currentRoutes still holds the same route hash for its slot.
        // Slots missing from the dictionary are dropped.
        var usable = state.Sources.Where(x => currentRoutes.TryGetValue(x.Slot, out var route) && route == x.RouteSha256).ToArray();
        var next = usable.Length == state.Sources.Length ? state : new State(1, checked(state.Revision + 1), usable);
        // A write happens when sources were dropped, or when no file exists yet, so the first
        // declaration persists revision 1.
        if (next != state || !File.Exists(path)) Write(next);
        return DocumentationCounterpartIdentity.Declare(sanitizedCapabilities, next.Sources.Select(x => x.Identity).ToArray(), next.Revision);
    }
    /// <summary>
    /// The lock is opened with FileShare.None, so a concurrent open fails instead of waiting.
    /// Disposing the returned stream releases the lock.
    /// </summary>
    private FileStream Lease() { Directory.CreateDirectory(Path.GetDirectoryName(path)!); return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
    private State Read()
    {
        // A missing file reads as an empty state at revision 1.
        if (!File.Exists(path)) return new State(1, 1, Array.Empty<Observation>());
        // The 64 KiB size bound is checked before the file is read or deserialized.
        if (new FileInfo(path).Length > 64 * 1024) throw new InvalidDataException("Declaration state exceeds bounds.");
        var state = JsonSerializer.Deserialize<State>(File.ReadAllBytes(path), Json);
        // Rejects an unknown schema, a revision below 1, more than eight sources, invalid entries,
        // duplicate slots, or duplicate engine and profile pairs. The file itself is left
        // untouched.
        if (state is null || state.Schema != 1 || state.Revision < 1 || state.Sources is null || state.Sources.Length > 8 ||
            state.Sources.Any(x => x is null || !ValidSlot(x.Slot) || !DocumentationCounterpartIdentity.IsSha256(x.RouteSha256) || x.Identity?.IsValid != true) ||
            state.Sources.Select(x => x.Slot).Distinct(StringComparer.Ordinal).Count() != state.Sources.Length || state.Sources.Select(x => (x.Identity.Engine, x.Identity.Profile)).Distinct().Count() != state.Sources.Length)
            throw new InvalidDataException("Invalid declaration state; preserve it for recovery.");
        return state;
    }
    private void Write(State state)
    {
        // A fresh GUID per write keeps temp names from colliding.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, state, Json);
                // Flush(true) pushes buffered data to disk before the move, so the file renamed
                // into place is complete.
                stream.Flush(true);
            }
            // The overwrite flag lets the move replace the existing state file in a single step.
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// A valid slot is 1 to 100 ASCII letters, digits, '-', '.' or '_'. For example, 'api-v2.docs'
    /// passes and 'a b' fails.
    /// </summary>
    private static bool ValidSlot(string? value) => value is { Length: > 0 and <= 100 } && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
    /// <summary>
    /// Read accepts only Schema 1, and every write in this class sets it to 1.
    /// </summary>
    private sealed record State(int Schema, long Revision, Observation[] Sources);
    private sealed record Observation(string Slot, string RouteSha256, DocumentationSourceIdentity Identity, DateTimeOffset ObservedUtc);
}
