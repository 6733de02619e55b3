using Kafe;
using TelneRen.Utils;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using wLibrary;

namespace TelneRen.Models;

/// <summary>
/// 프로세스 전역 상태 (PC방 규칙).
/// </summary>
#pragma warning disable CS8618
public class Store
{
    // 마지막으로 받은 매장 상태
    public static Store? current;

    // 손님이 핀코드로 연 이용 세션. 서버 응답에 섞지 않고 로컬로만 둔다.
    public static SessionLiveInfo? unlockLocal;

    // 로컬 세션이 등장한 직후의 응답이 돌아올 때까지는 응답의 옛 세션이 섞이지 않게 막는다.
    private static volatile bool _foldOnNextResponse;

    public string _id { get; set; } = "";
    public string name { get; set; } = "";

    public bool showNotice { get; set; }
    public long noticeRevision { get; set; }

    // 손님 PC 화면에 까는 배경화면
    public bool hasWallpaper { get; set; }
    public long wallpaperRevision { get; set; }
    public string wallpaperHash { get; set; } = "";
    public long wallpaperSize { get; set; }
    public byte wallpaperFit { get; set; }  // 0=화면 채우기(자르기) 1=화면에 맞추기(여백)

    // 클라이언트가 설정에서 고른 기본 언어. 빈 문자열이면 설정한 언어가 없는 것.
    public string clientDefaultLanguage { get; set; } = "";

    // 손님이 핀코드로 잠금을 해제할 때 쓰는 키
    public string clientUnlockKey { get; set; } = "";

    // 서버에서만 확정되는 상점 시간대(IANA ID). 서버 시각을 UTC로 읽어 이 시간대로 그리는 데 쓴다.
    // 빈 문자열이면 시간대 기능이 꺼진 것이라 클라이언트는 단말 시간 그대로 쓴다.
    public string serverTimeZoneId { get; set; } = "";

    // 서버 현재 시각. 클라이언트는 이 값으로 시계를 맞춘다.
    public long serverNowMs { get; set; }

    public Client? clientMe { get; set; }
    public SessionLiveInfo? session { get; set; }

    // 세션을 닫을 때까지 기다릴 시간 (clientSessionControl.chargeWaitMinutes).
    public int chargeWaitMinutes { get; set; }

    // 본인이 자기 회원 정보(이름/비번/연락)를 고칠 수 있는지 (clientSessionControl.canEditMemberInfoBySelf)
    public bool canEditMemberInfoBySelf { get; set; }

    // 본인이 자기 좌석을 옮길 수 있는지 (clientSessionControl.canMoveSeatBySelf)
    public bool canMoveSeatBySelf { get; set; }

    // 이용 일시정지 유예 시간(분) (clientSessionControl.pauseMinutes)
    public int clientPauseMinutes { get; set; }

    // 본인이 자기 좌석을 잠글 수 있는지 (clientSessionControl.canScreenLockBySelf)
    public bool canScreenLockBySelf { get; set; }

    // 이용 종료 전 경고를 내는 분 단위 계단
    public int[]? clientEndWarnMinutes { get; set; }
    public int[] getClientEndWarnMinutes() => EndWarn.normalize(clientEndWarnMinutes);

    // 그 경고를 읽어 줄 계단
    public int[]? clientEndVoiceMinutes { get; set; }
    public int[] getClientEndVoiceMinutes() => EndWarn.normalize(clientEndVoiceMinutes);

    // 이용 종료 후 자동으로 끄기까지의 분
    public int clientAutoOffMinutes { get; set; }

    // 이 매장 충전 단위표. 비우면 기본값
    public long[]? chargeUnits { get; set; }
    public IReadOnlyList<long> getChargeUnits() => chargeUnits ?? Money.defaultUnits;

    // 1회 결제 상한 (원, clientSessionControl.maxChargeMoney)
    public long clientMaxCharge { get; set; }
    public long getClientMaxCharge() => clientMaxCharge > 0 ? clientMaxCharge : 20000000;

    // 충전에 쓸 결제수단 코드
    public int[]? clientPayMethods { get; set; }
    public PayMethod[] getClientPayMethods() =>
        PayMethods.normalizeClient(clientPayMethods, PayMethods.clientOptions);

    public static bool isConnected;

    public static event Action<Store>? changed;

    /// <summary>
    /// 현재 활성 세션. 서버 세션이 있고 닫힌 것으로 표시되지 않았으면 그것을, 아니면 로컬로 해제한 세션을 돌려준다.
    /// </summary>
    public static SessionLiveInfo? getLiveSession()
    {
        var serverSession = current?.session;
        if (serverSession is not null && serverSession._id != closedSessionId) return serverSession;

        return unlockLocal;
    }

    public static void setUnlockLocal(SessionLiveInfo session)
    {
        unlockLocal = session;
        _foldOnNextResponse = true;
        Application.Current?.Dispatcher.BeginInvoke(() => sessionChanged?.Invoke(getLiveSession()));
    }

    public static void clearUnlockLocal()
    {
        _foldOnNextResponse = false;
        if (unlockLocal is null) return;

        unlockLocal = null;
        Application.Current?.Dispatcher.BeginInvoke(() => sessionChanged?.Invoke(getLiveSession()));
    }

    // 활성 세션이 등장/변경/해제될 때 발동
    public static event Action<SessionLiveInfo?>? sessionChanged;

    // 닫힌 세션 id. 서버 세션의 id가 이것과 같으면 활성 세션으로 보지 않는다.
    public static string closedSessionId = "";

