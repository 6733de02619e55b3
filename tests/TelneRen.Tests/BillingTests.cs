/*
 * Checks the time and money arithmetic that SessionCalc and Billing produce for a live session,
 * with no counter server involved. Each test builds a SessionLiveInfo through the session helper
 * and runs SessionCalc.calculate at a chosen millisecond clock. It then asserts the view's used
 * and remaining minutes, amounts and end time. Later tests pass that view into shouldEnd and
 * getChargeWaitDeadlineMs, and the last test syncs ServerClock to a store time zone.
 */
using Kafe;
using TelneRen.Utils;
using Xunit;

namespace TelneRen.Tests;

// The session screen's numbers: SessionCalc over Billing.
public class BillingTests
{
    /// <summary>
    /// One minute in milliseconds; every clock value here is a multiple of it, counted from zero.
    /// </summary>
    const long Min = 60_000;

    /// <summary>
    /// An active session at 6000 an hour, which is 100 a minute, with 10,000 main and no bonus by
    /// default; tests change it through named arguments or by setting fields afterwards.
    /// </summary>
    static SessionLiveInfo session(long hourlyRate = 6000, long main = 10_000, long bonus = 0) => new()
    {
        _id = "s1", state = SessionState.Active, hourlyRate = hourlyRate, walletMain = main, walletBonus = bonus,
    };

    [Fact]
    public void usedAndRemainingTimeSpendBonusBeforeMain()
    {
        // Ten minutes at 100 cost 1000: the 500 bonus goes first, then 500 from main, leaving 9500
        // main; 9500 / 100 = 95 minutes more, so the end falls at 10 + 95 = 105 minutes.
        var s = session(main: 10_000, bonus: 500);  // 100 ₫ a minute
        var view = SessionCalc.calculate(s, 10 * Min);

        Assert.Equal(10, view.usedMinutes);
        Assert.Equal(1000, view.usedAmount);
        Assert.Equal(0, view.leftBonus);
        Assert.Equal(9500, view.leftMain);
        Assert.Equal(105 * Min, view.endMs);
        Assert.Equal(95, view.remainMinutes);
    }

    [Fact]
    public void minimumChargeCoversTheFirstMinutes()
    {
        var s = session();
        // At 100 a minute a 3000 minimum covers 30 minutes, so at minute 10 the charge is 3000
        // rather than 1000; at minute 31 the metered 3100 passes the minimum and the flag clears.
        s.minimumCharge = 3000;
        var view = SessionCalc.calculate(s, 10 * Min);

        Assert.Equal(3000, view.usedAmount);
        Assert.True(view.isMinimumCharge);
        Assert.Equal(30, view.freeMinutes);
        Assert.False(SessionCalc.calculate(s, 31 * Min).isMinimumCharge);
    }

    [Fact]
    public void comboSwitchesToTheSeatRateAndAPendingComboShows()
    {
        // The seat rate is 0 while the combo runs to minute 60, then switchRate 100 a minute
        // applies; 1000 main buys 10 more minutes, so the end is minute 70, and at minute 65 five
        // paid minutes cost 500.
        var s = session(hourlyRate: 0, main: 1000);
        s.comboName = "Night";
        s.comboSwitchMs = 60 * Min;
        s.switchRate = 6000;

        var view = SessionCalc.calculate(s, 30 * Min);
        Assert.Equal(30, view.comboLeftMinutes);
        Assert.Equal(70 * Min, view.endMs);
        Assert.Equal(500, SessionCalc.calculate(s, 65 * Min).usedAmount);

        // With a seat rate and a switch time but no comboName, the view reports the combo as
        // pending.
        var pending = session(hourlyRate: 6000);
        pending.comboSwitchMs = 60 * Min;
        Assert.True(SessionCalc.calculate(pending, Min).isComboPending);
    }

