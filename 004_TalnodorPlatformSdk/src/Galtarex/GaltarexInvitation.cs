/*
 * Immutable records with value-based equality: a room invitation with an expiry, plus two small
 * request payloads.
 */
namespace Talnodor.Platform.Sdk.Galtarex;

public sealed record GaltarexInvitation(
	Guid Id,
	Guid RoomId,
	string Environment,
	string FromUserId,
	DateTimeOffset ExpiresUtc);

public sealed record GaltarexInviteRequest(string ToUserId);

public sealed record GaltarexRespondInviteRequest(bool Accept);
