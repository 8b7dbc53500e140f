/*
 * Immutable record types for co-op rooms: a list entry, a full room view, and the payload for
 * creating one, which is public unless Private is set.
 */
namespace Talnodor.Platform.Sdk.Platform;

public sealed record RoomSummary(string Id, string Name, int MemberCount, string Status);
public sealed record CoopRoom(string Id, string Name, string OwnerUserId, string GameKey, string State, int Capacity, int MemberCount);
public sealed record CreateRoomRequest(string Name, string GameKey, int Capacity, bool Private = false);
