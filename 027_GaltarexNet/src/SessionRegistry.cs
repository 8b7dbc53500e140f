using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalvoVia;

namespace Galtarex.Net
{
    /// <summary>A directory request decoded from the JSON request envelope.</summary>
    public sealed record RoomDirectoryRequest
    {
        /// <summary>
        /// Defaults to list when the request omits the verb.
        /// </summary>
        public string Verb { get; init; } = "list";

        public RoomCreateSpec Spec { get; init; }

        public RoomStatusReport Status { get; init; }

        /// <summary>
        /// Unknown JSON properties are kept here instead of being dropped.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; init; }
    }

    /// <summary>A directory reply.</summary>
    public sealed record RoomDirectoryReply
    {
        public string Kind { get; init; } = string.Empty;

        /// <summary>
        /// Empty rather than null when the reply lists no rooms.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<RoomDescriptor> Rooms { get; init; } = Array.Empty<RoomDescriptor>();

        public RoomDescriptor Room { get; init; }

        public System.Collections.Generic.IReadOnlyList<JoinIssue> Issues { get; init; } = Array.Empty<JoinIssue>();

        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; init; }
    }
}
