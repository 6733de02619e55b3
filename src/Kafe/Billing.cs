namespace Kafe;

/// <summary>
/// 요금 계산. 요금은 시간당 원, 누적은 분·원(요금 × 분) 단위라 금액은 분·원 / 60 이다.
/// 시각은 모두 서버 기준 시각(epoch ms)이다.
/// </summary>
public static class Billing
{
    const long _minuteMs = 60_000;

    public static long toEpochMs(DateTime utc) => (long)(utc - DateTime.UnixEpoch).TotalMilliseconds;

    public static DateTime fromEpochMs(long ms) => DateTime.UnixEpoch.AddMilliseconds(ms);

    // 대기 중에는 대기 시작 시각에 멈춘다
    public static long billingNowMs(long nowMs, bool isClockStopped, long pendingSinceMs)
        => isClockStopped && pendingSinceMs > 0 ? Math.Min(nowMs, pendingSinceMs) : nowMs;

    // 구간 시작부터 지금까지 쌓인 분·원. 조합 전환 시각부터는 전환 요금으로 센다.
    public static long minuteVndAt(long settledMinuteVnd, long segmentStartMs, long hourlyRate,
        long comboSwitchMs, long switchRate, long nowMs)
    {
        if (nowMs <= segmentStartMs) return settledMinuteVnd;
        if (comboSwitchMs <= 0 || nowMs <= comboSwitchMs)
            return settledMinuteVnd + hourlyRate * (nowMs - segmentStartMs) / _minuteMs;

        long switchAt = Math.Max(segmentStartMs, comboSwitchMs);
        return settledMinuteVnd + hourlyRate * (switchAt - segmentStartMs) / _minuteMs
            + switchRate * (nowMs - switchAt) / _minuteMs;
    }

    // 분·원을 원으로. 최소 요금보다 적으면 최소 요금이다.
    public static long cost(long minuteVnd, long minimumCharge) => Math.Max(minuteVnd / 60, minimumCharge);

    // 잔액이 다 되는 시각. 요금이 없으면 long.MaxValue
    public static long exhaustMs(long segmentStartMs, long settledMinuteVnd, long hourlyRate, long balance)
    {
        if (hourlyRate <= 0) return long.MaxValue;
        long left = balance * 60 - settledMinuteVnd;
        if (left <= 0) return segmentStartMs;
        return segmentStartMs + ceilDiv(left * _minuteMs, hourlyRate);
    }

    public static long exhaustMsWithSwitch(long segmentStartMs, long settledMinuteVnd, long hourlyRate,
        long comboSwitchMs, long switchRate, long balance)
    {
        if (comboSwitchMs <= 0) return exhaustMs(segmentStartMs, settledMinuteVnd, hourlyRate, balance);

        long switchAt = Math.Max(segmentStartMs, comboSwitchMs);
        long atSwitch = minuteVndAt(settledMinuteVnd, segmentStartMs, hourlyRate, 0, 0, switchAt);
        long left = balance * 60 - atSwitch;
        if (left <= 0) return Math.Min(switchAt, exhaustMs(segmentStartMs, settledMinuteVnd, hourlyRate, balance));
        if (switchRate <= 0) return long.MaxValue;
        return switchAt + ceilDiv(left * _minuteMs, switchRate);
    }

    public static long fullMinutes(long fromMs, long nowMs) => nowMs > fromMs ? (nowMs - fromMs) / _minuteMs : 0;

    // 최소 요금으로 쓸 수 있는 분
    public static long freeMinutes(long minimumCharge, long hourlyRate)
        => hourlyRate > 0 && minimumCharge > 0 ? minimumCharge * 60 / hourlyRate : 0;

    // 결제 대기 마감. 기다릴 시간이 없으면 0
    public static long chargeWaitDeadlineMs(long fromMs, int minutes) => addMinutes(fromMs, minutes);

    // 좌석 이동 마감. 기다릴 시간이 없으면 0
    public static long seatMoveDeadlineMs(long pendingSinceMs, int minutes) => addMinutes(pendingSinceMs, minutes);

    static long addMinutes(long fromMs, int minutes)
    {
        if (minutes <= 0) return 0;
        long span = minutes * _minuteMs;
        return fromMs > long.MaxValue - span ? long.MaxValue : fromMs + span;
    }

    static long ceilDiv(long a, long b) => (a + b - 1) / b;
}
