using Counter;
using Microsoft.AspNetCore.Builder;
using TelneRen.Models;
using TelneRen.Utils;
using Xunit;

namespace TelneRen.Tests;

// Test helper: a fresh counter stand-in on 127.0.0.1 for each test, and the seat's calls as the app makes them.
[CollectionDefinition("counter", DisableParallelization = true)]
public class CounterCollection { }

/// <summary>
/// Parallel runs are off because the tests share static state: Global.settings and Store.
/// </summary>
[Collection("counter")]
public abstract class CounterTest : IAsyncLifetime
{
    WebApplication? _app;
    protected string url = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port; the real address is known only after StartAsync.
        _app = CounterServer.create(new[] { "--urls", "http://127.0.0.1:0" });
        await _app.StartAsync();
        url = _app.Urls.First();
        // Reset for every test, since some tests point counterUrl elsewhere.
        Global.settings.counterUrl = url;
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();

    // One turn of the app's live loop: the answer goes into Store.
    protected static async Task<(string store, Kafe.SeatPowerCommand power, bool hardwareWanted)> liveAsync()
    {
        var live = await Wmsc.liveAsync(ClientInfo.machineName, ClientInfo.osVersion, ClientInfo.version, ClientInfo.elapsedSec,
            Ip.getCandidateIpv4s(), "");
        Assert.NotNull(live);
        // Set connected before storing the answer, in the same order as the app.
        Store.setConnected(true);
        Store.set(live.Value.store);
        return live.Value;
    }

    // Logs in on this seat and returns the session the live state then carries.
    protected static async Task<Kafe.SessionLiveInfo> loginAsync(string loginId = "guest1", string password = "abc123")
    {
        // Login sends both the current hash and the legacy hash of the same password.
        var result = await Wmsc.loginAsync(loginId, Kafe.ClientAccountCredential.hash(password), Kafe.ClientAccountCredential.legacyHash(password));
        Assert.Equal(Kafe.ClientLoginResult.Ok, result);
        await liveAsync();
        return Store.getLiveSession()!;
    }

    // The counter staff's part
    protected async Task staffAsync(string route, object body)
    {
        using var http = new HttpClient();
        var response = await http.PostAsync(url + "/staff/" + route, new StringContent(System.Text.Json.JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json"));
        Assert.Contains("\"ok\":true", await response.Content.ReadAsStringAsync());
    }
}
