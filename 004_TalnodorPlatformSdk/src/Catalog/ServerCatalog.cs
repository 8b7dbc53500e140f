using System;
using System.Collections.Generic;
using System.Linq;

namespace Talnodor.Platform.Sdk.Catalog
{
    /// <summary>
    /// One server a game can connect to.  <see cref="Id"/> is its key;
    /// <see cref="Host"/> and <see cref="Port"/> are the connection points.
    /// </summary>
    public sealed record ServerTarget(
        string Id,
        string Host,
        int Port,
        string Name = null,
        bool StaffOnly = false)
    {
        /// <summary>Other names a server may be called (case-insensitive).</summary>
        public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();

        /// <summary>True when <paramref name="token"/> names this server by its
        /// id or one of its aliases.</summary>
        public bool Matches(string token)
            => string.Equals(this.Id, token, StringComparison.OrdinalIgnoreCase)
               || this.Aliases.Any(a => string.Equals(a, token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The set of servers a game build can connect to.
    /// </summary>
    public sealed record ServerCatalog(
        IReadOnlyList<ServerTarget> Targets,
        string DefaultTargetId)
    {
        /// <summary>The server to use when the caller did not name one.</summary>
        public ServerTarget Default
            => (this.DefaultTargetId is not null
                   ? this.Targets.FirstOrDefault(t => t.Matches(this.DefaultTargetId))
                   : null)
               ?? this.Targets.FirstOrDefault();

        /// <summary>Resolve a server by the id or alias a caller typed.</summary>
        public ServerTarget Find(string token)
            => this.Targets.FirstOrDefault(t => t.Matches(token));

        /// <summary>Nothing known.</summary>
        public static ServerCatalog Empty { get; } = new(Array.Empty<ServerTarget>(), null);
    }
}
