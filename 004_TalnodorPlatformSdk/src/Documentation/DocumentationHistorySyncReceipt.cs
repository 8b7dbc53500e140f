using System;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>
/// Acknowledges that a full history synchronization was requested.
/// </summary>
public sealed record DocumentationHistorySyncReceipt(
    bool Requested,
    DateTimeOffset RequestedUtc);
