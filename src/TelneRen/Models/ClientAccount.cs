using Kafe;

namespace TelneRen.Models;

// 이 좌석을 쓰는 계정
public class ClientAccount
{
    public string loginId { get; set; } = "";
    public string sessionToken { get; set; } = "";
    // 화면 잠금을 연결 없이 풀 때 쓰는 비밀번호 해시 (64자 hex)
    public string pwHash { get; set; } = "";
    public string name { get; set; } = "";
    public string unifiedId { get; set; } = "";
    public bool hasUnifiedId => unifiedId.Length > 0;

    public static ClientAccount fromLive(SessionLiveInfo session) => new ClientAccount
    {
        loginId = session.loginId ?? "",
        sessionToken = session.sessionToken ?? "",
        name = session.name,
        unifiedId = session.unifiedId,
    };
}
