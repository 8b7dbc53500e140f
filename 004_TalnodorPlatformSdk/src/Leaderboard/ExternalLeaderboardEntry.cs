using System;

namespace Talnodor.Platform.Sdk.Leaderboard;

/// <summary>
/// 단일 리더보드 순위 기록.
/// Represents a single entry in the leaderboard ranking.
/// </summary>
/// <param name="DisplayName">순위 표시용 닉네임</param>
/// <param name="Score">획득 점수 또는 플레이 시간(초)</param>
/// <param name="UpdatedUtc">기록 최종 갱신 시각 (UTC)</param>
/// <param name="IsRegisteredUser">플랫폼 계정 인증 여부</param>
/// <param name="IsLocalRun">로컬 세션의 기록 여부</param>
public sealed record ExternalLeaderboardEntry(
    string DisplayName,
    long Score,
    DateTime UpdatedUtc,
    bool IsRegisteredUser,
    bool IsLocalRun);
