using System;
using Galtarex.Contracts;

namespace Galtarex.Net
{
    /// <summary>
    /// Makes a seat presentable and normalizes its declared identity:
    /// <list type="bullet">
    ///   <item><description>an unknown or missing identity kind is guest, never a rejection;</description></item>
    ///   <item><description>a guest carries no id at all — a stray one is dropped;</description></item>
    ///   <item><description>an id-bearing seat whose id did not survive is downgraded to guest.</description></item>
    /// </list>
    /// </summary>
    public static class SeatIdentity
    {
        public const int MaxUserIdLength = 64;
        public const int MaxDisplayNameLength = 32;

        /// <summary>
        /// Trims the declared display name, falls back when it is blank and
        /// cuts it to <see cref="MaxDisplayNameLength"/>.
        /// </summary>
        public static string NormalizeDisplayName(string declared, string fallback)
        {
            string name = declared?.Trim() ?? string.Empty;
            if (name.Length == 0) name = fallback;
            // A 40-character name keeps its first 32 characters. The fallback is cut the same way.
            return name.Length <= MaxDisplayNameLength ? name : name[..MaxDisplayNameLength];
        }

        /// <summary>
        /// The effective identity for a join.  Never rejects — downgrading is
        /// visible through the returned kind.
        /// </summary>
        public static NormalizedIdentity Normalize(JoinRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            // A missing kind becomes guest. The kind is trimmed and lowercased before the
            // known-kind check.
            string kind = request.IdentityKind?.Trim().ToLowerInvariant() ?? "guest";
            if (!IdentityKinds.IsKnown(kind)) kind = "guest";
            // An id that is only whitespace trims to empty and counts as missing.
            string id = request.TalnodorUserId?.Trim();
            if (string.IsNullOrEmpty(id)) id = null;
            else if (id.Length > MaxUserIdLength) id = id[..MaxUserIdLength];
            // This runs after the kind fallback, so an unknown kind also loses its id. An
            // id-bearing kind without an id is downgraded to guest.
            if (IdentityKinds.IsIdBearing(kind) && id == null) kind = "guest";
            else if (!IdentityKinds.IsIdBearing(kind)) id = null;
            return new NormalizedIdentity(kind, id);
        }
    }
}
