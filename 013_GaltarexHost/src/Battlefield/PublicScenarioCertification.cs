/*
 * Produces and verifies the scenario-clear certificates that tie each shipped scenario to a
 * release. RunAsync plays one scenario to its end in a journaled match session and writes
 * certificate.json into the given directory. LoadPublicationsAsync reads certificate.json and
 * journal.jsonl from a subdirectory named after each catalog entry. It rechecks the scenario hash,
 * release, outcome and evidence hash, then turns each entry into a publication. Any mismatch
 * throws IOException instead of skipping the entry.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talnodor.Platform.Sdk.Galtarex;
using BrileTec.Simulation.Input;
using Galtarex.Contracts;
using Galtarex.Host.Serve;
using Galtarex.Match;

namespace Galtarex.Host.Battlefield;

public static class PublicScenarioCertification
{
    public static async Task<IReadOnlyList<GaltarexScenarioPublication>> LoadPublicationsAsync(
        string directory, GaltarexReleaseIdentity release, CancellationToken cancellationToken)
    {
        var publications = new List<GaltarexScenarioPublication>();
        foreach (var entry in ScenarioLoader.Catalog().Entries)
        {
            var evidenceDirectory = Path.Combine(directory, entry.Name);
            var certificatePath = Path.Combine(evidenceDirectory, "certificate.json");
            // FileInfo.Length throws FileNotFoundException when the certificate is absent, so a
            // missing scenario directory fails the whole load.
            if (new FileInfo(certificatePath).Length > 16 * 1024)
                throw new IOException("Invalid scenario certificate size.");
            var proof = JsonSerializer.Deserialize<GaltarexScenarioClear>(
                await File.ReadAllBytesAsync(certificatePath, cancellationToken), PublicRoomControl.Json);
            var scenarioJson = await File.ReadAllTextAsync(entry.Path, cancellationToken);
            // The hash covers the UTF-8 bytes of the text as read and must equal the ScenarioHash
            // recorded in the certificate.
            var scenarioHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(scenarioJson)));
            if (proof is null || proof.ScenarioId != entry.Scenario.Id ||
                proof.Revision != entry.Scenario.Revision || proof.ScenarioHash != scenarioHash ||
                !GaltarexContractRules.SameRelease(proof.Release, release) || proof.Outcome != "victory" ||
                proof.FinalTick <= 0) throw new IOException("Scenario certificate does not match this release.");
            await using var journal = File.OpenRead(Path.Combine(evidenceDirectory, "journal.jsonl"));
            // The journal's size is checked before hashing, and its digest must equal the
            // EvidenceHash the certificate recorded.
            if (journal.Length > PublicMatchEvidence.MaximumBytes ||
                Convert.ToHexStringLower(await SHA256.HashDataAsync(journal, cancellationToken)) != proof.EvidenceHash)
                throw new IOException("Scenario clear evidence integrity failed.");
            PublicMatchEvidence.RequireReplayComplete(journal);
            publications.Add(new GaltarexScenarioPublication(scenarioJson, release, proof));
        }
        // Exactly four publications are required, so a catalog of any other size throws even when
        // every entry verified.
        if (publications.Count != 4)
            throw new IOException("The public release requires all four shipped scenarios.");
        return publications;
    }

    public static async Task<GaltarexScenarioClear> RunAsync(string scenarioName,
        string manifestPath, string directory, GaltarexSocialConfig social, GaltarexPilotsConfig pilots,
        CancellationToken cancellationToken)
    {
        var manifest = await PublicWorkerOptions.LoadAsync(manifestPath, cancellationToken);
        // SingleOrDefault also throws if two catalog entries share the name.
        var entry = ScenarioLoader.Catalog().Entries.SingleOrDefault(value => value.Name == scenarioName)
            ?? throw new InvalidOperationException("The scenario is not installed.");
        var scenarioHash = Convert.ToHexStringLower(SHA256.HashData(await File.ReadAllBytesAsync(entry.Path, cancellationToken)));
        // The RNG is seeded from the scenario's own arena seed, the same seed that is written into
        // the evidence header.
        using var session = MatchSession.Create(entry.Scenario, entry.Scenario.Arena.RngSeed, social, pilots, null);
        using var journal = new PublicMatchEvidence(directory, new PublicScenarioEvidenceHeader(
            "scenario-clear", entry.Scenario.Id, entry.Scenario.Revision, scenarioHash, manifest.Release, entry.Scenario.Arena.RngSeed,
            social, pilots));
        // Every enqueued command is journaled at the session's current tick, and every generated
        // state hash is journaled as 16 hex digits.
        session.Simulation.CommandEnqueued += (ICommand command) => journal.RecordCommand(session.CurrentTick, command);
        session.Simulation.StateHashGenerated += (tick, stateHash) => journal.Record(
            "stateHash", tick, new PublicStateHashEvidence(tick, stateHash.ToString("x16")));
        session.Start();
        // The loop ends when the match finishes or after 30000 ticks; a run stopped by the cap
        // then fails the Victory check below.
        while (!session.IsFinished && session.CurrentTick < 30000)
        {
            cancellationToken.ThrowIfCancellationRequested();
            session.Tick(1);
        }
        var outcome = session.Outcome.ToString().ToLowerInvariant();
        // The journal is completed before the outcome check, so a run without a victory still
        // reaches Complete before throwing.
        var result = journal.Complete(new PublicMatchResult(manifest.Environment, Guid.NewGuid(), manifest.Release,
            scenarioHash, outcome, session.CurrentTick, session.Simulation.LastStateHash.ToString("x16"), 0, Array.Empty<PublicMatchAward>(),
            0, "", DateTimeOffset.UtcNow));
        if (session.Outcome != MatchOutcome.Victory)
            throw new InvalidOperationException("The exact scenario revision did not achieve an authoritative clear.");
        journal.RequireReplayComplete();
        var proof = new GaltarexScenarioClear(entry.Scenario.Id, entry.Scenario.Revision, scenarioHash,
            manifest.Release, outcome, session.CurrentTick, result.StateHash, result.EvidenceHash, result.EndedUtc);
        // CreateNew fails if a pending file is left over. The flush to disk happens before
        // File.Move, which does not overwrite, so certificate.json appears only after a full
        // write, and the move throws if one already exists.
        var pending = Path.Combine(directory, "certificate.pending");
        await using (var output = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(output, proof, PublicRoomControl.Json,
                cancellationToken);
            output.Flush(flushToDisk: true);
        }
        File.Move(pending, Path.Combine(directory, "certificate.json"));
        return proof;
    }
}
