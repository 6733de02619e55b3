/*
 * Formats combo conditions for display: minutes of the day as "HH:mm", time windows as "from~to",
 * and durations as hours and minutes.
 */
namespace Kafe;

public static class ComboText
{
    // 하루 중 분을 "HH:mm" 으로
    public static string formatMinute(int minute)
    {
        // Wraps any int into 0–1439. For example, -30 gives 1410, which is shown as "23:30".
        minute = ((minute % 1440) + 1440) % 1440;
        return (minute / 60).ToString("D2") + ":" + (minute % 60).ToString("D2");
    }

    // 조합의 조건. 조건이 없으면 ""
    public static string formatCondition(ComboType type, int fromMinute, int toMinute, int durationMinutes)
    {
        if (type == ComboType.TimeWindow && fromMinute != toMinute)
            return formatMinute(fromMinute) + "~" + formatMinute(toMinute);
        if (type == ComboType.Duration && durationMinutes > 0)
            return durationMinutes / 60 + ":" + (durationMinutes % 60).ToString("D2");
        return "";
    }
}
