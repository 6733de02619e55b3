using System.Security.Cryptography;

namespace Kafe;

// 클라이언트가 만드는 ObjectId (24자 hex). 같은 요청을 다시 보낼 때 같은 id 로 서버가 중복을 가린다.
public static class ObjectIdText
{
    static readonly byte[] _random = RandomNumberGenerator.GetBytes(5);
    static int _counter = RandomNumberGenerator.GetInt32(0x1000000);

    public static string create()
    {
        var bytes = new byte[12];
        uint seconds = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        bytes[0] = (byte)(seconds >> 24); bytes[1] = (byte)(seconds >> 16); bytes[2] = (byte)(seconds >> 8); bytes[3] = (byte)seconds;
        _random.CopyTo(bytes, 4);
        int counter = Interlocked.Increment(ref _counter);
        bytes[9] = (byte)(counter >> 16); bytes[10] = (byte)(counter >> 8); bytes[11] = (byte)counter;
        return Convert.ToHexStringLower(bytes);
    }
}
