namespace Galtarex.Net;

/// <summary>
/// Host-facing projection of one seat in a starting room.
///
/// Surfaces just enough metadata that the Host can paint a real listing
/// (Humans / TalvoVia / Aldeto) without reading the wire-shaped
/// LogicalSlotInfo. The Host still owns its own colors and input handling.
/// </summary>
public sealed record RoomSeatView
{
    /// <summary>Zero-based seat index.</summary>
    public int SeatId { get; init; }

    /// <summary>Currently bound member display name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Seat kind for listing classification: <c>"human"</c>, <c>"AI"</c>, or <c>"aldeto"</c>.
    /// </summary>
    public string Kind { get; init; } = string.Empty;

    /// <summary>
    /// Listing-facing display name. Aldeto seats carry the
    /// <c>" (Aldeto)"</c> suffix.
    /// </summary>
    public string ListingName => string.Equals(Kind, "aldeto", System.StringComparison.OrdinalIgnoreCase)
        ? Name + " (Aldeto)"
        : Name;
}
