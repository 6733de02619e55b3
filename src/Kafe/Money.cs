using System.Globalization;

namespace Kafe;

/// <summary>
/// 원(₫) 금액의 표시와 입력.
/// </summary>
public static class Money
{
    public static readonly long[] defaultUnits = { 10_000, 20_000, 50_000, 100_000, 200_000, 500_000 };

    // 천 단위 구분. 뒤의 " ₫" 는 호출하는 쪽이 붙인다.
    public static string format(long value) => value.ToString("#,0", CultureInfo.InvariantCulture);

    // 금액 단추의 글자: 10,000 → "10K"
    public static string formatUnit(long value) => value >= 1000 && value % 1000 == 0 ? format(value / 1000) + "K" : format(value);

    // 숫자만 읽고 max 로 자른다.
    public static long parse(string text, long max)
    {
        long value = 0;
        foreach (char c in text ?? "")
        {
            if (c < '0' || c > '9') continue;
            value = value * 10 + (c - '0');
            if (value >= max) return max;
        }
        return value;
    }
}
