/*
 * Shared helpers: the program's base folder, per-key rate limiting on a monotonic millisecond
 * clock, IPv4 and hex conversions, and a check of a MAC address's first three bytes against a
 * fixed list of virtual-adapter prefixes. The rate-limit table is the only mutable shared state,
 * and a lock guards it.
 */
namespace wLibrary;

public static class wCommon
{
    public static readonly string baseDirectory = AppContext.BaseDirectory;

    static readonly Dictionary<string, long> _lastTimes = new();

    // 단조 증가 시각 (ms)
    public static long getTimerMsLong() => Environment.TickCount64;

    // 키마다 ms 가 지났으면 true. 처음 부르면 true
    public static bool isTimedout(string key, int ms)
    {
        long now = getTimerMsLong();
        lock (_lastTimes)
        {
            // Only a true result records a new time, so the window runs from the last true. For
            // example, with ms 5000, a call 3000 ms after that returns false and leaves the stored
            // time as it was.
            if (_lastTimes.TryGetValue(key, out long last) && now - last < ms) return false;
            _lastTimes[key] = now;
            return true;
        }
    }

    // 네트워크 순서의 IPv4 바이트를 정수로
    public static uint ipBytesToIpUInt(byte[] bytes) => (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);

    /// <summary>
    /// A null array gives an empty string rather than an exception.
    /// </summary>
    public static string bytesToHexString(byte[] bytes) => Convert.ToHexString(bytes ?? Array.Empty<byte>());

    // 가상 머신·가상 어댑터의 OUI
    static readonly string[] _virtualOuis = { "000569", "000C29", "001C14", "005056", "080027", "00155D", "001C42", "00163E", "525400", "0A0027" };

    public static bool isVirtualMac(byte[] mac)
    {
        if (mac.Length < 3) return false;
        // Convert.ToHexString writes uppercase digits, which is why the table entries must stay
        // uppercase to match.
        return _virtualOuis.Contains(Convert.ToHexString(mac, 0, 3));
    }
}
