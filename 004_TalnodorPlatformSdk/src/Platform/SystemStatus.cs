namespace Talnodor.Platform.Sdk.Platform;

/// <summary>
/// 플랫폼 점검 또는 운영 공지 상태다.
/// </summary>
/// <param name="Online">플랫폼 서버 정상 여부</param>
/// <param name="Message">표시할 운영 공지 본문</param>
/// <param name="OnlinePlayers">현재 온라인 사용자 수</param>
public sealed record SystemStatus(
    bool Online,
    string Message,
    int OnlinePlayers);
