using System;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>
/// Represents a page of documentation-history records.
/// </summary>
public sealed record DocumentationHistoryRecords(
    DocumentationHistoryImport[] Items,
    string NextCursor,
    DateTimeOffset ObservedUtc);
