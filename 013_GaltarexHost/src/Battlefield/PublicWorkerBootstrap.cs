/*
 * Parses and validates the JSON bootstrap that gives a worker its broker secrets and keeps those
 * secrets out of ToString.
 */
using System.Text.Json;
using Talnodor.Platform.Sdk.Galtarex;
using Galtarex.Host.Serve;

namespace Galtarex.Host.Battlefield;

public sealed record PublicWorkerBootstrap(int SchemaVersion, string WorkerSecret, string PeerSecret)
{
    public static PublicWorkerBootstrap Parse(string json, bool crossPlay)
    {
        // Input longer than 8192 characters is rejected before it is deserialized.
        if (json.Length > 8 * 1024) throw new ArgumentException("Worker bootstrap exceeds its bound.");
        var value = JsonSerializer.Deserialize<PublicWorkerBootstrap>(json, PublicRoomControl.Json);
        // The schema must be 1 and the worker secret 32 to 1024 characters. The peer secret must
        // meet the same bound when crossPlay is set, and the two secrets must differ. A null
        // result fails the schema test.
        if (value?.SchemaVersion != 1 || value.WorkerSecret is not { Length: >= 32 and <= 1024 } ||
            (crossPlay && value.PeerSecret is not { Length: >= 32 and <= 1024 }) ||
            value.PeerSecret == value.WorkerSecret)
            throw new ArgumentException("Worker bootstrap requires distinct broker credentials.");
        return value;
    }

    public override string ToString() => "Galtarex worker bootstrap (credentials withheld)";
}
