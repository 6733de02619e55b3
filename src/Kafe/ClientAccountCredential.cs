using System.Security.Cryptography;
using System.Text;

namespace Kafe;

// 비밀번호는 해시로만 보낸다.
public static class ClientAccountCredential
{
    // SHA-256, 64자 hex
    public static string hash(string password) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    // 옛 계정용 해시 (SHA-1, 40자 hex)
    public static string legacyHash(string password) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(password)));

    // Signup_PasswordRule: 6~20자, 영문과 숫자를 하나 이상씩, 공백 없음
    public static bool isValidPassword(string password)
        => password.Length >= 6 && password.Length <= 20
            && password.Any(char.IsAsciiLetter) && password.Any(char.IsAsciiDigit)
            && !password.Any(char.IsWhiteSpace);
}
