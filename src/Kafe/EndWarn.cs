namespace Kafe;

// 이용 종료 전 안내를 낼 남은 분 계단
public static class EndWarn
{
    static readonly int[] _defaults = { 10, 5, 1 };

    // 양수만, 겹침 없이 큰 것부터. 없으면 기본값
    public static int[] normalize(int[]? minutes)
    {
        var list = (minutes ?? Array.Empty<int>()).Where(i => i > 0).Distinct().OrderDescending().ToArray();
        return list.Length > 0 ? list : _defaults.ToArray();
    }
}
