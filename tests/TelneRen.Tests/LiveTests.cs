using Kafe;
using TelneRen.Models;
using TelneRen.Properties;
using TelneRen.Utils;
using Xunit;

namespace TelneRen.Tests;

// The live loop, the login screen's sessions and the PIN unlock, as the app joins them.
public class LiveTests : CounterTest
{
    [Fact]
    public async Task theLiveAnswerFillsStore()
    {
        // The staff open seat 1 for guest1, whose account supplies the 20,000 main wallet checked
        // below.
        await staffAsync("open", new { seat = 1, loginId = "guest1" });
        await liveAsync();

        var store = Store.current!;
        Assert.Equal(1, store.clientMe!.seatNumber);
        Assert.Equal("guest1", Store.getLiveSession()!.loginId);
        Assert.Equal(20_000, Store.getLiveSession()!.walletMain);
        Assert.True(ServerClock.isSynced);
        Assert.InRange(ServerClock.nowMs() - store.serverNowMs, 0, 5_000);
        // The live answer carries only the notice revision; the text comes from a separate
        // noticeAsync call, and applyNotice brings noticeTextRevision up to match.
        Assert.NotEqual(store.noticeRevision, Store.noticeTextRevision);

        Store.applyNotice((await Wmsc.noticeAsync())!);
        Assert.Equal(store.noticeRevision, Store.noticeTextRevision);
        Assert.StartsWith("Welcome", Store.noticeText);
    }

    [Fact]
    public async Task aPowerCommandArrivesWithTheLiveAnswer()
    {
        await liveAsync();
        // The command waits at the counter and comes back with the next live answer.
        await staffAsync("power", new { seat = Store.current!.clientMe!.seatNumber, command = (int)SeatPowerCommand.Restart });

        Assert.Equal(SeatPowerCommand.Restart, (await liveAsync()).power);
    }

    [Fact]
    public async Task theShopsUnlockKeyChecksThePinOffline()
    {
        // With the key cleared, only the live answer can fill it in; after that, verify checks the
        // PIN with no further call.
        Global.settings.unlockKey = "";
        await liveAsync();

        Assert.True(UnlockCredential.verify("2468", Global.settings.unlockKey));
        Assert.False(UnlockCredential.verify("1357", Global.settings.unlockKey));
    }

    [Fact]
    public async Task aPinUnlockOpensTheSeatsSessionAtTheCounter()
    {
        await liveAsync();
        // open puts a local session in Store at once; the loop runs up to 50 live turns, 20 ms
        // apart, until the counter's staff session replaces it and unlockLocal is cleared.
        UnlockOpen.open();
        Assert.Equal(UnlockOpen.sessionId, Store.getLiveSession()!._id);

        for (int i = 0; i < 50 && Store.getLiveSession()?._id == UnlockOpen.sessionId; i++)
        {
            await liveAsync();
            await Task.Delay(20);
        }
        var session = Store.getLiveSession()!;
        Assert.NotEqual(UnlockOpen.sessionId, session._id);
        Assert.True(session.isStaff);
        Assert.Null(Store.unlockLocal);
    }
}
