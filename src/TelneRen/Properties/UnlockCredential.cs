using Kafe;

namespace TelneRen.Properties;

// 매장 해제 키(clientUnlockKey)는 해제 비밀번호의 해시다.
public static class UnlockCredential
{
    public static bool verify(string password, string unlockKey)
        => ClientAccountCredential.hash(password) == unlockKey;
}
