using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>
/// Changes cloud-history synchronization, guarded by the expected revision.
/// </summary>
public sealed record DocumentationHistorySyncPreference(
    long ExpectedRevision,
    bool SyncEnabled);
