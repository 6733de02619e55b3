namespace Kafe;

// 주문을 받지 않는 가게 시각 구간 [fromMinute, toMinute). from > to 면 자정을 넘는다.
public class OrderBlockRange
{
    public int fromMinute { get; set; }
    public int toMinute { get; set; }

    public bool contains(int minute)
    {
        if (fromMinute == toMinute) return false;
        return fromMinute < toMinute
            ? minute >= fromMinute && minute < toMinute
            : minute >= fromMinute || minute < toMinute;
    }
}

public static class OrderBlockTime
{
    public static int toMinuteOfDay(DateTime time) => time.Hour * 60 + time.Minute;

    public static bool isBlocked(List<OrderBlockRange>? ranges, int minute) => ranges?.Any(i => i.contains(minute)) == true;

    // 주문을 다시 받는 분. 이어진 구간은 따라간다. 막히지 않았으면 -1
    public static int getReleaseMinute(List<OrderBlockRange>? ranges, int minute)
    {
        if (!isBlocked(ranges, minute)) return -1;
        for (int i = 0; i < 1440; i++)
        {
            var range = ranges!.FirstOrDefault(r => r.contains(minute));
            if (range == null) return minute;
            minute = range.toMinute % 1440;
        }
        return -1;  // 하루 내내 막혔다
    }
}
