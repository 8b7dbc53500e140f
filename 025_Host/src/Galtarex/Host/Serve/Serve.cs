/*
 * Issues single-use join proofs for one public room and durably journals that room's match
 * evidence. PublicAdmissionGate signs a verified seat with a room key and returns it encoded under
 * code 'A'. Redeem checks the seat against the room, release and a 60-second expiry window,
 * verifies the signature, and burns the ticket id. PublicMatchEvidence appends flushed JSON lines
 * to a new journal, then Complete seals it, hashes it and publishes the outcome file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using Talnodor.Platform.Sdk.Galtarex;
using Galtarex.Match;

namespace Galtarex.Host.Serve;

/// <summary>Grants one public room join from a short-lived HMAC-signed verified seat.</summary>
public sealed class PublicAdmissionGate
{
    /// <summary>Identifies the admission proof on a private room link.</summary>
    public const char AdmissionCode = 'A';
    /// <summary>
    /// Decoded from the 64-hex-digit room secret, so it is always 32 bytes; the same key both signs
    /// in Encode and verifies in Redeem.
    /// </summary>
    private readonly byte[] key;
    private readonly string environment;
    private readonly Guid roomId;
    private readonly GaltarexReleaseIdentity release;
    /// <summary>
    /// Ticket ids already redeemed. Once it holds 128 entries, every later Redeem returns null,
    /// even for a valid proof.
    /// </summary>
    private readonly HashSet<Guid> consumed = [];
    private readonly TimeProvider clock;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>Creates the room's unpredictable admission-signing key.</summary>
    public PublicAdmissionGate(string environment, Guid roomId, GaltarexReleaseIdentity release, string roomSecret, TimeProvider? clock = null)
    {
        if (!GaltarexEnvironment.IsValid(environment) || roomId == Guid.Empty || !GaltarexContractRules.SameRelease(release, release)
            || roomSecret is null || roomSecret.Length != 64 || !roomSecret.All(Uri.IsHexDigit))
        {
            throw new ArgumentException("Invalid public room admission configuration.");
        }
        this.environment = environment;
        this.roomId = roomId;
        this.release = release;
        key = Convert.FromHexString(roomSecret);
        this.clock = clock ?? TimeProvider.System;
    }
    /// <summary>Exports a signed proof for the verified client.</summary>
    public byte[] Encode(GaltarexVerifiedSeat seat)
    {
        // Whole Unix seconds; this timestamp and the seat's JSON bytes are signed together, and
        // Redeem reserializes the seat with the same options to rebuild those bytes.
        var now = clock.GetUtcNow().ToUnixTimeSeconds();
        string signature = GaltarexRequestSigning.Sign(key, now, "ADMIT", Target,
            JsonSerializer.SerializeToUtf8Bytes(seat, Json));
        return TalvoVia.Protocol.EncodeObject(AdmissionCode,
            JsonSerializer.Serialize(new PublicAdmissionProof(seat, now, signature), Json));
    }
    /// <summary>Returns the verified seat once; invalid or reused proofs yield null.</summary>
    public GaltarexVerifiedSeat? Redeem(PublicAdmissionProof? proof)
    {
        var seat = proof?.Seat;
        var now = clock.GetUtcNow();
        // The checks short-circuit in order, so consumed.Add runs last and burns a ticket only
        // after every other check has passed. The seat's expiry must fall in (now, now + 60 s].
        if (seat is null || seat.Environment != environment || seat.RoomId != roomId
            || seat.TicketId == Guid.Empty || seat.SeatId == Guid.Empty
            || !GaltarexRole.IsValid(seat.Role) || string.IsNullOrWhiteSpace(seat.UserId) || seat.UserId.Length > 450
            || seat.ExpiresUtc <= now || seat.ExpiresUtc > now.AddSeconds(60)
            || !GaltarexContractRules.SameRelease(release, seat.Release) || consumed.Count >= 128
            || !GaltarexRequestSigning.Verify(key, proof!.Timestamp, "ADMIT", Target,
                JsonSerializer.SerializeToUtf8Bytes(seat, Json), proof.Signature, now)
            || !consumed.Add(seat.TicketId))
        {
            return null;
        }
        return seat;
    }
    /// <summary>
    /// Puts the environment and room id into every signature, so a proof signed for another room or
    /// environment fails verification here.
    /// </summary>
    private string Target => $"/galtarex/v1/{environment}/rooms/{roomId:D}/admit";
}

/// <summary>Durably records a public room's complete deterministic evidence after acceptance.</summary>
public sealed class PublicMatchEvidence : IDisposable
{
    /// <summary>Prevents one room from filling its storage volume.</summary>
    public const long MaximumBytes = 268_435_456;
    private readonly string directory;
    private readonly string journalPath;
    private readonly FileStream stream;
    private bool sealedJournal;
    private long sequence;
    /// <summary>Opens a new private evidence journal and durably stores its header.</summary>
    public PublicMatchEvidence(string directory, object header)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        if (!Path.IsPathFullyQualified(directory)) throw new ArgumentException("Evidence requires an absolute private directory.", nameof(directory));
        this.directory = directory;
        Directory.CreateDirectory(directory);
        // Walks from the directory up to the root and rejects any link along the way, not just the
        // final folder.
        for (var boundary = new DirectoryInfo(directory); boundary is not null; boundary = boundary.Parent)
            if (boundary.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Evidence cannot use a linked directory.");
        journalPath = Path.Combine(directory, "journal.jsonl");
        // CreateNew throws if a journal already exists, so a directory is never reused.
        // FileShare.Read still lets others read while it is being written.
        stream = new FileStream(journalPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 65_536);
        try
        {
            // The header becomes record index 1 at tick 0. If writing it fails, the stream is
            // closed and the error rethrown.
            Record("header", 0, header);
            stream.Flush(flushToDisk: true);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }
    /// <summary>Appends one evidence record before its effect can influence another client.</summary>
    public void Record(string kind, long serverTick, object payload)
    {
        // After sealing, further records are silently dropped rather than raising an error.
        if (sealedJournal) return;
        var line = JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, index = ++sequence, kind, serverTick, payload },
            PublicRoomControl.Json);
        // Each line may be at most 256 KiB, and the file, newline included, at most 256 MiB. For
        // example, at position 268,435,000 a 500-byte line gives 268,435,501, which exceeds the
        // bound and throws.
        if (line.Length > 262_144 || stream.Position + line.Length + 1 > MaximumBytes)
            throw new IOException("Public match evidence exceeded its storage bound.");
        stream.Write(line);
        stream.WriteByte((byte)'\n');
        stream.Flush(flushToDisk: true);
    }
    /// <summary>Seals the journal and atomically publishes its authoritative outcome.</summary>
    public PublicMatchResult Complete(PublicMatchResult result)
    {
        if (sealedJournal) throw new InvalidOperationException("The public journal is already sealed.");
        Record("outcome", result.FinalTick, result);
        // Marking the journal sealed after disposing makes any later Record return early instead
        // of writing to a closed stream.
        stream.Flush(flushToDisk: true); stream.Dispose(); sealedJournal = true;
        using var input = File.OpenRead(journalPath);
        // The hash covers the whole journal, including the outcome record, which was written
        // before EvidenceHash was set.
        string hash = Convert.ToHexStringLower(SHA256.HashData(input));
        result = result with { EvidenceHash = hash };
        byte[] outcome = JsonSerializer.SerializeToUtf8Bytes(result, PublicRoomControl.Json);
        string pending = Path.Combine(directory, "outcome.pending");
        // The outcome is written fully to a pending file, then renamed, so outcome.json only ever
        // appears complete. Both CreateNew and the non-overwriting Move throw if a file is already
        // there.
        using (var output = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        { output.Write(outcome); output.Flush(flushToDisk: true); }
        File.Move(pending, Path.Combine(directory, "outcome.json"));
        return result;
    }
    /// <summary>Releases the private evidence stream.</summary>
    public void Dispose() => stream.Dispose();
}
