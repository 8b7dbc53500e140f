using Galtarex.Match;

namespace Galtarex.Host.Serve;

/// <summary>
/// Applies a public room's private avatar imports to the match before it starts. A server built
/// without one refuses imports.
/// </summary>
public interface IPublicAvatarImporter
{
    /// <summary>The avatar payload schema this importer reads; zero or less means none.</summary>
    int SupportedPayloadSchemaVersion { get; }

    /// <summary>Queues one seat's import into the session; false when it is refused.</summary>
    bool TryEnqueue(MatchSession session, int seatId, PublicAvatarImportRequest request);

    /// <summary>The result of a queued import, once the session has applied it.</summary>
    bool TryReadResult(MatchSession session, Guid importId, out PublicAvatarImportResult? result);
}
