using System.Text;
using Kafe;
using TelneRen.Models;
using TelneRen.Utils;
using Xunit;

namespace TelneRen.Tests;

// The session screen's jobs against the counter, through the watchers and Wmsc as the windows call them.
public class SessionTests : CounterTest
{
    [Fact]
    public async Task aChargeTheStaffApprovesRaisesTheWallet()
    {
        var session = await loginAsync();
        ChargeRequestWatcher.begin(session.sessionToken!);

        // A 10,000 cash request opens a charge; once the staff approve it, refreshAsync shows
        // Approved, the wallet goes from 20,000 to 30,000, and an approved charge can no longer be
        // canceled.
        Assert.Equal(ChargeRequestResult.Ok, await ChargeRequestWatcher.requestAsync(ChargeRequestKind.Charge, 10_000, PayMethod.Cash));
        var open = Assert.Single(ChargeRequestWatcher.list);
        Assert.True(open.isOpen());

        await staffAsync("charge", new { chargeId = open.chargeId, approve = true });
        await ChargeRequestWatcher.refreshAsync();
        Assert.Equal(ChargeRequestState.Approved, ChargeRequestWatcher.list[0].state);
        Assert.Equal(30_000, (await ChargeRequestWatcher.comboListAsync())!.Value.list!.walletMain);
        Assert.Equal(ChargeRequestResult.NotCancelable, await ChargeRequestWatcher.cancelAsync(open.chargeId));
        ChargeRequestWatcher.reset();

        // A reset during begin's fetch, or during a request, must leave the list empty, even
        // though the counter still answers Ok.
        ChargeRequestWatcher.begin(session.sessionToken!);
        ChargeRequestWatcher.reset();  // the session ended while its list was on the way
        await Task.Delay(300);
        Assert.Empty(ChargeRequestWatcher.list);
        ChargeRequestWatcher.begin(session.sessionToken!);
        var requesting = ChargeRequestWatcher.requestAsync(ChargeRequestKind.Charge, 10_000, PayMethod.Cash);
        ChargeRequestWatcher.reset();
        Assert.Equal(ChargeRequestResult.Ok, await requesting);
        Assert.Empty(ChargeRequestWatcher.list);
    }

    [Fact]
    public async Task aComboBoughtFromTheWalletRunsInTheSession()
    {
        var session = await loginAsync();
        ChargeRequestWatcher.begin(session.sessionToken!);

        // Buying day3 from the 20,000 main wallet leaves 5,000, so it cost 15,000 and adds one
        // ticket.
        Assert.Equal(ChargeRequestResult.Ok, await ChargeRequestWatcher.buyComboWithWalletAsync("day3"));
        var info = (await ChargeRequestWatcher.comboListAsync())!.Value.list!;
        Assert.Equal(5_000, info.walletMain);
        Assert.Equal("day3", Assert.Single(info.tickets).comboId);

        await liveAsync();
        var live = Store.getLiveSession()!;
        long now = ServerClock.nowMs();
        // The combo shows 180 minutes left, and an hour later the used amount has not grown,
        // because the seat's rate does not apply during the combo.
        var view = SessionCalc.calculate(live, now);
        Assert.Equal(("Day 3h", 180L), (view.comboName, view.comboLeftMinutes));
        Assert.Equal(view.usedAmount, SessionCalc.calculate(live, now + 3_600_000).usedAmount);  // the seat's rate stopped
        ChargeRequestWatcher.reset();
    }

    [Fact]
    public async Task anOrderTakesStockUntilCanceled()
    {
        var session = await loginAsync();
        ProductOrderWatcher.begin(session.sessionToken!);
        var shot = new List<(string, int)> { ("shot", 1) };

        // Two coffees with one shot side total 50,000; orderable coffee drops to 8 and returns to
        // 10 once the order is canceled, and the counter refuses four noodles as NotSellable.
        var result = await ProductOrderWatcher.orderAsync(new[] { new Wmsc.OrderLineRequest("coffee", 2, shot) }, PayMethod.Cash);
        Assert.Equal(ProductOrderResult.Ok, result);
        var order = Assert.Single(ProductOrderWatcher.list);
        Assert.Equal(50_000, order.totalAmount);
        Assert.True(order.canCancel());
        var products = (await Wmsc.productListAsync(session.sessionToken!))!.Value.info.products;
        Assert.Equal(8, products.Single(i => i.productId == "coffee").orderableQty);
        Assert.Equal(3, products.Single(i => i.productId == "coffee").sides[0].orderableQty);

        Assert.Equal(ProductOrderResult.Ok, await ProductOrderWatcher.cancelAsync(order.orderId));
        Assert.Equal(ProductOrderState.Canceled, ProductOrderWatcher.list[0].state);
        products = (await Wmsc.productListAsync(session.sessionToken!))!.Value.info.products;
        Assert.Equal(10, products.Single(i => i.productId == "coffee").orderableQty);
        Assert.Equal(ProductOrderResult.NotSellable,
            await ProductOrderWatcher.orderAsync(new[] { new Wmsc.OrderLineRequest("noodle", 4, new()) }, PayMethod.Cash));
        ProductOrderWatcher.reset();

        // The same reset race as for charges: a late list or order answer must not refill the
        // list.
        ProductOrderWatcher.begin(session.sessionToken!);
        ProductOrderWatcher.reset();  // the session ended while its list was on the way
        await Task.Delay(300);
        Assert.Empty(ProductOrderWatcher.list);
        ProductOrderWatcher.begin(session.sessionToken!);
        var ordering = ProductOrderWatcher.orderAsync(new[] { new Wmsc.OrderLineRequest("coffee", 1, new()) }, PayMethod.Cash);
        ProductOrderWatcher.reset();
        Assert.Equal(ProductOrderResult.Ok, await ordering);
        Assert.Empty(ProductOrderWatcher.list);
    }

