namespace Talnodor.Platform.Sdk.Leaderboard;

/// <summary>
/// 외부 리더보드로 전송되는 생존 기록 본문.
/// </summary>
/// <param name="ExternalPlayerId">운영사 고유 사용자 식별자</param>
/// <param name="DisplayName">사용자 표시 닉네임</param>
/// <param name="HighestWave">도달한 최대 단계</param>
/// <param name="TotalKills">누적 처치 수</param>
/// <param name="TotalTimeSeconds">누적 생존 시간</param>
public sealed record SurvivalScore(
    string ExternalPlayerId,
    string DisplayName,
    int HighestWave,
    int TotalKills,
    long TotalTimeSeconds);
