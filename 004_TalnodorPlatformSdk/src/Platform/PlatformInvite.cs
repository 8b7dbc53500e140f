namespace Talnodor.Platform.Sdk.Platform;

/// <summary>
/// 플랫폼이 발급하는 게임 초대 문서다.
/// 누가 어느 게임의 어느 방으로 초대했는지와 만료 시각을 담는다.
/// </summary>
/// <param name="InviteId">플랫폼이 발급하는 초대 문서 아이디</param>
/// <param name="FromUserId">초대를 보낸 플랫폼 유저 아이디</param>
/// <param name="RoomId">대상 게임의 방 또는 세션 아이디</param>
/// <param name="GameKey">대상 게임 식별 키</param>
/// <param name="ExpiresAtUnix">초대 만료 UTC 타임스탬프</param>
public sealed record PlatformInvite(
    string InviteId,
    string FromUserId,
    string RoomId,
    string GameKey,
    long ExpiresAtUnix);
