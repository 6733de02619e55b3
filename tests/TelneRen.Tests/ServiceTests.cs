/*
 * Tests, through CounterTest, the services a logged-in session uses. MessageWatcher covers two-way
 * chat with paging, unread counts and resets during requests, and one test shows a counter message
 * arriving after failed fetches. Translation and product images are served by the counter, and an
 * end recorded by OfflineEnd is sent on later live turns. The watchers are called statically, so
 * each test resets them at the end.
 */
using Kafe;
using TelneRen.Models;
using TelneRen.Resources;
using TelneRen.Utils;
using Xunit;

namespace TelneRen.Tests;

// Messages, translation, product images and the offline end.
public class ServiceTests : CounterTest
{
    [Fact]
    public async Task messagesGoBothWaysAndOlderPagesLoad()
    {
        var session = await loginAsync();
        MessageWatcher.begin(session.sessionToken!);

        // A sent message is in the list before any fetch, and whitespace-only text is refused as
        // EmptyText.
        Assert.Equal(MessageResult.Ok, await MessageWatcher.sendAsync("hello"));
        Assert.Equal("hello", Assert.Single(MessageWatcher.list).text);  // in the list at once
        Assert.Equal(MessageResult.EmptyText, await MessageWatcher.sendAsync("  "));

        // After 25 staff replies, the next live answer changes the message stamp and the watcher
        // fetches the latest page of 20, while unreadCount counts all 25; the loop polls up to 50
        // times, 20 ms apart.
        for (int i = 0; i < 25; i++) await staffAsync("message", new { seat = session.seatNumber, text = "reply " + i });
        await liveAsync();  // the message stamp changed: the watcher fetches the latest page
        for (int i = 0; i < 50 && MessageWatcher.list.Count < 20; i++) await Task.Delay(20);
        Assert.Equal(20, MessageWatcher.list.Count);
        Assert.Equal(25, MessageWatcher.unreadCount);
        Assert.True(MessageWatcher.list[^1].isFromCounter());

        // markReadAsync clears the unread count both locally and at the counter.
        await MessageWatcher.markReadAsync();
        Assert.Equal(0, MessageWatcher.unreadCount);
        Assert.Equal(0, (await Wmsc.messageListAsync(session.sessionToken!, 0))!.Value.unreadCount);

        // A fresh begin loads only the latest 20 of 26 messages; loadMoreAsync brings the older
        // six, starting with "hello", and then hasMore is false.
        MessageWatcher.reset();
        MessageWatcher.begin(session.sessionToken!);  // fetches the latest page
        for (int i = 0; i < 50 && MessageWatcher.list.Count == 0; i++) await Task.Delay(20);
        Assert.True(MessageWatcher.hasMore);
        Assert.True(await MessageWatcher.loadMoreAsync());
        Assert.Equal(26, MessageWatcher.list.Count);
        Assert.Equal("hello", MessageWatcher.list[0].text);
        Assert.False(MessageWatcher.hasMore);
        MessageWatcher.reset();

        // A reset while a fetch or a send is on the way must leave the list empty; the send still
        // returns Ok because the counter accepted it.
        MessageWatcher.begin(session.sessionToken!);
        MessageWatcher.reset();  // the session ended while its page was on the way
        await Task.Delay(300);
        Assert.Empty(MessageWatcher.list);
        MessageWatcher.begin(session.sessionToken!);
        var sending = MessageWatcher.sendAsync("bye");
        MessageWatcher.reset();
        Assert.Equal(MessageResult.Ok, await sending);
        await Task.Delay(300);
        Assert.Empty(MessageWatcher.list);
    }

    [Fact]
    public async Task aCounterMessageWhoseFetchFailedComesOnTheNextLiveAnswer()
    {
        var session = await loginAsync();
        await staffAsync("message", new { seat = session.seatNumber, text = "your noodles are ready" });
        // This live answer is taken while the counter is reachable; then the URL points at port 9,
        // so the fetch that Store.set triggers fails, and only after the URL is restored does a
        // live turn deliver the message.
        var live = await Wmsc.liveAsync(ClientInfo.machineName, ClientInfo.osVersion, ClientInfo.version, ClientInfo.elapsedSec, new(), "");

        Global.settings.counterUrl = "http://127.0.0.1:9";  // the fetches fail
        MessageWatcher.begin(session.sessionToken!);
        Store.set(live!.Value.store);
        await Task.Delay(500);
        Global.settings.counterUrl = url;

        await liveAsync();
        for (int i = 0; i < 50 && MessageWatcher.list.Count == 0; i++) await Task.Delay(20);
        Assert.Equal("your noodles are ready", Assert.Single(MessageWatcher.list).text);
        MessageWatcher.reset();
    }

    [Fact]
    public async Task translationComesFromTheCounter()
    {
        // toTarget turns the UI code "vi-vn" into the target that translateAsync expects.
        Assert.Equal("xin chào", await MessageTranslator.translateAsync("hello", MessageTranslator.toTarget("vi-vn")));
    }

    [Fact]
    public async Task productImagesComeFromTheCounter()
    {
        var token = (await loginAsync()).sessionToken!;

        Assert.Equal(0x89, (await Wmsc.productImageAsync(token, "coffee", 1))![0]);
    }

    [Fact]
    public async Task anOfflineEndIsSentOnceConnected()
    {
        var session = await loginAsync();
        // The loop repeats live turns until the counter has ended the session, after which no
        // offline-end.json remains in the root folder.
        OfflineEnd.record(session._id!, ServerClock.nowMs());

        for (int i = 0; i < 50 && Store.current!.session != null; i++)
        {
            await liveAsync();
            await Task.Delay(20);
        }
        Assert.Null(Store.current!.session);
        Assert.False(File.Exists(Path.Combine(AppFolders.rootDirectory, "offline-end.json")));
    }
}
