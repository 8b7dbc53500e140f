/*
 * Records holding an agent's view of its party, pending invites, skill ranks and arena; a party
 * nests member and invite lists, and an arena may nest a wave.
 */
using System.Collections.Generic;

namespace GameAgent.Abstractions;

public sealed record PartyObservation(
	string PartyId,
	int? LeaderPlayerId,
	IReadOnlyList<PartyMemberObservation> Members,
	IReadOnlyList<PartyInviteObservation> Invites);

public sealed record PartyMemberObservation(
	int PlayerId,
	string Name,
	bool IsLeader,
	float Health,
	float MaxHealth);

public sealed record PartyInviteObservation(
	string PartyId,
	string InviterName,
	int ExpiresTick);

public sealed record SkillSpecializationRank(int SkillId, int Rank);

public sealed record ArenaObservation
{
	/// <summary>
	/// Every property is nullable, so an unreported value stays distinct from zero or false.
	/// </summary>
	public int? ArenaIndex { get; init; }
	public WaveObservation? Wave { get; init; }
	public int? EnemiesRemaining { get; init; }
	public bool? EnemiesRemainingTruncated { get; init; }
	public int? AlliesNearby { get; init; }
	public bool? AlliesNearbyTruncated { get; init; }
}

public sealed record WaveObservation
{
	/// <summary>
	/// Object initializers must set State, while the counts default to zero.
	/// </summary>
	public required WavePhase State { get; init; }
	public int WaveNumber { get; init; }
	public int EnemiesRemaining { get; init; }
	public int TotalEnemies { get; init; }
}
