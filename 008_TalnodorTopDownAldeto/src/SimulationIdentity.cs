/*
 * Records the settings and build fingerprints of one simulation run and writes them out as a
 * single transcript line. Capture hashes the content manifest with SHA-256 and takes the module
 * version ids of the simulation and shared-data assemblies. It fixes the tick rate to
 * AldetoSession's constant and the backend name to a literal.
 */
namespace Talnodor.TopDown.Aldeto;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Headless;

/// <summary>
/// Immutable reference-run coordinates that replays and shadow Transcripts must share.
/// </summary>
public sealed record SimulationIdentity(
    ulong Seed,
    int TickRate,
    string PhysicsBackend,
    bool ArmyCombat,
    SimulationRuntimeProfile Profile,
    string SimulationModule,
    string SharedModule,
    string ContentManifestSha256)
{
    public static SimulationIdentity Capture(ulong seed, bool armyCombat, SimulationRuntimeProfile profile, string directory)
    {
        string manifest = Path.Combine(directory, "content-manifest.json");
        // Without a manifest file the hash field holds a fixed marker, so every run on built-in
        // content carries the same value.
        string hash = File.Exists(manifest)
            ? Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(manifest)))
            : "embedded-defaults";
        return new SimulationIdentity(
            seed,
            AldetoSession.TickRate,
            "kinematic",
            armyCombat,
            profile,
            typeof(HeadlessSimulationCore).Assembly.ManifestModule.ModuleVersionId.ToString("N"),
            typeof(GameDataCatalog).Assembly.ManifestModule.ModuleVersionId.ToString("N"),
            hash);
    }

    /// <summary>
    /// Serializes the whole record, Profile included, with default JsonSerializer options, which
    /// emit no indentation, so the line stays single.
    /// </summary>
    public string ToTranscriptLine() => "SIMULATION_IDENTITY " + JsonSerializer.Serialize(this);
}