    [Fact]
    public async Task pauseStopsTheClockAndALoginResumes()
    {
        var session = await loginAsync();

        // A second pause answers AlreadyPending, and logging in again resumes the same session id
        // as Active.
        Assert.Equal(ClientPauseResult.Ok, await Wmsc.pauseAsync(session.sessionToken!, session._id!));
        await liveAsync();
        Assert.True(SessionCalc.isPaused(Store.getLiveSession()!));
        Assert.Equal(ClientPauseResult.AlreadyPending, await Wmsc.pauseAsync(session.sessionToken!, session._id!));

        var resumed = await loginAsync();
        Assert.Equal(session._id, resumed._id);
        Assert.Equal(SessionState.Active, resumed.state);
    }

    [Fact]
    public async Task aSeatMoveWaitsAndCanBeCanceled()
    {
        var session = await loginAsync();

        // A guest move waits 5 minutes; the deadline from the counter equals the one
        // Billing.seatMoveDeadlineMs derives from the live session, and a second cancel answers
        // NotPending.
        var (result, info) = await Wmsc.seatMoveAsync(SeatMoveMode.Guest, session.sessionToken!, session._id!);
        Assert.Equal(SeatMoveResult.Ok, result);
        Assert.Equal(5, info!.waitMinutes);
        await liveAsync();
        var moving = Store.getLiveSession()!;
        Assert.Equal(PendingReason.SeatMove, moving.pendingReason);
        Assert.Equal(info.deadlineMs, Billing.seatMoveDeadlineMs(moving.pendingSinceMs, moving.seatMoveWaitMinutes));

        Assert.Equal(SeatMoveResult.Ok, (await Wmsc.seatMoveAsync(SeatMoveMode.Cancel, session.sessionToken!, session._id!)).result);
        Assert.Equal(SeatMoveResult.NotPending, (await Wmsc.seatMoveAsync(SeatMoveMode.Cancel, session.sessionToken!, session._id!)).result);
        Assert.Equal("SeatMove_ResultNotPending", Wmsc.getSeatMoveMessageKey(SeatMoveResult.NotPending));
    }

    [Fact]
    public async Task theScreenUnlocksOnlyWithTheRightPassword()
    {
        var session = await loginAsync();

        // A 30-minute lock gives autoEndMs = lockMs + 30 × 60,000; unlocking needs that lockMs and
        // the password hash, so a wrong password answers BadPassword.
        var (result, lockMs, autoEndMs) = await Wmsc.screenLockAsync(session.sessionToken!, session._id!, 30);
        Assert.Equal(ClientScreenLockResult.Ok, result);
        Assert.Equal(lockMs + 30 * 60_000, autoEndMs);
        await liveAsync();
        Assert.True(ScreenLock.isLocked(Store.getLiveSession()!));

        var mode = ClientScreenLockMode.UnlockPassword;
        Assert.Equal(ClientScreenLockResult.BadPassword, await Wmsc.screenUnlockAsync(session.sessionToken!, session._id!, lockMs, mode,
            ClientAccountCredential.hash("wrong1"), ""));
        Assert.Equal(ClientScreenLockResult.Ok, await Wmsc.screenUnlockAsync(session.sessionToken!, session._id!, lockMs, mode,
            ClientAccountCredential.hash("abc123"), ""));
        await liveAsync();
        Assert.False(ScreenLock.isLocked(Store.getLiveSession()!));
    }

    [Fact]
    public async Task endOfUseSettlesFromTheWallet()
    {
        var session = await loginAsync();
        // Right after login, the used amount is the seat's minimum charge of 1000, and ending the
        // session settles exactly that; a second end answers NotFound.
        Assert.Equal(1000, SessionCalc.calculate(session, ServerClock.nowMs()).usedAmount);  // the seat's minimum charge

        var (result, settle) = await Wmsc.endSessionAsync(session.sessionToken!, session._id!);
        Assert.Equal((SessionEndResult.Ok, 1000L), (result, settle!.finalAmount));
        await liveAsync();
        Assert.Null(Store.current!.session);
        Assert.Equal(SessionEndResult.NotFound, (await Wmsc.endSessionAsync(session.sessionToken!, session._id!)).result);

        var next = await loginAsync();  // the bonus paid first
        // Main is still 20,000, so the 1000 came out of the bonus, which still holds 1000.
        Assert.Equal((20_000L, 1000L), (next.walletMain, next.walletBonus));
    }

    [Fact]
    public async Task theCounterGetsTheHardwareReportAndAsksForSensors()
    {
        await liveAsync();
        // The report is schema-1 ClientHardwareInfo serialized as JSON and sent as UTF-8 bytes;
        // the staff's hardware request sets hardwareWanted on the next live answer.
        var report = wLibrary.wJson.serialize(new ClientHardwareInfo { schema = 1, os = ClientInfo.osVersion }, indent: false)!;

        Assert.Equal(ClientHardwareResult.Ok, await Wmsc.reportHardwareAsync(Encoding.UTF8.GetBytes(report)));
        await staffAsync("hardware", new { seat = Store.current!.clientMe!.seatNumber });
        Assert.True((await liveAsync()).hardwareWanted);
    }
}
