using System.Diagnostics.CodeAnalysis;
using Kafe;
using wLibrary;

namespace TelneRen.Utils
{
    // ============================================================================
    // 요금 계산은 이 클라이언트의 시각으로 재지 않는다.
    //
    //   기준 시각:   ServerClock.nowMs()
    //   분당 금액:   Kafe.Billing
    //
    // 여기에는 UI 표시에 필요한 값만 남는다.
    // ============================================================================
    public class SessionView
    {
        public long usedMinutes; // 화면의 "사용시간(분)"
        public long usedAmount; // 화면의 "사용금액"
        public long leftMain;
        public long leftBonus;
        public long remainMinutes; // 화면의 "남은시간(분)" — 올림으로 센다
        public long remainMinutesFloor; // 좌석 요금만으로 본 남은 시간(분)
        public long endMs;
        public long floorEndMs;
        public bool isMinimumCharge; // 아직 필요한 최소 이용시간 안에 있다
        public long freeMinutes; // 최소 이용시간으로 받은 이용시간
        public string comboName; // 이용 조합
        public long comboLeftMinutes;
        public long comboSwitchMs; // 조합에서 좌석 요금으로 바뀌는 시각 (기준 시각. 0 이면 이어진다)
        public bool isComboPending; // 전환 시각은 있는데 바뀔 요금이 없는 상태
        public long getLeft() => leftMain + leftBonus;
    }

    public static class SessionCalc
    {
        public const long warnDisconnectMs = 5_000; // 연결 끊김 안내 기준

        // endOnDisconnect 종료 유예에 합산하는 여유
        public const long endGraceSlackMs = 10_000;

        // 잔액이 모자라 결제 대기일 때 종료 여유와 추가 금액 승인 대기 — 승인이 처리 중이면 종료를 미룬다.
        public const long chargeWaitEndSlackMs = 3_000;
        public const long chargeWaitApprovingGraceMs = 600_000;

        // 좌석 정보에 결제 대기 시간이 없을 때 쓰는 값
        const int _defaultChargeWaitMinutes = 5;

        // 이 좌석에서 쓰는 시간당 요금. 조합 중이면 전환 후 요금이다.
        public static long getSeatRate(SessionLiveInfo session)
        {
            return !string.IsNullOrEmpty(session.comboName) ? session.switchRate : session.hourlyRate;
        }

        // 좌석 요금을 계산하지 않는 대기 중.
        public static bool isClockStopped(SessionLiveInfo session)
        {
            return session.state == Kafe.SessionState.Pending && (
                (session.pendingReason == Kafe.PendingReason.SeatMove && session.seatMoveWaitMinutes > 0)
                || session.pendingReason == Kafe.PendingReason.Paused
                || session.pendingReason == Kafe.PendingReason.ChargeWait);
        }

        public static bool isChargeWait([NotNullWhen(true)] SessionLiveInfo session)
        {
            return session != null && session.state == Kafe.SessionState.Pending &&
                session.pendingReason == Kafe.PendingReason.ChargeWait;
        }

        public static bool isExhausted(SessionView view, SessionLiveInfo session, long nowMs)
        {
            return view.endMs != long.MaxValue && Billing.billingNowMs(nowMs, isClockStopped(session), session.pendingSinceMs) >= view.endMs;
        }

        public static long getChargeWaitDeadlineMs(SessionLiveInfo session, SessionView view, int storeWaitMinutes)
        {
            if (session.isStaff)
            {
                return 0;
            }

            if (isChargeWait(session))
            {
                // 대기 시작 시각부터 센다
                return Billing.chargeWaitDeadlineMs(session.pendingSinceMs, session.chargeWaitMinutes > 0 ? session.chargeWaitMinutes : _defaultChargeWaitMinutes);
            }

            return Billing.chargeWaitDeadlineMs(view.endMs, storeWaitMinutes);
        }

        public static bool isPaused([NotNullWhen(true)] SessionLiveInfo session)
        {
            return session != null && session.state == Kafe.SessionState.Pending &&
                session.pendingReason == Kafe.PendingReason.Paused;
        }

        public static long getPauseDeadlineMs(SessionLiveInfo session)
        {
            return Billing.seatMoveDeadlineMs(session.pendingSinceMs, session.pauseMinutes > 0 ? session.pauseMinutes : 10);
        }

        // 대기 중에는 기준 시각을 대기 시작 시각에 멈춰서 계산한다
        public static long billingNowMs(SessionLiveInfo session, long nowMs)
        {
            return Billing.billingNowMs(nowMs, isClockStopped(session), session.pendingSinceMs);
        }