    [Fact]
    public void theClockStopsWhilePausedButNotForASeatMoveWithoutWait()
    {
        var s = session();
        // Paused since minute 10, only 10 of 20 minutes count; a SeatMove pending reason with no
        // wait minutes set leaves the clock running, so all 20 count.
        s.state = SessionState.Pending;
        s.pendingReason = PendingReason.Paused;
        s.pendingSinceMs = 10 * Min;
        Assert.Equal(10, SessionCalc.calculate(s, 20 * Min).usedMinutes);

        s.pendingReason = PendingReason.SeatMove;
        Assert.Equal(20, SessionCalc.calculate(s, 20 * Min).usedMinutes);
    }

    [Fact]
    public void shouldEndWaitsForTheChargeDeadline()
    {
        // 100 main lasts one minute at 100 a minute, so at minute 2 the wallet is spent; five wait
        // minutes counted from the end at minute 1 give a deadline at minute 6.
        var s = session(main: 100);  // runs out after one minute
        long now = 2 * Min;
        var view = SessionCalc.calculate(s, now);
        long deadline = SessionCalc.getChargeWaitDeadlineMs(s, view, 5);

        Assert.Equal(6 * Min, deadline);
        // Without a deadline an empty wallet ends the session at once; with one, it ends only
        // after the deadline plus chargeWaitEndSlackMs, and not while an approval is under way;
        // zero wait minutes give a deadline of 0.
        Assert.True(SessionCalc.shouldEnd(view, s, now, 0));
        Assert.False(SessionCalc.shouldEnd(view, s, now, 0, deadline));
        Assert.True(SessionCalc.shouldEnd(view, s, deadline + SessionCalc.chargeWaitEndSlackMs, 0, deadline));
        Assert.False(SessionCalc.shouldEnd(view, s, deadline + SessionCalc.chargeWaitEndSlackMs, 0, deadline, isApproving: true));
        Assert.Equal(0, SessionCalc.getChargeWaitDeadlineMs(s, view, 0));
    }

    [Fact]
    public void shouldEndAfterTheDisconnectGrace()
    {
        // With a one-minute grace, a fourth argument of 65,000 ms still keeps the session, while
        // 70,000 ends it; turning endOnDisconnect off keeps it even at ten minutes.
        var s = session();
        s.endOnDisconnect = true;
        s.graceMinutes = 1;
        var view = SessionCalc.calculate(s, Min);

        Assert.False(SessionCalc.shouldEnd(view, s, Min, 65_000));
        Assert.True(SessionCalc.shouldEnd(view, s, Min, 70_000));
        s.endOnDisconnect = false;
        Assert.False(SessionCalc.shouldEnd(view, s, Min, 10 * Min));
    }

    [Fact]
    public void deadlinesAreZeroWithoutWaitAndNeverOverflow()
    {
        // Zero wait minutes give no seat-move deadline (0); the charge-wait deadline stops at
        // long.MaxValue instead of wrapping; a zero rate with no combo has an endMs of
        // long.MaxValue.
        Assert.Equal(0, Billing.seatMoveDeadlineMs(Min, 0));
        Assert.Equal(long.MaxValue, Billing.chargeWaitDeadlineMs(long.MaxValue, 5));
        Assert.Equal(long.MaxValue, SessionCalc.calculate(session(hourlyRate: 0), Min).endMs);
    }

    [Fact]
    public void serverClockDrawsInTheStoreTimeZone()
    {
        // 17:30 UTC is 00:30 the next day at UTC+7 in Asia/Ho_Chi_Minh, so storeToday and
        // toStoreTime both land on the following date.
        long ms = Billing.toEpochMs(new DateTime(2026, 1, 1, 17, 30, 0, DateTimeKind.Utc));
        ServerClock.sync(ms, "Asia/Ho_Chi_Minh");

        Assert.True(ServerClock.isSynced);
        Assert.Equal(new DateTime(2026, 1, 2), ServerClock.storeToday());
        Assert.Equal(new DateTime(2026, 1, 2, 0, 30, 0), ServerClock.toStoreTime(ms));
    }
}
