// Stand-in for the shop's counter server: one shop in memory, seeded from seed.json. Each seat call is a POST of JSON
// to /{call}; the counter staff's part is played through the /staff/... routes. No database, no staff UI.
// Start: dotnet run --project stubs/Counter -- --urls http://127.0.0.1:5080
using System.Text.Json;

namespace Counter;

public static class CounterServer
{
    public static void Main(string[] args) => create(args).Run();

    public static WebApplication create(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = null;
            o.SerializerOptions.IncludeFields = true;
        });
        var app = builder.Build();
        var shop = new Shop(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));

        var calls = new Dictionary<string, Func<Req, object>>
        {
            ["checkId"] = shop.checkId,
            ["signup"] = shop.signup,
            ["unifiedCheckId"] = shop.unifiedCheckId,
            ["unifiedLink"] = shop.unifiedLink,
            ["passwordSet"] = shop.passwordSet,
            ["profileGet"] = shop.profileGet,
            ["profileUpdate"] = shop.profileUpdate,
            ["login"] = shop.login,
            ["live"] = shop.live,
            ["notice"] = shop.notice,
            ["wallpaper"] = shop.wallpaper,
            ["unlockOpen"] = shop.unlockOpen,
            ["hardware"] = shop.hardware,
            ["endSession"] = shop.endSession,
            ["offlineEnd"] = shop.offlineEnd,
            ["pause"] = shop.pause,
            ["seatMove"] = shop.seatMove,
            ["screenLock"] = shop.screenLock,
            ["screenUnlock"] = shop.screenUnlock,
            ["chargeRequest"] = shop.chargeRequest,
            ["comboList"] = shop.comboList,
            ["productList"] = shop.productList,
            ["productOrder"] = shop.productOrder,
            ["productImage"] = shop.productImage,
            ["messageList"] = shop.messageList,
            ["messageSend"] = shop.messageSend,
            ["messageRead"] = shop.messageRead,
            ["translate"] = shop.translate,
            ["staff/charge"] = shop.staffCharge,
            ["staff/order"] = shop.staffOrder,
            ["staff/message"] = shop.staffMessage,
            ["staff/power"] = shop.staffPower,
            ["staff/open"] = shop.staffOpen,
            ["staff/end"] = shop.staffEnd,
            ["staff/hardware"] = shop.staffHardware,
        };
        foreach (var (name, call) in calls)
            app.MapPost("/" + name, (Req req) =>
            {
                lock (shop)
                {
                    shop.tick();
                    return Results.Json(call(req));
                }
            });
        return app;
    }
}

// Every field any call sends; each call reads its own.
public class Req
{
    public string mac { get; set; } = "";
    public string loginId { get; set; } = "";
    public string pwHash { get; set; } = "";
    public string legacyHash { get; set; } = "";
    public string name { get; set; } = "";
    public string phone { get; set; } = "";
    public string email { get; set; } = "";
    public string token { get; set; } = "";
    public string sessionId { get; set; } = "";
    public int mode { get; set; }
    public int kind { get; set; }
    public string chargeId { get; set; } = "";
    public long amount { get; set; }
    public int method { get; set; }
    public string comboId { get; set; } = "";
    public string orderId { get; set; } = "";
    public List<Line> lines { get; set; } = new();
    public string text { get; set; } = "";
    public string target { get; set; } = "";
    public long beforeMs { get; set; }
    public string id { get; set; } = "";
    public long revision { get; set; }
    public long lockMs { get; set; }
    public int autoEndMinutes { get; set; }
    public string curPwHash { get; set; } = "";
    public string curLegacyHash { get; set; } = "";
    public string newPwHash { get; set; } = "";
    public bool withUnified { get; set; }
    public string unifiedPwHash { get; set; } = "";
    public long endedAtMs { get; set; }
    public JsonElement? report { get; set; }
    public string hardware { get; set; } = "";
    // staff
    public int seat { get; set; }
    public bool approve { get; set; }
    public int state { get; set; }
    public int command { get; set; }
}

public class Line
{
    public string productId { get; set; } = "";
    public int quantity { get; set; }
    public List<SidePick> sides { get; set; } = new();
}

// The seat sends (sideId, perUnit) tuples, which JSON carries as Item1 and Item2
public class SidePick
{
    public string Item1 { get; set; } = "";
    public int Item2 { get; set; }
}
