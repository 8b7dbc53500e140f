namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>Durable history candidate read from a native source.</summary>
public sealed record DocumentationHistoryCandidate(
    string Engine, string Profile, string RunId, string NativeKey, string Kind,
    DateTimeOffset CreatedUtc, DateTimeOffset OccurredUtc,
    DocumentationHistoryProvenance Provenance, DocumentationHistoryContent LocalContent);