        public static SessionView calculate(SessionLiveInfo session, long nowMs)
        {
            nowMs = billingNowMs(session, nowMs);

            long amt = Billing.minuteVndAt(session.settledMinuteVnd, session.segmentStartMs,
                session.hourlyRate, session.comboSwitchMs, session.switchRate, nowMs);
            // 최소 이용시간 과금을 잔액 차감에도 적용한다.
            long charged = Billing.cost(amt, session.minimumCharge);
            long balance = session.walletMain + session.walletBonus + session.chargedVnd; // 이미 결제된 금액도 더한다
            long relative = System.Math.Max(0, charged - session.chargedVnd); // 이미 결제된 금액 이후의 사용 금액
            long useBonus = System.Math.Min(session.walletBonus, relative);
            long useMain = relative - useBonus;
            long endMs = Billing.exhaustMsWithSwitch(session.segmentStartMs, session.settledMinuteVnd,
                session.hourlyRate, session.comboSwitchMs, session.switchRate, balance);
            bool isCombo = !string.IsNullOrEmpty(session.comboName);

            // 조합 전환이 있는데 바뀔 때 쓸 요금이 없는 상태
            bool isComboPending = !isCombo && session.comboSwitchMs > 0 && session.switchRate <= 0;

            // 좌석 요금만으로 본 잔액 소진 시각
            long floorEndMs = session.hourlyRate > 0
                ? Billing.exhaustMs(session.segmentStartMs, session.settledMinuteVnd, session.hourlyRate, balance)
                : endMs;

            return new SessionView
            {
                usedMinutes = session.settledMinutes + Billing.fullMinutes(session.segmentStartMs, nowMs),
                usedAmount = charged,
                leftBonus = session.walletBonus - useBonus,
                leftMain = session.walletMain - useMain,
                remainMinutes = toRemainMinutes(endMs, nowMs),
                remainMinutesFloor = toRemainMinutes(floorEndMs, nowMs),
                endMs = endMs,
                floorEndMs = floorEndMs,
                isMinimumCharge = session.minimumCharge > 0 && !(amt / 60 > session.minimumCharge),
                freeMinutes = Billing.freeMinutes(session.minimumCharge, session.hourlyRate),
                comboName = isCombo ? session.comboName : null,
                comboLeftMinutes = isCombo && session.comboSwitchMs > 0 ? toRemainMinutes(session.comboSwitchMs, nowMs) : -1,
                comboSwitchMs = session.comboSwitchMs,
                isComboPending = isComboPending,
            };
        }

        // 남은 시간을 올림으로 분 단위로 바꾼다. 경계를 지났으면 0.
        public static long toRemainMinutes(long endMs, long nowMs)
        {
            if (endMs == long.MaxValue)
            {
                return long.MaxValue;
            }

            long ms = endMs - nowMs;
            if (ms > 0)
            {
                return (ms + 59999) / 60000;
            }

            return 0;
        }

        // 잔액이 다 되었거나 사용시간이 다 되었는지.
        // 무제한(endMs = long.MaxValue)은 잔액·사용시간으로 끝나지 않는다.
        public static bool shouldEnd(SessionView view, SessionLiveInfo session, long nowMs, long sinceSyncMs,
            long chargeWaitDeadlineMs = 0, bool isApproving = false, long lockAutoEndMs = 0)
        {
            // 화면 잠금의 자동 종료 시각이 지났다.
            if (lockAutoEndMs > 0 && nowMs >= lockAutoEndMs)
            {
                return true;
            }

            if (Billing.billingNowMs(nowMs, isClockStopped(session), session.pendingSinceMs) >= view.endMs)
            {
                if (chargeWaitDeadlineMs <= 0)
                {
                    return true; // 결제 대기 시각이 없으면 바로 끝낸다
                }

                // 결제 대기 만료 시각 + 여유까지는 끝내지 않는다.
                // 추가 금액 승인이 처리 중이면 더 기다린다.
                long releaseMs = chargeWaitDeadlineMs + chargeWaitEndSlackMs + (isApproving ? chargeWaitApprovingGraceMs : 0);
                return nowMs >= releaseMs;
            }

            if (!session.endOnDisconnect)
            {
                return false;
            }

            var graceMs = session.graceMinutes * 60L * 1000L + endGraceSlackMs;
            return sinceSyncMs >= graceMs;
        }
    }
}
