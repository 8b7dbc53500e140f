/*
 * Describes one challenger's seat as a readonly record struct; each property is seeded from its
 * matching constructor parameter and compares by value.
 */
namespace Galtarex.Match
{
    /// <summary>
    /// One challenger's seat within a match.
    /// </summary>
    public readonly record struct ChallengerSeat(
        int Id,
        string DisplayName,
        bool IsBot,
        string TalnodorUserId = null,
        string IdentityKind = "")
    {
        public int Id { get; init; } = Id;
        public string DisplayName { get; init; } = DisplayName;
        public bool IsBot { get; init; } = IsBot;
        /// <summary>
        /// May be null, its default.
        /// </summary>
        public string? TalnodorUserId { get; init; } = TalnodorUserId;
        public string IdentityKind { get; init; } = IdentityKind;
    }
}
