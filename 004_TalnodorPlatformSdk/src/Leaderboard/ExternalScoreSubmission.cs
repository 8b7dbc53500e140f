using System.Collections.Generic;

namespace Talnodor.Platform.Sdk.Leaderboard;

/// <summary>
/// 외부 리더보드로 전송하는 점수 및 완료 시간 페이로드.
/// Defines the score/time payload transmitted to the leaderboard.
/// </summary>
/// <param name="ExternalPlayerId">운영사 고유 사용자 식별자</param>
/// <param name="DisplayName">사용자 표시 닉네임</param>
/// <param name="Scores">카테고리 키별 점수/시간 사전</param>
public sealed record ExternalScoreSubmission(
    string ExternalPlayerId,
    string DisplayName,
    IReadOnlyDictionary<string, long> Scores);
