namespace Talnodor.Platform.Sdk.Platform;

/// <summary>
/// 플랫폼 초대 전송 요청이다.
/// 대상 유저를 지정한 방으로 초대한다.
/// </summary>
/// <param name="ToUserId">대상 플랫폼 유저 아이디</param>
/// <param name="RoomId">대상 방 아이디</param>
public sealed record SendInviteRequest(
    string ToUserId,
    string RoomId);
