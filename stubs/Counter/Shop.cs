// Stand-in for the shop's counter server: the shop's state and what each call does to it. Callers hold the lock.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Kafe;
using Prirafen;
using TelneRen.Utils;

namespace Counter;

public class Seed
{
    public JsonObject store { get; set; } = new();
    public string notice { get; set; } = "";
    public string image { get; set; } = "";
    public List<Seat> seats { get; set; } = new();
    public List<Member> members { get; set; } = new();
    public List<Member> unified { get; set; } = new();
    public List<JsonObject> units { get; set; } = new();
    public List<JsonObject> categories { get; set; } = new();
    public List<Product> products { get; set; } = new();
    public List<Combo> combos { get; set; } = new();
}

public class Seat
{
    public string _id { get; set; } = "";
    public string mac { get; set; } = "";
    public int seatNumber { get; set; }
    public string seatName { get; set; } = "";
    public long hourlyRate { get; set; }
    public long minimumCharge { get; set; }
    public int seatBlock { get; set; }
    public string reserveLoginId { get; set; } = "";
    public long reserveUntilMs { get; set; }
    [JsonIgnore] public Session? session;
    [JsonIgnore] public SeatPowerCommand power;
    [JsonIgnore] public JsonElement? hardware;
    [JsonIgnore] public string sensors = "";
    [JsonIgnore] public long sensorsUntilMs;  // the seat sends its sensors with each live call until then
}

public class Member
{
    public string loginId { get; set; } = "";
    public string pwHash { get; set; } = "";
    public string legacyHash { get; set; } = "";
    public bool mustSetPassword { get; set; }
    public string name { get; set; } = "";
    public string phone { get; set; } = "";
    public string email { get; set; } = "";
    public long walletMain { get; set; }
    public long walletBonus { get; set; }
    public string unifiedId { get; set; } = "";
    public List<ComboTicketInfo> tickets { get; set; } = new();
}

public class Side
{
    public string sideId { get; set; } = "";
    public string name { get; set; } = "";
    public string unitId { get; set; } = "";
    public long salePrice { get; set; }
    public bool hasImage { get; set; }
    public long imageRevision { get; set; }
    public int maxPerOrder { get; set; }
    public int stock { get; set; }
    public int orderableQty => stock;
}

public class Product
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
    public int stock { get; set; }
    public int orderableQty => stock;
    public List<JsonObject> orderBlockRanges { get; set; } = new();
    public List<Side> sides { get; set; } = new();
}

public class Combo
{
    public string comboId { get; set; } = "";
    public string name { get; set; } = "";
    public long price { get; set; }
    public int minutes { get; set; }
    public bool isBlocked { get; set; }
    public List<JsonObject> bundle { get; set; } = new();
}

public class OrderLine
{
    public string productId { get; set; } = "";
    public string name { get; set; } = "";
    public int quantity { get; set; }
    public string sidesText { get; set; } = "";
    [JsonIgnore] public List<(Side side, int count)> sides = new();
}

public class Order
{
    public string orderId { get; set; } = "";
    public ProductOrderState state { get; set; }
    public ProductOrderKind kind { get; set; }
    public ProductOrderCanceledBy canceledBy { get; set; }
    public long totalAmount { get; set; }
    public List<OrderLine> lines { get; set; } = new();
    [JsonIgnore] public PayMethod method;
}

public class Message
{
    public string messageId { get; set; } = "";
    public string text { get; set; } = "";
    public long sentAtMs { get; set; }
    public bool fromCounter { get; set; }
    public bool read { get; set; }
}

public class Session : SessionLiveInfo
{
    [JsonIgnore] public Member? member;
    [JsonIgnore] public List<ChargeRequestInfo> charges = new();
    [JsonIgnore] public List<Order> orders = new();
    [JsonIgnore] public List<Message> messages = new();
    [JsonIgnore] public ComboTicketInfo? ticket;  // the combo that runs
}

public class Shop
{
    const int _messagePage = 20, _messageMax = 500, _openChargeMax = 3;
    const long _endSlackMs = 5_000;

    readonly Seed _seed;
    readonly List<Session> _sessions = new();
    readonly HashSet<string> _walletBuys = new();  // wallet purchases are no requests; their ids answer AlreadyDone
    long _lastMs;
    int _nextId;

