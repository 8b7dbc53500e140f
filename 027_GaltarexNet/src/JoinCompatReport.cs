using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Galtarex.Net
{
    // One observation from the handshake. Code drives program logic; Message
    // reads well on a console; FixHint, when present, names the concrete
    // remediation.
    public sealed record JoinIssue
    {
        public string Code { get; init; } = string.Empty;
        public string Message { get; init; } = string.Empty;
        public string? FixHint { get; init; }
    }

    // What the core says about a handshake. Carries the human-legible issues
    // and keeps the Extra bag: fields this client does not know about yet pass
    // through untouched instead of being dropped on a typed round-trip.
    public sealed record JoinCompatReport
    {
        /// <summary>
        /// A payload without issues deserializes to an empty list rather than null.
        /// </summary>
        public IReadOnlyList<JoinIssue> Issues { get; init; } = Array.Empty<JoinIssue>();

        /// <summary>
        /// Unmatched properties land here on read and are written back as top-level fields on
        /// write; stays null when none arrived.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; init; }
    }
}
