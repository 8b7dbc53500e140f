using System.Collections.Generic;

namespace Talnodor.Platform.Sdk.Leaderboard;

/// <summary>
/// 리더보드 순위표 카테고리.
/// Represents a leaderboard category with its key, display name, unit, and ranks.
/// </summary>
/// <param name="Key">식별자 키</param>
/// <param name="DisplayName">카테고리 표시명</param>
/// <param name="Unit">단위</param>
/// <param name="Entries">순위별 항목</param>
public sealed record ExternalLeaderboardCategory(
    string Key,
    string DisplayName,
    string Unit,
    IReadOnlyList<ExternalLeaderboardEntry> Entries);