    // A small built-in word table for the translate call: target language -> word -> translation
    static readonly Dictionary<string, Dictionary<string, string>> _words = new()
    {
        ["en"] = new() { ["xin"] = "hello", ["chào"] = "there", ["cảm"] = "thank", ["ơn"] = "you", ["nước"] = "water", ["máy"] = "machine" },
        ["vi"] = new() { ["hello"] = "xin chào", ["thanks"] = "cảm ơn", ["water"] = "nước", ["machine"] = "máy", ["please"] = "vui lòng" },
    };

    public Shop(string seedJson)
    {
        _seed = JsonSerializer.Deserialize<Seed>(seedJson)!;
    }

    // server time, never twice the same millisecond so that ordering by time is stable
    long now() => _lastMs = Math.Max(_lastMs + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    string newId() => (now() / 1000).ToString("x8") + (++_nextId).ToString("x16");
    int storeInt(string name) => (int?)_seed.store[name] ?? 0;

    // The seat that sends this MAC; an unknown MAC takes the first seat with none.
    Seat? seatOf(string mac)
    {
        if (mac.Length == 0) return null;
        var seat = _seed.seats.FirstOrDefault(i => i.mac == mac) ?? _seed.seats.FirstOrDefault(i => i.mac.Length == 0);
        if (seat != null) seat.mac = mac;
        return seat;
    }

    Seat? seatNumbered(int number) => _seed.seats.FirstOrDefault(i => i.seatNumber == number);
    Session? byToken(string token) => _sessions.FirstOrDefault(i => token.Length > 0 && i.sessionToken == token);
    Member? member(string loginId) => _seed.members.FirstOrDefault(i => i.loginId == loginId);
    static bool matches(Member m, string pwHash, string legacyHash)
        => (m.pwHash.Length > 0 && m.pwHash == pwHash) || (m.legacyHash.Length > 0 && m.legacyHash == legacyHash);

    // ===== accounts =====

    ClientAccountResult idResult(string loginId)
        => loginId.Length is < 4 or > 20 ? ClientAccountResult.InvalidInput
            : member(loginId) != null ? ClientAccountResult.Duplicate : ClientAccountResult.Ok;

    public object checkId(Req r) => new { result = idResult(r.loginId) };

    public object signup(Req r)
    {
        var result = idResult(r.loginId);
        if (result == ClientAccountResult.Ok && (r.pwHash.Length != 64 || r.name.Length == 0)) result = ClientAccountResult.InvalidInput;
        // the unified account comes with the member when no unified account has that id
        bool unified = result == ClientAccountResult.Ok && _seed.unified.All(i => i.loginId != r.loginId);
        if (unified) _seed.unified.Add(new Member { loginId = r.loginId, pwHash = r.pwHash });
        if (result == ClientAccountResult.Ok)
            _seed.members.Add(new Member { loginId = r.loginId, pwHash = r.pwHash, name = r.name, phone = r.phone, email = r.email, unifiedId = unified ? r.loginId : "" });
        return new { result, unified };
    }

    public object unifiedCheckId(Req r) => new
    {
        result = _seed.unified.Any(i => i.loginId == r.loginId) ? ClientAccountResult.Duplicate : ClientAccountResult.Ok
    };

    public object unifiedLink(Req r)
    {
        var s = byToken(r.token);
        var m = s?.member;
        var central = _seed.unified.FirstOrDefault(i => i.loginId == r.loginId);
        var result = m == null ? ClientAccountResult.Forbidden
            : m.unifiedId.Length > 0 ? ClientAccountResult.AlreadyLinked
            : (ClientUnifiedAccountLinkMode)r.mode == ClientUnifiedAccountLinkMode.Create
                ? (central != null ? ClientAccountResult.Duplicate : ClientAccountResult.Ok)
                : (central != null && central.pwHash == r.pwHash ? ClientAccountResult.Ok : ClientAccountResult.NotFoundOrBadPassword);
        if (result != ClientAccountResult.Ok) return new { result, unifiedId = "" };
        if (central == null) _seed.unified.Add(new Member { loginId = r.loginId, pwHash = r.pwHash });
        s!.unifiedId = m!.unifiedId = r.loginId;
        return new { result, unifiedId = r.loginId };
    }

    public object passwordSet(Req r)
    {
        var m = member(r.loginId);
        var result = m == null ? ClientPasswordSetResult.NotFound
            : !m.mustSetPassword ? ClientPasswordSetResult.AlreadySet : ClientPasswordSetResult.Ok;
        if (result == ClientPasswordSetResult.Ok)
        {
            m!.pwHash = r.pwHash;
            m.mustSetPassword = false;
        }
        return new { result };
    }

    public object profileGet(Req r)
    {
        var m = byToken(r.token)?.member;
        return m == null ? new { result = ClientProfileResult.Forbidden, info = (object?)null }
            : new { result = ClientProfileResult.Ok, info = (object?)new { m.name, m.phone, m.email } };
    }

    public object profileUpdate(Req r)
    {
        var m = byToken(r.token)?.member;
        var central = m == null ? null : _seed.unified.FirstOrDefault(i => i.loginId == m.unifiedId);
        var result = m == null ? ClientProfileResult.Forbidden
            : _seed.store["canEditMemberInfoBySelf"]?.GetValue<bool>() != true ? ClientProfileResult.NotAllowed
            : !matches(m, r.curPwHash, r.curLegacyHash) ? ClientProfileResult.BadPassword
            : r.withUnified && central == null ? ClientProfileResult.UnifiedUnreachable
            : r.withUnified && central!.pwHash != r.unifiedPwHash ? ClientProfileResult.UnifiedBadPassword
            : r.name.Length == 0 ? ClientProfileResult.InvalidInput
            : ClientProfileResult.Ok;
        if (result != ClientProfileResult.Ok) return new { result, info = (object?)null };
        (m!.name, m.phone, m.email) = (r.name, r.phone, r.email);
        if (r.newPwHash.Length > 0)
        {
            m.pwHash = r.newPwHash;
            m.legacyHash = "";
            if (r.withUnified) central!.pwHash = r.newPwHash;
        }
        return profileGet(r);
    }

    // ===== login and the seat's state =====

    public object login(Req r)
    {
        var m = member(r.loginId);
        var seat = seatOf(r.mac);
        if (m == null || (!m.mustSetPassword && !matches(m, r.pwHash, r.legacyHash))) return new { result = ClientLoginResult.NotFoundOrBadPassword };
        if (m.mustSetPassword) return new { result = ClientLoginResult.PasswordNotSet };
        if (seat == null) return new { result = ClientLoginResult.SeatNotFound };
        if (seat.session != null && seat.session.member != m) return new { result = ClientLoginResult.SeatInUse };

        // A paused session, or one moving seat, goes on here; else a new one opens.
        var session = _sessions.FirstOrDefault(i => i.member == m);
        if (session != null)
        {
            if (session.state == SessionState.Pending) resume(session);
            _seed.seats.First(i => i.session == session).session = null;
            place(session, seat);
        }
        else open(seat, m);
        return new { result = ClientLoginResult.Ok };
    }

    Session open(Seat seat, Member? m)
    {
        var session = new Session
        {
            _id = newId(),
            sessionToken = Guid.NewGuid().ToString("N"),
            loginId = m?.loginId ?? "",
            name = m?.name ?? "",
            unifiedId = m?.unifiedId ?? "",
            isStaff = m == null,
            member = m,
            segmentStartMs = now(),
            hourlyRate = m == null ? 0 : seat.hourlyRate,
            minimumCharge = m == null ? 0 : seat.minimumCharge,
            seatMoveWaitMinutes = storeInt("seatMoveWaitMinutes"),
        };
        _sessions.Add(session);
        place(session, seat);
        return session;
    }

    static void place(Session session, Seat seat)
    {
        seat.session = session;
        session.seatNumber = seat.seatNumber;
        session.seatName = seat.seatName;
    }

    // Bill the time before the wait, then start a new segment.
    void settleSegment(Session s, long untilMs)
    {
        s.settledMinuteVnd = Billing.minuteVndAt(s.settledMinuteVnd, s.segmentStartMs, s.hourlyRate, s.comboSwitchMs, s.switchRate, untilMs);
        s.settledMinutes += Billing.fullMinutes(s.segmentStartMs, untilMs);
        s.segmentStartMs = now();
    }

    void resume(Session s)
    {
        settleSegment(s, s.pendingSinceMs);
        s.state = SessionState.Active;
        s.pendingReason = PendingReason.None;
        s.pendingSinceMs = 0;
    }

    // What the counter does with time on its own, before each call: screen-lock ends, money used up past the
    // charge wait, pauses and seat moves past their deadlines, combos past their end.
    public void tick()
    {
        long nowMs = now();
        foreach (var s in _sessions.ToList())
        {
            bool pending = s.state == SessionState.Pending;
            long balance = (s.member?.walletMain ?? 0) + (s.member?.walletBonus ?? 0) + s.chargedVnd;
            long endMs = Billing.exhaustMsWithSwitch(s.segmentStartMs, s.settledMinuteVnd, s.hourlyRate, s.comboSwitchMs, s.switchRate, balance);
            if (s.autoEndMs > 0 && nowMs >= s.autoEndMs) end(s, s.autoEndMs);
            else if (Billing.billingNowMs(nowMs, pending, s.pendingSinceMs) >= endMs
                && nowMs - _endSlackMs >= Billing.chargeWaitDeadlineMs(endMs, storeInt("chargeWaitMinutes"))) end(s, endMs);
            else if (pending && s.pendingReason == PendingReason.Paused && nowMs >= Billing.seatMoveDeadlineMs(s.pendingSinceMs, s.pauseMinutes))
                end(s, nowMs);
            else if (pending && s.pendingReason == PendingReason.SeatMove && s.seatMoveWaitMinutes > 0
                && nowMs >= Billing.seatMoveDeadlineMs(s.pendingSinceMs, s.seatMoveWaitMinutes)) resume(s);
            else if (!pending && s.ticket != null && nowMs < s.comboSwitchMs) s.ticket.leftMinutes = (int)((s.comboSwitchMs - nowMs + 59_999) / 60_000);
            else if (!pending && s.ticket != null)
            {
                settleSegment(s, nowMs);  // the time past the combo's end at the seat's rate
                s.member!.tickets.Remove(s.ticket);
                (s.hourlyRate, s.switchRate, s.comboSwitchMs, s.ticket) = (s.switchRate, 0, 0, null);
                (s.comboName, s.comboType, s.comboDurationMinutes) = ("", 0, 0);
            }
        }
    }

    public object live(Req r)
    {
        var seat = seatOf(r.mac);
        var store = (JsonObject)_seed.store.DeepClone();
        long nowMs = now();
        store["serverNowMs"] = nowMs;
        store["clientMe"] = seat == null ? null : JsonSerializer.SerializeToNode(seat);
        var s = seat?.session;
        if (s?.member != null) (s.walletMain, s.walletBonus) = (s.member.walletMain, s.member.walletBonus);
        store["session"] = s == null ? null : JsonSerializer.SerializeToNode(s);
        var power = seat?.power ?? SeatPowerCommand.None;
        if (seat != null) seat.power = SeatPowerCommand.None;  // a command is given once
        if (seat != null && r.hardware.Length > 0) seat.sensors = r.hardware;
        return new { store, power, hardwareWanted = nowMs < (seat?.sensorsUntilMs ?? 0) };
    }

    public object notice(Req r) => new { text = _seed.notice };

    public object wallpaper(Req r) => new { data = _seed.store["hasWallpaper"]?.GetValue<bool>() == true ? _seed.image : null };

    // The seat was opened with the shop's unlock password: the session left on it ends, and a staff session opens.
    public object unlockOpen(Req r)
    {
        var seat = seatOf(r.mac);
        if (seat == null) return new { result = ClientUnlockResult.NotFound };
        if (seat.session != null) end(seat.session, now());
        open(seat, null);
        return new { result = ClientUnlockResult.Ok };
    }

    public object hardware(Req r)
    {
        var seat = seatOf(r.mac);
        bool valid = seat != null && r.report is { ValueKind: JsonValueKind.Object } report && report.TryGetProperty("schema", out _);
        if (valid) seat!.hardware = r.report;
        return new { result = valid ? ClientHardwareResult.Ok : ClientHardwareResult.Invalid };
    }

    // ===== the session =====

    // Settle the used amount from the wallet, bonus first, and free the seat.
    object end(Session s, long atMs)
    {
        long billingMs = Billing.billingNowMs(atMs, s.state == SessionState.Pending, s.pendingSinceMs);
        long minuteVnd = Billing.minuteVndAt(s.settledMinuteVnd, s.segmentStartMs, s.hourlyRate, s.comboSwitchMs, s.switchRate, billingMs);
        long cost = Billing.cost(minuteVnd, s.minimumCharge);
        long due = Math.Max(0, cost - s.chargedVnd);
        if (s.member != null)
        {
            long fromBonus = Math.Min(s.member.walletBonus, due);
            s.member.walletBonus -= fromBonus;
            s.member.walletMain -= due - fromBonus;
        }
        _sessions.Remove(s);
        foreach (var seat in _seed.seats.Where(i => i.session == s)) seat.session = null;
        return new
        {
            result = SessionEndResult.Ok,
            settle = new { billedMinutes = s.settledMinutes + Billing.fullMinutes(s.segmentStartMs, billingMs), finalAmount = cost }
        };
    }

    public object endSession(Req r)
    {
        var s = byToken(r.token);
        return s == null || s._id != r.sessionId ? new { result = SessionEndResult.NotFound, settle = (object?)null } : end(s, now());
    }

    public object offlineEnd(Req r)
    {
        var s = _sessions.FirstOrDefault(i => i._id == r.sessionId);
        if (s == null) return new { result = SessionEndResult.NotFound };
        end(s, Math.Min(r.endedAtMs, now()));
        return new { result = SessionEndResult.Ok };
    }

    Session? own(Req r) => byToken(r.token) is { } s && s._id == r.sessionId ? s : null;

    void wait(Session s, int reason)
    {
        s.state = SessionState.Pending;
        s.pendingReason = reason;
        s.pendingSinceMs = now();
    }

    public object pause(Req r)
    {
        var s = own(r);
        int minutes = storeInt("clientPauseMinutes");
        var result = s == null ? ClientPauseResult.NotFound
            : s.isStaff ? ClientPauseResult.Forbidden
            : minutes <= 0 ? ClientPauseResult.NotAllowed
            : s.state == SessionState.Pending ? ClientPauseResult.AlreadyPending
            : ClientPauseResult.Ok;
        if (result == ClientPauseResult.Ok)
        {
            wait(s!, PendingReason.Paused);
            s!.pauseMinutes = minutes;
        }
        return new { result };
    }

    // Guest: the session waits to be logged in at another seat. Cancel: it goes on here.
    public object seatMove(Req r)
    {
        var s = own(r);
        if (s == null) return new { result = SeatMoveResult.NotFound, info = (object?)null };
        if ((SeatMoveMode)r.mode == SeatMoveMode.Cancel)
        {
            if (s.pendingReason != PendingReason.SeatMove) return new { result = SeatMoveResult.NotPending, info = (object?)null };
            resume(s);
            return new { result = SeatMoveResult.Ok, info = (object?)null };
        }
        if (_seed.store["canMoveSeatBySelf"]?.GetValue<bool>() != true) return new { result = SeatMoveResult.NotAllowed, info = (object?)null };
        if (s.comboName.Length > 0) return new { result = SeatMoveResult.HasCombo, info = (object?)null };
        wait(s, PendingReason.SeatMove);
        s.seatMoveWaitMinutes = storeInt("seatMoveWaitMinutes");
        return new
        {
            result = SeatMoveResult.Ok,
            info = (object?)new { deadlineMs = Billing.seatMoveDeadlineMs(s.pendingSinceMs, s.seatMoveWaitMinutes), waitMinutes = s.seatMoveWaitMinutes }
        };
    }

    public object screenLock(Req r)
    {
        var s = own(r);
        var result = s == null ? ClientScreenLockResult.NotFound
            : _seed.store["canScreenLockBySelf"]?.GetValue<bool>() != true ? ClientScreenLockResult.NotAllowed
            : ClientScreenLockResult.Ok;
        if (result != ClientScreenLockResult.Ok) return new { result, lockMs = 0L, autoEndMs = 0L };
        s!.screenLockMs = now();
        s.autoEndMs = r.autoEndMinutes > 0 ? s.screenLockMs + r.autoEndMinutes * 60_000L : 0;
        return new { result, lockMs = s.screenLockMs, s.autoEndMs };
    }

    // The staff key was checked on the seat; a guest password is checked here.
    public object screenUnlock(Req r)
    {
        var s = own(r);
        var result = s == null ? ClientScreenLockResult.NotFound
            : (ClientScreenLockMode)r.mode == ClientScreenLockMode.UnlockPassword && (s.member == null || !matches(s.member, r.pwHash, r.legacyHash))
                ? ClientScreenLockResult.BadPassword
            : ClientScreenLockResult.Ok;
        if (result == ClientScreenLockResult.Ok && s!.screenLockMs == r.lockMs) (s.screenLockMs, s.autoEndMs) = (0, 0);
        return new { result };
    }

    // ===== charges and combos =====

    public object chargeRequest(Req r)
    {
        var s = byToken(r.token);
        if (s?.member == null) return new { result = ChargeRequestResult.Forbidden, list = new List<ChargeRequestInfo>() };
        return new { result = chargeCall(s, r), list = s.charges };
    }

    ChargeRequestResult chargeCall(Session s, Req r)
    {
        var mode = (ChargeRequestMode)r.mode;
        var known = s.charges.FirstOrDefault(i => i.chargeId == r.chargeId);
        if (mode == ChargeRequestMode.List) return ChargeRequestResult.Ok;
        if (mode == ChargeRequestMode.Cancel)
        {
            if (known == null) return ChargeRequestResult.InvalidRequest;
            if (known.state != ChargeRequestState.Pending) return ChargeRequestResult.NotCancelable;
            known.state = ChargeRequestState.Canceled;
            return ChargeRequestResult.Ok;
        }
        if (known != null || _walletBuys.Contains(r.chargeId)) return ChargeRequestResult.AlreadyDone;

        var kind = (ChargeRequestKind)r.kind;
        var method = (PayMethod)r.method;
        var combo = _seed.combos.FirstOrDefault(i => i.comboId == r.comboId);
        if (kind == ChargeRequestKind.Charge && (r.amount <= 0 || method == PayMethod.Wallet)) return ChargeRequestResult.InvalidRequest;
        if (kind == ChargeRequestKind.Combo && (combo == null || combo.isBlocked)) return ChargeRequestResult.NotSellable;
        if (kind == ChargeRequestKind.Combo && s.member!.tickets.Any(i => i.comboId == combo!.comboId)) return ChargeRequestResult.AlreadyOwned;
        if (kind == ChargeRequestKind.Combo && s.comboName.Length > 0) return ChargeRequestResult.NoRoomWhileInUse;

        var charge = new ChargeRequestInfo
        {
            chargeId = r.chargeId, kind = kind, method = method, requestedAtMs = now(),
            amount = combo?.price ?? r.amount, comboId = combo?.comboId ?? "", comboName = combo?.name ?? "",
        };
        if (method == PayMethod.Wallet)
        {
            if (s.member!.walletMain < charge.amount) return ChargeRequestResult.Insufficient;
            s.member.walletMain -= charge.amount;
            _walletBuys.Add(charge.chargeId);
            give(s, charge);
            return ChargeRequestResult.Ok;
        }
        if (s.charges.Count(i => i.state is ChargeRequestState.Pending or ChargeRequestState.Approving) >= _openChargeMax)
            return ChargeRequestResult.TooMany;
        s.charges.Add(charge);
        return ChargeRequestResult.Ok;
    }

    // An approved top-up goes to the wallet; an approved combo becomes the member's ticket, and runs when none does.
    void give(Session s, ChargeRequestInfo charge)
    {
        charge.state = ChargeRequestState.Approved;
        if (charge.kind == ChargeRequestKind.Charge)
        {
            s.member!.walletMain += charge.amount;
            return;
        }
        var ticket = new ComboTicketInfo { comboId = charge.comboId, name = charge.comboName, leftMinutes = _seed.combos.First(i => i.comboId == charge.comboId).minutes };
        s.member!.tickets.Add(ticket);
        if (s.comboName.Length > 0) return;

        // The seat's rate stops for the combo's minutes and comes back at comboSwitchMs.
        settleSegment(s, Billing.billingNowMs(now(), s.state == SessionState.Pending, s.pendingSinceMs));
        s.ticket = ticket;
        (s.comboName, s.comboType, s.comboDurationMinutes) = (ticket.name, (int)ComboType.Duration, ticket.leftMinutes);
        (s.switchRate, s.hourlyRate) = (s.hourlyRate, 0);
        s.comboSwitchMs = s.segmentStartMs + ticket.leftMinutes * 60_000L;
    }

    public object comboList(Req r)
    {
        var m = byToken(r.token)?.member;
        if (m == null) return new { result = ClientComboListResult.Forbidden, info = (object?)null };
        return new { result = ClientComboListResult.Ok, info = (object?)new { m.walletMain, m.walletBonus, _seed.combos, m.tickets } };
    }

    // ===== products =====

    public object productList(Req r)
    {
        if (byToken(r.token) == null) return new { result = ClientProductListResult.Forbidden, info = (object?)null };
        return new { result = ClientProductListResult.Ok, info = (object?)new { _seed.units, _seed.categories, _seed.products } };
    }

    public object productOrder(Req r)
    {
        var s = byToken(r.token);
        if (s == null) return new { result = ProductOrderResult.Forbidden, list = new List<Order>(), walletMain = 0L, walletBonus = 0L };
        var result = orderCall(s, r);
        if (result == ProductOrderResult.Ok && (ProductOrderMode)r.mode != ProductOrderMode.List) s.productOrderStamp++;
        return new { result, list = s.orders, walletMain = s.member?.walletMain ?? 0, walletBonus = s.member?.walletBonus ?? 0 };
    }

    ProductOrderResult orderCall(Session s, Req r)
    {
        var mode = (ProductOrderMode)r.mode;
        var known = s.orders.FirstOrDefault(i => i.orderId == r.orderId);
        if (mode == ProductOrderMode.List) return ProductOrderResult.Ok;
        if (mode == ProductOrderMode.Cancel)
        {
            if (known == null) return ProductOrderResult.InvalidRequest;
            if (known.state != ProductOrderState.Pending) return ProductOrderResult.NotCancelable;
            cancel(s, known, ProductOrderCanceledBy.Customer);
            return ProductOrderResult.Ok;
        }
        if (known != null) return ProductOrderResult.Ok;
        if (r.lines.Count == 0 || r.lines.Any(i => i.quantity <= 0)) return ProductOrderResult.EmptyOrder;

        var order = new Order { orderId = r.orderId, kind = ProductOrderKind.SeatOrder, method = (PayMethod)r.method };
        foreach (var line in r.lines)
        {
            var product = _seed.products.FirstOrDefault(i => i.productId == line.productId);
            if (product == null || product.stock < line.quantity) return ProductOrderResult.NotSellable;
            var picked = new OrderLine { productId = product.productId, name = product.name, quantity = line.quantity };
            foreach (var pick in line.sides)
            {
                var side = product.sides.FirstOrDefault(i => i.sideId == pick.Item1);
                if (side == null || side.stock < pick.Item2 * line.quantity) return ProductOrderResult.NotSellable;
                picked.sides.Add((side, pick.Item2 * line.quantity));
            }
            picked.sidesText = string.Join(", ", picked.sides.Select(i => i.side.name + " x" + i.count));
            order.totalAmount += product.salePrice * line.quantity + picked.sides.Sum(i => i.side.salePrice * i.count);
            order.lines.Add(picked);
        }
        if (order.method == PayMethod.Wallet && (s.member == null || s.member.walletMain < order.totalAmount)) return ProductOrderResult.InvalidRequest;

        // take the stock, and the money when paid from the wallet
        foreach (var line in order.lines)
        {
            _seed.products.First(i => i.productId == line.productId).stock -= line.quantity;
            foreach (var (side, count) in line.sides) side.stock -= count;
        }
        if (order.method == PayMethod.Wallet) s.member!.walletMain -= order.totalAmount;
        s.orders.Add(order);
        return ProductOrderResult.Ok;
    }

    void cancel(Session s, Order order, ProductOrderCanceledBy by)
    {
        order.state = ProductOrderState.Canceled;
        order.canceledBy = by;
        foreach (var line in order.lines)
        {
            _seed.products.First(i => i.productId == line.productId).stock += line.quantity;
            foreach (var (side, count) in line.sides) side.stock += count;
        }
        if (order.method == PayMethod.Wallet && s.member != null) s.member.walletMain += order.totalAmount;
    }

    public object productImage(Req r)
    {
        bool known = _seed.products.Any(p => (p.productId == r.id && p.hasImage) || p.sides.Any(i => i.sideId == r.id && i.hasImage));
        return new { data = known && byToken(r.token) != null ? _seed.image : null };
    }

    // ===== messages =====

    // A page of the session's conversation, oldest first, before beforeMs (0: the latest page).
    public object messageList(Req r)
    {
        var s = byToken(r.token);
        if (s == null) return new { result = MessageResult.Forbidden, list = new List<Message>(), hasMore = false, unreadCount = 0 };
        var older = s.messages.Where(i => r.beforeMs <= 0 || i.sentAtMs < r.beforeMs).ToList();
        return new
        {
            result = MessageResult.Ok,
            list = older.TakeLast(_messagePage).ToList(),
            hasMore = older.Count > _messagePage,
            unreadCount = s.messages.Count(i => i.fromCounter && !i.read),
        };
    }

    public object messageSend(Req r)
    {
        var s = byToken(r.token);
        var text = r.text.Trim();
        var result = s == null ? MessageResult.Forbidden
            : text.Length == 0 ? MessageResult.EmptyText
            : text.Length > _messageMax ? MessageResult.TooLong
            : MessageResult.Ok;
        if (result != MessageResult.Ok) return new { result, message = (object?)null };
        var message = new Message { messageId = newId(), text = text, sentAtMs = now() };
        s!.messages.Add(message);
        return new { result, message = (object?)message };
    }

    public object messageRead(Req r)
    {
        var s = byToken(r.token);
        if (s == null) return new { result = MessageResult.Forbidden };
        foreach (var m in s.messages.Where(i => i.fromCounter)) m.read = true;
        return new { result = MessageResult.Ok };
    }

    // Word by word from the table; a text with no known word comes back as it was.
    public object translate(Req r)
    {
        if (!_words.TryGetValue(r.target, out var words)) return new { text = r.text };
        return new { text = string.Join(" ", r.text.Split(' ').Select(w => words.GetValueOrDefault(w.ToLowerInvariant(), w))) };
    }

    // ===== the counter staff =====

    public object staffCharge(Req r)
    {
        var s = _sessions.FirstOrDefault(i => i.charges.Any(c => c.chargeId == r.chargeId));
        var charge = s?.charges.First(i => i.chargeId == r.chargeId);
        if (charge == null || charge.state is not (ChargeRequestState.Pending or ChargeRequestState.Approving)) return new { ok = false };
        if (r.approve) give(s!, charge);
        else charge.state = ChargeRequestState.Rejected;
        return new { ok = true };
    }

    public object staffOrder(Req r)
    {
        var s = _sessions.FirstOrDefault(i => i.orders.Any(o => o.orderId == r.orderId));
        var order = s?.orders.First(i => i.orderId == r.orderId);
        if (order == null || order.state == ProductOrderState.Canceled) return new { ok = false };
        if ((ProductOrderState)r.state == ProductOrderState.Canceled) cancel(s!, order, ProductOrderCanceledBy.Counter);
        else order.state = (ProductOrderState)r.state;
        s!.productOrderStamp++;
        return new { ok = true };
    }

    public object staffMessage(Req r)
    {
        var s = seatNumbered(r.seat)?.session;
        if (s == null || r.text.Trim().Length == 0) return new { ok = false };
        s.messages.Add(new Message { messageId = newId(), text = r.text.Trim(), sentAtMs = now(), fromCounter = true });
        s.messageStamp++;
        return new { ok = true };
    }

    public object staffPower(Req r)
    {
        var seat = seatNumbered(r.seat);
        if (seat == null) return new { ok = false };
        seat.power = (SeatPowerCommand)r.command;
        return new { ok = true };
    }

    // Open a session on a seat for a member, or a staff session when no member is named.
    public object staffOpen(Req r)
    {
        var seat = seatNumbered(r.seat);
        var m = member(r.loginId);
        if (seat == null || seat.session != null || (r.loginId.Length > 0 && m == null)) return new { ok = false };
        open(seat, m);
        return new { ok = true };
    }

    public object staffEnd(Req r)
    {
        var s = seatNumbered(r.seat)?.session;
        if (s == null) return new { ok = false };
        end(s, now());
        return new { ok = true };
    }

    // The seat's last hardware report and live sensors; the seat sends its sensors for the next minute.
    public object staffHardware(Req r)
    {
        var seat = seatNumbered(r.seat);
        if (seat == null) return new { ok = false };
        seat.sensorsUntilMs = now() + 60_000;
        return new { ok = true, report = seat.hardware, seat.sensors };
    }
}
