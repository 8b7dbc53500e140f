/*
 * Keeps an append-only JSON Lines journal for one room inside a fully qualified directory. The
 * constructor writes a header record, and each later Record or RecordCommand call adds one line
 * carrying a schema version, a one-based sequence, the kind and the server tick. A payload whose
 * kind and shape are not recognized is swapped for the command projection's gap record. Complete
 * appends an outcome, closes the journal, hashes it with SHA-256 and publishes the result,
 * carrying that hash, as outcome.json. The static RequireReplayComplete reads a finished journal
 * back and rejects malformed lines, replayGap records and headers with unsafe seat plans.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talnodor.Platform.Sdk.Galtarex;
using Galtarex.Contracts;

namespace Galtarex.Host.Serve;

/// <summary>
/// One external room's complete public, append-only record. No reconnect tokens,
/// room secrets, TLS material, account data, peer data, or legacy bridge context
/// is written here.
/// </summary>
public sealed class PublicMatchEvidence : IDisposable
{
    /// <summary>
    /// Bound on the whole journal file, checked in WriteRecord before every write, counting each
    /// line's trailing newline.
    /// </summary>
    public const long MaximumBytes = 256L * 1024 * 1024;
    private readonly string directory;
    private readonly string journalPath;
    private readonly FileStream stream;
    /// <summary>
    /// Set only by Complete, after the stream is closed; afterwards Record and RecordCommand
    /// silently drop input while Complete throws.
    /// </summary>
    private bool sealedJournal;
    /// <summary>
    /// Count of records written; the next record is numbered sequence + 1, so the header is 1, and
    /// a rejected record consumes no number.
    /// </summary>
    private long sequence;
    public bool HasReplayGap { get; private set; }

    public PublicMatchEvidence(string directory, object header)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        if (!Path.IsPathFullyQualified(directory))
            throw new ArgumentException(
                "Evidence requires an absolute private directory.", nameof(directory));
        this.directory = directory;
        Directory.CreateDirectory(directory);
        // Walks from the directory up to the filesystem root and rejects any reparse point in the
        // chain; runs after CreateDirectory so the leaf exists to be inspected.
        for (var info = new DirectoryInfo(directory); info is not null; info = info.Parent)
            if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Evidence cannot use a linked directory.");
        journalPath = Path.Combine(directory, "journal.jsonl");
        // CreateNew makes construction fail if journal.jsonl already exists, so an earlier journal
        // is never reopened or overwritten; readers may open the file while it is written.
        stream = new FileStream(journalPath, FileMode.CreateNew, FileAccess.Write,
            FileShare.Read, 1 << 16);
        try
        {
            // The header is forced to disk at once; if that fails the stream is closed before
            // rethrowing, since the caller never receives an instance to dispose.
            Record("header", 0, header);
            stream.Flush(true);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    public void Record(string kind, long serverTick, object payload)
    {
        if (sealedJournal) return;
        // Commands go to RecordCommand, whose projection accepts any command object rather than
        // the fixed shapes below.
        if (kind == "command")
        {
            RecordCommand(serverTick, payload);
            return;
        }
        // Only these kind and shape pairs yield a payload; anything else is null and becomes a
        // gap. For example, a stateHash of 15 characters, or 16 with a 'g', is not recorded as a
        // hash.
        JsonElement? encoded = kind switch
        {
            "header" when payload is PublicRoomEvidenceHeader { Release: not null,
                Social: not null, Pilots: not null } header =>
                    JsonSerializer.SerializeToElement(new
                    {
                        header.Environment,
                        roomId = header.RoomId,
                        release = (ReleaseFields?)Release(header.Release),
                        scenarioHash = header.ScenarioHash,
                        seed = header.Seed,
                        seats = header.Seats?.ToPublicPayload(),
                        social = (SocialFields?)Social(header.Social),
                        pilots = new { enabled = header.Pilots.Enabled }
                    }, PublicRoomControl.Json),
            "header" when payload is PublicScenarioEvidenceHeader { Release: not null,
                Social: not null, Pilots: not null } header =>
                    JsonSerializer.SerializeToElement(new
                    {
                        purpose = header.Purpose,
                        id = header.Id,
                        revision = header.Revision,
                        scenarioHash = header.ScenarioHash,
                        release = (ReleaseFields?)Release(header.Release),
                        seed = header.Seed,
                        social = (SocialFields?)Social(header.Social),
                        pilots = new { enabled = header.Pilots.Enabled }
                    }, PublicRoomControl.Json),
            "stateHash" when payload is PublicStateHashEvidence
                { Hash.Length: 16 } hash
                && hash.Hash.All(Uri.IsHexDigit) =>
                    JsonSerializer.SerializeToElement(new
                    { hash.Tick, hash.Hash }, PublicRoomControl.Json),
            "startAuthorized" when payload is PublicFundingEvidence
                { FundedHumanSeats: Guid[] seats } funding =>
                    JsonSerializer.SerializeToElement(new { seats = seats, funding.FundedPot },
                        PublicRoomControl.Json),
            "admission" when payload is true =>
                JsonSerializer.SerializeToElement(new { authorized = true }),
            "disconnect" when payload is true =>
                JsonSerializer.SerializeToElement(new { hadRecovery = true }),
            _ => null
        };
        var projection = encoded is { } element
            ? new PublicCommandEvidenceProjection.Projection(kind, element)
            : PublicCommandEvidenceProjection.Gap();
        WriteRecord(projection.Kind, serverTick, projection.Payload);
    }

    public void RecordCommand(long serverTick, object command)
    {
        if (sealedJournal) return;
        var projection = PublicCommandEvidenceProjection.Project(command);
        WriteRecord(projection.Kind, serverTick, projection.Payload);
    }

    private void WriteRecord(string kind, long serverTick, JsonElement payload)
    {
        // Building the line in memory first lets its size be checked before any byte reaches the
        // journal, so a rejected record leaves the file unchanged.
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", 1);
            writer.WriteNumber("sequence", sequence + 1);
            writer.WriteString("kind", kind);
            writer.WriteNumber("serverTick", serverTick);
            writer.WritePropertyName("payload");
            payload.WriteTo(writer);
            writer.WriteEndObject();
        }
        var line = buffer.ToArray();
        // Each line may be at most 256 KiB. Example: at Position MaximumBytes − 100, a 99-byte
        // line fits (99 + 1 newline = 100), but a 100-byte line throws.
        if (line.Length > 256 * 1024 || stream.Position + line.Length + 1 > MaximumBytes)
            throw new IOException("Public match evidence exceeded its storage bound.");
        stream.Write(line);
        stream.WriteByte((byte)'\n');
        sequence++;
        // Only a record whose kind is replayGap sets this flag, and it stays set.
        if (kind == "replayGap") HasReplayGap = true;
    }

    /// <summary>Seals the journal, hashes it and writes the outcome beside it.</summary>
    public PublicMatchResult Complete(PublicMatchResult result)
    {
        if (sealedJournal)
            throw new InvalidOperationException("The public journal is already sealed.");
        // The outcome is written while the journal is still open, so it is inside the hashed bytes
        // and takes FinalTick as its tick.
        WriteRecord("outcome", result.FinalTick,
            JsonSerializer.SerializeToElement(result, PublicRoomControl.Json));
        // Flushing and closing before reopening ensures the hash covers every buffered byte; if
        // anything above throws, the journal stays open and unsealed.
        stream.Flush(true);
        stream.Dispose();
        sealedJournal = true;
        using var evidence = File.OpenRead(journalPath);
        // Lowercase hex of the SHA-256 digest of the whole journal file, 64 characters.
        var hash = Convert.ToHexStringLower(SHA256.HashData(evidence));
        result = result with { EvidenceHash = hash };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(result, PublicRoomControl.Json);
        // The result is written and flushed under a temporary name, then moved, so outcome.json
        // only appears complete; a leftover pending file or an existing outcome.json makes this
        // throw.
        var pending = Path.Combine(directory, "outcome.pending");
        using (var output = new FileStream(pending, FileMode.CreateNew,
            FileAccess.Write, FileShare.None))
        {
            output.Write(bytes);
            output.Flush(true);
        }
        File.Move(pending, Path.Combine(directory, "outcome.json"));
        return result;
    }

    /// <summary>Rejects evidence that recorded a replay gap.</summary>
    public void RequireReplayComplete()
    {
        // Reflects only records written through this instance, not a journal on disk.
        if (HasReplayGap)
            throw new IOException("Public evidence contains a replay gap.");
    }

    /// <summary>
    /// Rejects a finished journal read back from disk that cannot be replayed: a line that is not
    /// a record, a recorded replay gap, or a header whose seat plan is not replay-safe. The stream is
    /// read from its start and left open.
    /// </summary>
    public static void RequireReplayComplete(Stream journal)
    {
        // Rewinds the stream, so it must be seekable; ownership stays with the caller via
        // leaveOpen.
        journal.Position = 0;
        using var reader = new StreamReader(journal, Encoding.UTF8, false, 1 << 16, leaveOpen: true);
        string? line;
        while ((line = ReadBoundedLine(reader)) is not null)
        {
            JsonElement record;
            try
            {
                using var document = JsonDocument.Parse(line);
                // Cloning keeps the element valid after the document is disposed.
                record = document.RootElement.Clone();
            }
            catch (JsonException) { throw new IOException("Invalid public replay evidence."); }
            // Every line must be an object with a string kind and a payload; an empty line fails
            // parsing and is rejected too.
            if (record.ValueKind != JsonValueKind.Object || !record.TryGetProperty("kind", out var kind)
                || kind.ValueKind != JsonValueKind.String || !record.TryGetProperty("payload", out var payload))
                throw new IOException("Invalid public replay evidence.");
            // A single replayGap record anywhere rejects the whole journal.
            if (kind.GetString() == "replayGap")
                throw new IOException("Public evidence contains a replay gap.");
            if (kind.GetString() == "header")
                RequireReplaySafeSeats(payload);
        }
    }

    private static void RequireReplaySafeSeats(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
            throw new IOException("Invalid public replay evidence.");
        // Seats is matched case-insensitively: a second match, or a differently cased name with a
        // non-null value, is rejected, and the exact name must pass the seat plan check. Null or
        // absent seats pass.
        var seen = false;
        foreach (var property in payload.EnumerateObject())
            if (string.Equals(property.Name, "seats", StringComparison.OrdinalIgnoreCase))
            {
                if (seen || (property.Value.ValueKind != JsonValueKind.Null
                    && (property.Name != "seats"
                        || !PublicSeatPlanEvidence.IsReplaySafePayload(property.Value))))
                    throw new IOException("Public evidence contains a replay gap.");
                seen = true;
            }
    }

    private static string? ReadBoundedLine(TextReader reader)
    {
        // ReadLine retains an attacker-chosen unterminated line. MaximumBytes would allow
        // hundreds of millions of UTF-16 characters to accumulate before the journal-level
        // bound applies, so verification reads one raw bounded line.
        const int MaximumLineCharacters = 256 * 1024;
        var builder = new StringBuilder();
        int code;
        // Reads one character at a time up to '\n', which is dropped; a '\r' before it stays in
        // the line. A line of 262,144 characters passes, and one more character throws.
        while ((code = reader.Read()) >= 0 && code != '\n')
        {
            if (builder.Length >= MaximumLineCharacters)
                throw new IOException("Invalid public replay evidence.");
            builder.Append((char)code);
        }
        // Null only at end of input with nothing read, so a final line without a newline is still
        // checked.
        return code < 0 && builder.Length == 0 ? null : builder.ToString();
    }

    /// <summary>
    /// Copies exactly these six release fields into a private record, so only they are serialized.
    /// </summary>
    private static ReleaseFields Release(GaltarexReleaseIdentity release) =>
        new(release.ReleaseId, release.SdkVersion, release.SimulationToken,
            release.ContentHash, release.ContentProtocolVersion, release.ContentSchemaVersion);

    /// <summary>
    /// Likewise copies only these four social settings into the header payload.
    /// </summary>
    private static SocialFields Social(GaltarexSocialConfig social) =>
        new(social.Enabled, social.CadenceTicks, social.CommandLeadTicks, social.MoraleTtlTicks);

    /// <summary>
    /// Closes the journal without writing an outcome; after Complete the stream is already closed.
    /// </summary>
    public void Dispose() => stream.Dispose();

    private sealed record ReleaseFields(string ReleaseId, string SdkVersion,
        string SimulationToken, string ContentHash, int ContentProtocolVersion,
        int ContentSchemaVersion);

    private sealed record SocialFields(bool Enabled, int CadenceTicks, int CommandLeadTicks,
        int MoraleTtlTicks);
}
