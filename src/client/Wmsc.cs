/*
 * Sends each counter call as a POST of a JSON body with the seat's MAC added, and reads the reply
 * through a selector for each call. callAsync turns any failure into the caller's failure value: a
 * non-success status, a timeout, a network error, unreadable JSON or a missing property. Most
 * calls use a nullable result where null means no answer, and a few pass an explicit value such as
 * DbError. The nested classes are the shapes read from replies.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Kafe;
using Prirafen;
using TelneRen;
using TelneRen.Utils;
using wLibrary;

/// <summary>
/// counter 와의 통신. 호출마다 {counterUrl}/{호출} 로 JSON 을 보내고, 답이 없거나 읽지 못하면 "응답 없음" 값을 돌려준다.
/// </summary>
public static class Wmsc
{
    /// <summary>
    /// A call with no reply within 5 seconds throws inside callAsync and returns its failure value.
    /// </summary>
    static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// IncludeFields lets value-tuple fields, such as the sides in OrderLineRequest, be written and
    /// read. These options also apply to every reply property read by get.
    /// </summary>
    static readonly JsonSerializerOptions _json = new() { IncludeFields = true };

    // 좌석의 MAC 을 붙여 보내고 답을 읽는다. 무엇이든 실패하면 failed.
    static async Task<T> callAsync<T>(string call, object body, Func<JsonElement, T> read, T failed = default!)
    {
        // Everything below runs inside the try, so a reply property that GetProperty cannot find
        // also yields failed.
        try
        {
            // Each body is an anonymous object or record, which serializes to a JSON object that
            // can take the extra mac member. An empty new { } is sent as an object holding only
            // mac.
            var request = JsonSerializer.SerializeToNode(body, body.GetType(), _json)!.AsObject();
            request["mac"] = ClientInfo.mac;
            using var content = new StringContent(request.ToJsonString(), Encoding.UTF8, "application/json");
            // TrimEnd keeps a single slash: a counterUrl ending in / joined with live gives
            // .../live, not ...//live.
            using var response = await _http.PostAsync(Global.settings.counterUrl.TrimEnd('/') + "/" + call, content);
            if (!response.IsSuccessStatusCode)
            {
                logFailure(call, "status=" + (int)response.StatusCode);
                return failed;
            }
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return read(doc.RootElement);
        }
        catch (Exception e)
        {
            logFailure(call, e.GetType().Name + ": " + e.Message);
            return failed;
        }
    }

    static void logFailure(string call, string reason)
    {
        // Logs only when wCommon.isTimedout returns true for the key Wmsc plus the call name with
        // 60 000.
        if (wCommon.isTimedout("Wmsc" + call, 60_000)) wLogger.log($"[Wmsc] No response from the counter. (call={call}, {reason})");
    }

    /// <summary>
    /// Throws when the property is absent, which callAsync turns into its failure value. A JSON
    /// null still comes back as null despite the ! operator.
    /// </summary>
    static T get<T>(this JsonElement e, string name) => e.GetProperty(name).Deserialize<T>(_json)!;

    // ===== 계정 =====

    public static Task<ClientAccountResult?> checkIdAsync(string loginId)
        => callAsync<ClientAccountResult?>("checkId", new { loginId }, e => e.get<ClientAccountResult>("result"));

    // unified: 통합계정도 함께 만들었다
    public static Task<(ClientAccountResult? result, bool unified)> signupAsync(string loginId, string pwHash, string name, string phone, string email)
        => callAsync<(ClientAccountResult?, bool)>("signup", new { loginId, pwHash, name, phone, email },
            e => (e.get<ClientAccountResult>("result"), e.get<bool>("unified")), (null, false));

    public static Task<ClientAccountResult?> unifiedAccountCheckIdAsync(string loginId)
        => callAsync<ClientAccountResult?>("unifiedCheckId", new { loginId }, e => e.get<ClientAccountResult>("result"));

    /// <summary>
    /// On failure the result is null and unifiedId is empty.
    /// </summary>
    public static Task<(ClientAccountResult? result, string unifiedId)> unifiedAccountLinkAsync(ClientUnifiedAccountLinkMode mode, string token, string loginId, string pwHash)
        => callAsync<(ClientAccountResult?, string)>("unifiedLink", new { mode, token, loginId, pwHash },
            e => (e.get<ClientAccountResult>("result"), e.get<string>("unifiedId")), (null, ""));

    public static Task<ClientPasswordSetResult?> passwordSetAsync(string loginId, string pwHash)
        => callAsync<ClientPasswordSetResult?>("passwordSet", new { loginId, pwHash }, e => e.get<ClientPasswordSetResult>("result"));

    /// <summary>
    /// The outer null means no answer; info may still be null inside an answer.
    /// </summary>
    public static Task<(ClientProfileResult result, ProfileInfo? info)?> profileGetAsync(string token)
        => callAsync<(ClientProfileResult, ProfileInfo?)?>("profileGet", new { token },
            e => (e.get<ClientProfileResult>("result"), e.get<ProfileInfo?>("info")));

    // newPwHash 가 "" 면 비밀번호를 그대로 둔다
    public static Task<(ClientProfileResult result, ProfileInfo? info)?> profileUpdateAsync(string token, string curPwHash, string curLegacyHash,
        string name, string phone, string email, string newPwHash, bool withUnified, string unifiedPwHash)
        => callAsync<(ClientProfileResult, ProfileInfo?)?>("profileUpdate",
            new { token, curPwHash, curLegacyHash, name, phone, email, newPwHash, withUnified, unifiedPwHash },
            e => (e.get<ClientProfileResult>("result"), e.get<ProfileInfo?>("info")));

    public static Task<ClientLoginResult?> loginAsync(string loginId, string pwHash, string legacyHash)
        => callAsync<ClientLoginResult?>("login", new { loginId, pwHash, legacyHash }, e => e.get<ClientLoginResult>("result"));

    // ===== 좌석 상태 =====

    // 좌석의 상태를 알리고 매장 상태(Store JSON)와 counter 의 명령을 받는다.
    public static Task<(string store, SeatPowerCommand power, bool hardwareWanted)?> liveAsync(string machineName, string os,
        string version, long uptimeSec, List<uint> ipv4s, string hardware)
        => callAsync<(string, SeatPowerCommand, bool)?>("live", new { machineName, os, version, uptimeSec, ipv4s, hardware },
            e => (e.GetProperty("store").GetRawText(), e.get<SeatPowerCommand>("power"), e.get<bool>("hardwareWanted")));

    /// <summary>
    /// Returns null when the counter gives no answer.
    /// </summary>
    public static Task<string?> noticeAsync()
        => callAsync<string?>("notice", new { }, e => e.get<string>("text"));

    /// <summary>
    /// data is read from a base64 string, as System.Text.Json does for byte arrays.
    /// </summary>
    public static Task<byte[]?> wallpaperAsync()
        => callAsync<byte[]?>("wallpaper", new { }, e => e.get<byte[]>("data"));

    // 핀코드로 연 좌석을 알린다. counter 가 이 좌석의 세션을 연다.
    public static Task<ClientUnlockResult?> unlockOpenAsync()
        => callAsync<ClientUnlockResult?>("unlockOpen", new { }, e => e.get<ClientUnlockResult>("result"));

    /// <summary>
    /// The report bytes are parsed and embedded as a JSON tree instead of being sent as a base64
    /// string.
    /// </summary>
    public static Task<ClientHardwareResult?> reportHardwareAsync(byte[] json)
        => callAsync<ClientHardwareResult?>("hardware", new { report = JsonNode.Parse(json) }, e => e.get<ClientHardwareResult>("result"));

    // ===== 세션 =====

    public static Task<(SessionEndResult result, SettleInfo? settle)> endSessionAsync(string token, string sessionId)
        => callAsync<(SessionEndResult, SettleInfo?)>("endSession", new { token, sessionId },
            e => (e.get<SessionEndResult>("result"), e.get<SettleInfo?>("settle")), (SessionEndResult.DbError, null));

    // 연결이 없을 때 끝낸 세션을 알린다
    public static Task<SessionEndResult?> offlineEndAsync(string sessionId, long endedAtMs)
        => callAsync<SessionEndResult?>("offlineEnd", new { sessionId, endedAtMs }, e => e.get<SessionEndResult>("result"));

    /// <summary>
    /// A failed call returns DbError instead of null, so callers always have a result to show.
    /// </summary>
    public static Task<ClientPauseResult> pauseAsync(string token, string sessionId)
        => callAsync("pause", new { token, sessionId }, e => e.get<ClientPauseResult>("result"), ClientPauseResult.DbError);

    /// <summary>
    /// Builds a string key from the enum name; for example, DbError gives Pause_ResultDbError.
    /// </summary>
    public static string getPauseMessageKey(ClientPauseResult result) => "Pause_Result" + result;

    public static Task<(SeatMoveResult result, SeatMoveInfo? info)> seatMoveAsync(SeatMoveMode mode, string token, string sessionId)
        => callAsync<(SeatMoveResult, SeatMoveInfo?)>("seatMove", new { mode, token, sessionId },
            e => (e.get<SeatMoveResult>("result"), e.get<SeatMoveInfo?>("info")), (SeatMoveResult.DbError, null));

    /// <summary>
    /// Uses the same scheme, for example SeatMove_ResultDbError.
    /// </summary>
    public static string getSeatMoveMessageKey(SeatMoveResult result) => "SeatMove_Result" + result;

    /// <summary>
    /// On failure the result is null and both times are 0.
    /// </summary>
    public static Task<(ClientScreenLockResult? result, long lockMs, long autoEndMs)> screenLockAsync(string token, string sessionId, int autoEndMinutes)
        => callAsync<(ClientScreenLockResult?, long, long)>("screenLock", new { token, sessionId, autoEndMinutes },
            e => (e.get<ClientScreenLockResult>("result"), e.get<long>("lockMs"), e.get<long>("autoEndMs")), (null, 0, 0));

    public static Task<ClientScreenLockResult?> screenUnlockAsync(string token, string sessionId, long lockMs,
        ClientScreenLockMode mode, string pwHash, string legacyHash)
        => callAsync<ClientScreenLockResult?>("screenUnlock", new { token, sessionId, lockMs, mode, pwHash, legacyHash },
            e => e.get<ClientScreenLockResult>("result"));

    /// <summary>
    /// A null result, meaning no answer, maps to its own key instead of a result name.
    /// </summary>
    public static string getScreenLockMessageKey(ClientScreenLockResult? result)
        => result == null ? "ScreenLock_ErrorNoCounter" : "ScreenLock_Result" + result;

    // ===== 충전·상품 =====

    // 어느 모드든 이 세션의 신청 목록 전체를 돌려받는다.
    public static Task<(ChargeRequestResult result, List<ChargeRequestInfo> list)?> chargeRequestAsync(ChargeRequestMode mode,
        ChargeRequestKind kind, string token, string chargeId, long amount, PayMethod method, string comboId)
        => callAsync<(ChargeRequestResult, List<ChargeRequestInfo>)?>("chargeRequest", new { mode, kind, token, chargeId, amount, method, comboId },
            e => (e.get<ChargeRequestResult>("result"), e.get<List<ChargeRequestInfo>>("list")));

    public static Task<(ClientComboListResult result, ComboListInfo? list)?> comboListAsync(string token)
        => callAsync<(ClientComboListResult, ComboListInfo?)?>("comboList", new { token },
            e => (e.get<ClientComboListResult>("result"), e.get<ComboListInfo?>("info")));

    /// <summary>
    /// A missing info becomes an empty ProductListInfo, so callers always get lists.
    /// </summary>
    public static Task<(ClientProductListResult result, ProductListInfo info)?> productListAsync(string token)
        => callAsync<(ClientProductListResult, ProductListInfo)?>("productList", new { token },
            e => (e.get<ClientProductListResult>("result"), e.get<ProductListInfo?>("info") ?? new ProductListInfo()));

    /// <summary>
    /// Besides the order list, the reply carries the balances read from walletMain and walletBonus.
    /// </summary>
    public static Task<(ProductOrderResult result, List<ProductOrderInfo> list, long walletMain, long walletBonus)?> productOrderAsync(
        ProductOrderMode mode, string token, string orderId, PayMethod method, IEnumerable<OrderLineRequest> lines)
        => callAsync<(ProductOrderResult, List<ProductOrderInfo>, long, long)?>("productOrder", new { mode, token, orderId, method, lines = lines.ToList() },
            e => (e.get<ProductOrderResult>("result"), e.get<List<ProductOrderInfo>>("list"), e.get<long>("walletMain"), e.get<long>("walletBonus")));

    public static Task<byte[]?> productImageAsync(string token, string id, long revision)
        => callAsync<byte[]?>("productImage", new { token, id, revision }, e => e.get<byte[]?>("data"));

    // ===== 메시지 =====

    // beforeMs 보다 앞선 메시지 한 쪽. 0 이면 가장 최근 쪽
    public static Task<(MessageResult result, List<MessageInfo> list, bool hasMore, int unreadCount)?> messageListAsync(string token, long beforeMs)
        => callAsync<(MessageResult, List<MessageInfo>, bool, int)?>("messageList", new { token, beforeMs },
            e => (e.get<MessageResult>("result"), e.get<List<MessageInfo>>("list"), e.get<bool>("hasMore"), e.get<int>("unreadCount")));

    /// <summary>
    /// message is the stored copy that MessageWatcher.sendAsync appends to its list.
    /// </summary>
    public static Task<(MessageResult result, MessageInfo? message)?> messageSendAsync(string token, string text)
        => callAsync<(MessageResult, MessageInfo?)?>("messageSend", new { token, text },
            e => (e.get<MessageResult>("result"), e.get<MessageInfo?>("message")));

    public static Task<MessageResult?> messageReadAsync(string token)
        => callAsync<MessageResult?>("messageRead", new { token }, e => e.get<MessageResult>("result"));

    /// <summary>
    /// MessageTranslator.translateAsync passes straight through to this; null means no answer.
    /// </summary>
    public static Task<string?> translateAsync(string text, string target)
        => callAsync<string?>("translate", new { text, target }, e => e.get<string>("text"));

    // ===== 주고받는 값 =====

    public class ProfileInfo
    {
        public string name { get; set; } = "";
        public string phone { get; set; } = "";
        public string email { get; set; } = "";
    }

    public class SettleInfo
    {
        public long billedMinutes { get; set; }
        public long finalAmount { get; set; }
    }

    public class SeatMoveInfo
    {
        public long deadlineMs { get; set; }
        public int waitMinutes { get; set; }
    }

    public class ComboListInfo
    {
        public long walletMain { get; set; }
        public long walletBonus { get; set; }
        /// <summary>
        /// If a reply omits combos or tickets, they stay as the empty lists set here.
        /// </summary>
        public List<ComboItem> combos { get; set; } = new();
        public List<ComboTicketInfo> tickets { get; set; } = new();
    }

    public class ProductNameInfo
    {
        public string _id { get; set; } = "";
        public string name { get; set; } = "";
    }

    public class ProductListInfo
    {
        public List<ProductNameInfo> units { get; set; } = new();
        public List<ProductNameInfo> categories { get; set; } = new();
        public List<ProductInfo> products { get; set; } = new();
    }

    public class ProductInfo
    {
        public string productId { get; set; } = "";
        public string name { get; set; } = "";
        public string description { get; set; } = "";
        public string unitId { get; set; } = "";
        public long listPrice { get; set; }
        public long discount { get; set; }
        public long salePrice { get; set; }
        public bool hasImage { get; set; }
        public long imageRevision { get; set; }
        public List<string> categoryIds { get; set; } = new();
        public int orderableQty { get; set; }
        public List<OrderBlockRange> orderBlockRanges { get; set; } = new();
        public List<SideInfo> sides { get; set; } = new();
    }

    public class SideInfo
    {
        public string sideId { get; set; } = "";
        public string name { get; set; } = "";
        public string unitId { get; set; } = "";
        public long salePrice { get; set; }
        public bool hasImage { get; set; }
        public long imageRevision { get; set; }
        public int maxPerOrder { get; set; }
        public int orderableQty { get; set; }
    }

    /// <summary>
    /// Each side pairs an id with a count per unit. With IncludeFields the tuple is written as
    /// Item1 and Item2.
    /// </summary>
    public record OrderLineRequest(string productId, int quantity, List<(string sideId, int perUnit)> sides);

    public class OrderLineInfo
    {
        public string productId { get; set; } = "";
        public string name { get; set; } = "";
        public int quantity { get; set; }
        public string sidesText { get; set; } = "";
    }

    public class ProductOrderInfo
    {
        public string orderId { get; set; } = "";
        public ProductOrderState state { get; set; }
        public ProductOrderKind kind { get; set; }
        public ProductOrderCanceledBy canceledBy { get; set; }
        public long totalAmount { get; set; }
        public List<OrderLineInfo> lines { get; set; } = new();

        /// <summary>
        /// Pending and Preparing count as open.
        /// </summary>
        public bool isOpen() => state == ProductOrderState.Pending || state == ProductOrderState.Preparing;
        /// <summary>
        /// From the seat, only a pending seat order can be cancelled; orders of any other kind or
        /// state cannot.
        /// </summary>
        public bool canCancel() => state == ProductOrderState.Pending && kind == ProductOrderKind.SeatOrder;
        public bool isGift() => kind == ProductOrderKind.Gift;
        public bool isComboGift() => kind == ProductOrderKind.ComboGift;

        // "콜라 x2 외 1"
        public string getSummaryText()
        {
            if (lines.Count == 0) return "";
            string first = lines[0].name + " x" + lines[0].quantity;
            // Only the first line is named and the rest are counted. Example: lines Cola x2 and
            // Chips x1 pass Cola x2 and 1 to Order_SummaryMoreFormat.
            return lines.Count == 1 ? first : L.i.f("Order_SummaryMoreFormat", first, lines.Count - 1);
        }

        /// <summary>
        /// Writes one row per order line, such as · Cola x2 (ice), with the brackets only when
        /// sidesText is non-empty.
        /// </summary>
        public string getLinesText() => string.Join("\n", lines.Select(i =>
            "· " + i.name + " x" + i.quantity + (i.sidesText.Length > 0 ? " (" + i.sidesText + ")" : "")));

        public string getTotalText() => Money.format(totalAmount) + " ₫";

        /// <summary>
        /// The key is OrderState_ plus the enum name, for example OrderState_Pending.
        /// </summary>
        public string getStateName() => L.i["OrderState_" + state];
    }

    public class MessageInfo
    {
        public string messageId { get; set; } = "";
        public string text { get; set; } = "";
        public long sentAtMs { get; set; }
        public bool fromCounter { get; set; }

        public bool isFromCounter() => fromCounter;
    }
}
