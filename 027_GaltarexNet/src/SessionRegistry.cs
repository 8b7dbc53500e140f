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
        /// <summary>The room states a reply's descriptors carry.</summary>
        public static class States
        {
            public const string Spawning = RoomStates.Spawning;
            public const string Lobby = RoomStates.Lobby;
            public const string Running = RoomStates.Running;
            public const string Finished = RoomStates.Finished;
            public const string Dead = RoomStates.Dead;
        }

        public string Kind { get; init; } = string.Empty;

        /// <summary>
        /// Empty rather than null when the reply lists no rooms.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<RoomDescriptor> Rooms { get; init; } = Array.Empty<RoomDescriptor>();

        public RoomDescriptor Room { get; init; }

        /// <summary>The LAN owner grant, handed only to the creator in its "created" reply.</summary>
        public string? LanOwnerGrant { get; init; }

        public System.Collections.Generic.IReadOnlyList<JoinIssue> Issues { get; init; } = Array.Empty<JoinIssue>();

        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; init; }
    }
}