    /// <summary>
    /// 서버가 보낸 매장 상태 JSON을 현재 상태로 반영한다.
    /// </summary>
    public static void @set(string json)
    {
        try
        {
            var s = JsonSerializer.Deserialize<Store>(json);
            if (s == null) return;

            // 서버 시각과 시간대에 시계를 맞춘다.
            ServerClock.sync(s.serverNowMs, s.serverTimeZoneId);

            var previousLiveId = getLiveSession()?._id ?? "";

            var firstReceive = current is null;
            current = s;
            var sessionId = s.session?._id ?? "";

            // 처음 받은 상태에 재시작 전부터 열려 있던 직원 세션이 있으면 닫는다.
            var session = s.session;
            if (firstReceive && session is not null && session.isStaff && !string.IsNullOrEmpty(session._id))
            {
                closedSessionId = session._id;
                wLogger.log($"[Session] A staff session was left open from before this restart. Ending it. (sessionId={session._id}, seat={session.seatNumber})");
                _ = endLeftStaffAsync(session._id, session.sessionToken ?? "");
            }

            // 로컬 해제 직후 첫 응답에 남아 있는 서버 세션은 종료된 것으로 본다.
            if (_foldOnNextResponse && unlockLocal is not null)
            {
                _foldOnNextResponse = false;
                if (sessionId.Length > 0 && sessionId != closedSessionId)
                {
                    closedSessionId = sessionId;
                    wLogger.log($"[Unlock] Treated the session left on this seat as ended. (sessionId={sessionId})");
                }
            }

            // 닫힌 것과 다른 서버 세션이 오면 닫힌 세션 표시를 지운다.
            if (sessionId.Length > 0 && sessionId != closedSessionId) closedSessionId = "";

            // 살아 있는 서버 세션이 있으면 로컬 해제를 버린다.
            if (s.session is not null && sessionId != closedSessionId)
            {
                unlockLocal = null;
            }

            // 상태를 반영한 뒤 감시자들에게 알린다.
            UnlockWatcher.onLive();
            StoreLanguage.onLive(s);
            UnlockKey.onLive(s);
            ProductOrderWatcher.onLive(getLiveSession());
            MessageWatcher.onLive(getLiveSession());
            OfflineEnd.onLive(s.session);

            var live = getLiveSession();
            var currentLiveId = live?._id ?? "";
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                changed?.Invoke(s);

                // 서버 세션뿐 아니라 로컬 해제로 생긴 손님 세션의 등장/변경/해제에도 알린다.
                if (previousLiveId != currentLiveId) sessionChanged?.Invoke(live);
            });
        }
        catch (Exception e)
        {
            wLogger.log(e, "[Store] Failed to parse store json.");
        }
    }

    /// <summary>
    /// 로컬에서 세션을 닫았음을 알린다. 이 id의 서버 세션은 더 이상 활성으로 보지 않는다.
    /// </summary>
    public static void markSessionClosed(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return;

        closedSessionId = sessionId;
        Application.Current?.Dispatcher.BeginInvoke(() => sessionChanged?.Invoke(null));
    }

    // 재시작 전부터 남아 있던 직원 세션을 서버에 종료 요청한다.
    private static async Task endLeftStaffAsync(string sessionId, string sessionToken)
    {
        try
        {
            var r = await Wmsc.endSessionAsync(sessionToken, sessionId);
            if (r.result == SessionEndResult.Ok) wLogger.log($"[Session] Ended a staff session left open from before this restart. (sessionId={sessionId})");
            else wLogger.log($"[Session] Failed to end a staff session left open from before this restart. The counter will close it after the grace period. (sessionId={sessionId}, result={r.result})");
        }
        catch (Exception e)
        {
            wLogger.log(e, $"[Session] Failed to end a staff session left open from before this restart. (sessionId={sessionId})");
        }
    }

    public static event Action<string>? noticeChanged;
    public static event Action<bool>? connectionChanged;

    public static string noticeText = "";
    public static long noticeTextRevision = -1;

    // 받은 공지 텍스트와 현재 공지 리비전을 기록한다.
    public static void applyNotice(string text)
    {
        noticeTextRevision = current?.noticeRevision ?? -1;
        setNotice(text);
    }

    public static void setNotice(string text)
    {
        noticeText = text;
        Application.Current?.Dispatcher.BeginInvoke(() => noticeChanged?.Invoke(text));
    }

    public static void setConnected(bool value)
    {
        if (isConnected == value) return;
        isConnected = value;
        Application.Current?.Dispatcher.BeginInvoke(() => connectionChanged?.Invoke(value));
    }
}

// 단말 정보
public class Client
{
    public string _id { get; set; } = "";
    public int seatNumber { get; set; }
    public string seatName { get; set; } = "";
    public int seatBlock { get; set; }
    public Kafe.SeatBlock getSeatBlock() => (Kafe.SeatBlock)seatBlock;
    public string reserveLoginId { get; set; } = "";  // 예약된 회원 로그인 아이디
    public long reserveUntilMs { get; set; }  // 예약 종료 시각
    // 회원 예약 중인지 (예약 상태이고 예약한 회원이 있음)
    public bool isMemberReserved() => getSeatBlock() == Kafe.SeatBlock.Reserved && !string.IsNullOrEmpty(reserveLoginId);

    // 단체 예약 인원. teamTotal=0이면 단체 예약 아님
    public string teamName { get; set; } = "";
    public string teamLoginId { get; set; } = "";
    public int teamTotal { get; set; }
    public int teamArrived { get; set; }

    // 도착한 인원의 로그인 아이디
    public string teamArrivedLoginId { get; set; } = "";

    // 단체 예약 종료 시각
    public long teamUntilMs { get; set; }
    // 단체 예약 중인지 (예약 상태이고 인원이 있음)
    public bool isTeamReserved() => getSeatBlock() == Kafe.SeatBlock.Reserved && teamTotal > 0;
}
#pragma warning restore CS8618
