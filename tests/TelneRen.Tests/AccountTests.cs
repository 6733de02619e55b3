/*
 * Exercises the account calls the client windows make through Wmsc: id check, sign-up, unified
 * account linking, first password set, profile read and update, and login. Each test runs calls in
 * sequence and checks that later results reflect earlier ones, such as a duplicate after sign-up
 * or an old password refused after a change. Passwords are always sent as hashes. The last test
 * points the counter address where no counter answers.
 */
using Kafe;
using Xunit;

namespace TelneRen.Tests;

// Sign-up, unified account, password set, profile and login, through Wmsc as the windows call it.
public class AccountTests : CounterTest
{
    /// <summary>
    /// Hashes a plain password with the client's own credential hashing, so the tests send
    /// passwords in the same form the windows do.
    /// </summary>
    static string hash(string pw) => ClientAccountCredential.hash(pw);

    [Fact]
    public async Task signupAfterAnIdCheckTakesTheId()
    {
        Assert.Equal(ClientAccountResult.Ok, await Wmsc.checkIdAsync("newguest"));
        var (result, unified) = await Wmsc.signupAsync("newguest", hash("pass123"), "New Guest", "", "");
        Assert.Equal(ClientAccountResult.Ok, result);
        Assert.True(unified);  // the unified account came with it
        Assert.Equal(ClientAccountResult.Duplicate, await Wmsc.checkIdAsync("newguest"));
        // A second sign-up with a taken id is refused even with a different name; only the result
        // is checked.
        Assert.Equal(ClientAccountResult.Duplicate, (await Wmsc.signupAsync("newguest", hash("pass123"), "Again", "", "")).result);
        Assert.NotNull(await loginAsync("newguest", "pass123"));
    }

    [Fact]
    public async Task unifiedLinkNeedsTheRightPassword()
    {
        var session = await loginAsync();

        var bad = await Wmsc.unifiedAccountLinkAsync(ClientUnifiedAccountLinkMode.Link, session.sessionToken!, "central1", hash("wrong1"));
        Assert.Equal(ClientAccountResult.NotFoundOrBadPassword, bad.result);
        var good = await Wmsc.unifiedAccountLinkAsync(ClientUnifiedAccountLinkMode.Link, session.sessionToken!, "central1", hash("central1pw"));
        Assert.Equal((ClientAccountResult.Ok, "central1"), (good.result, good.unifiedId));
        // Once a unified account is linked, the session refuses another even in Create mode with a
        // new id.
        Assert.Equal(ClientAccountResult.AlreadyLinked, (await Wmsc.unifiedAccountLinkAsync(ClientUnifiedAccountLinkMode.Create, session.sessionToken!, "central2", hash("x1y2z3"))).result);
    }

    [Fact]
    public async Task anAccountWithoutPasswordSetsOneThenLogsIn()
    {
        // guest2 has no password yet, so any hash gets PasswordNotSet rather than a bad-password
        // result.
        Assert.Equal(ClientLoginResult.PasswordNotSet, await Wmsc.loginAsync("guest2", hash("any123"), ""));
        Assert.Equal(ClientPasswordSetResult.Ok, await Wmsc.passwordSetAsync("guest2", hash("mine123")));
        // A password can be set only once this way.
        Assert.Equal(ClientPasswordSetResult.AlreadySet, await Wmsc.passwordSetAsync("guest2", hash("other123")));
        Assert.Equal(ClientLoginResult.NotFoundOrBadPassword, await Wmsc.loginAsync("guest2", hash("any123"), ""));
        Assert.Equal("guest2", (await loginAsync("guest2", "mine123")).loginId);
    }

    [Fact]
    public async Task profileUpdateChecksTheCurrentPassword()
    {
        var token = (await loginAsync()).sessionToken!;

        var read = await Wmsc.profileGetAsync(token);
        Assert.Equal("Nguyen Van A", read!.Value.info!.name);

        var refused = await Wmsc.profileUpdateAsync(token, hash("wrong1"), "", "Renamed", "1", "", "", false, "");
        Assert.Equal(ClientProfileResult.BadPassword, refused!.Value.result);
        // The seventh argument is the new password hash; the check below shows the old password
        // stops working.
        var saved = await Wmsc.profileUpdateAsync(token, hash("abc123"), "", "Renamed", "1", "", hash("new123"), false, "");
        Assert.Equal(ClientProfileResult.Ok, saved!.Value.result);
        Assert.Equal("Renamed", (await Wmsc.profileGetAsync(token))!.Value.info!.name);
        Assert.Equal(ClientLoginResult.NotFoundOrBadPassword, await Wmsc.loginAsync("guest1", hash("abc123"), ""));
    }

    [Fact]
    public async Task noCounterGivesNoResponse()
    {
        Global.settings.counterUrl = "http://127.0.0.1:9";

        Assert.Null(await Wmsc.checkIdAsync("someone"));
        Assert.Null(await Wmsc.liveAsync("", "", "", 0, new(), ""));
        // Calls whose results are enums report DbError instead of null when the counter is
        // unreachable.
        Assert.Equal(ClientPauseResult.DbError, await Wmsc.pauseAsync("t", "s"));
        Assert.Equal(SessionEndResult.DbError, (await Wmsc.endSessionAsync("t", "s")).result);
    }
}
