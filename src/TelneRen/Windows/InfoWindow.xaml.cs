/*
 * Shows the in-session status window for a seat: used and remaining time, balances, combo and seat
 * rate, connection state, and buttons for charging, ordering, seat moves, pausing, screen lock,
 * messages and profile changes. A one-second DispatcherTimer, Store and ScreenLock events and
 * several watchers all feed the same refresh path. That path recomputes a SessionView from the
 * live session and the server clock, then decides whether to wait for a charge, warn the guest or
 * end the session. Every exit goes through goToLogin or switchTo, which tear down dialogs, the
 * lock window and the timer, then open the next window before closing this one. The flags
 * _isEnding, _isGone and _allowClose are only ever set to true, so each instance handles exactly
 * one exit.
 */
using Kafe;
using TelneRen.Controls;
using TelneRen.Models;
using TelneRen.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using wLibrary;
using static Wmsc;

namespace TelneRen.Windows;

public partial class InfoWindow : Window
{
    /// <summary>
    /// Shared with dialogs, and changed in place: adoptToken replaces its sessionToken, the unified
    /// link sets unifiedId, and a profile edit sets name.
    /// </summary>
    private readonly ClientAccount _account;
    /// <summary>
    /// Drives tick once a second; it is stopped in the Closed handler and in closeSessionUi.
    /// </summary>
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// Read from the live session at construction and refreshed in tick when session.isStaff
    /// changes. Staff mode hides the balance and action rows and never shows the lock screen.
    /// </summary>
    private bool _isStaff;
    /// <summary>
    /// Set by endBySelf or endAsync so that a second end, the pause exit, seat-move prompts and
    /// screen locking are all skipped once an end has begun.
    /// </summary>
    private bool _isEnding;
    /// <summary>
    /// Set by goToLogin or switchTo so that only one successor window is ever opened, even when
    /// several events arrive in the same moment.
    /// </summary>
    private bool _isGone;
    /// <summary>
    /// Lets the Closing handler pass; until it is set, user-initiated closes are cancelled unless
    /// the app is shutting down.
    /// </summary>
    private bool _allowClose;

    // 창을 연 시각의 서버 시각 — 이보다 앞서 걸린 일시 정지는 옛 상태로 보고 이 창을 닫지 않는다.
    private readonly long _openedServerMs;
    /// <summary>
    /// Tolerance for clock skew. For example, with the window opened at server time 100000, a pause
    /// pending since 96000 (before 97000) is ignored, while one since 98000 sends the guest to
    /// login.
    /// </summary>
    private const long _stalePauseSlackMs = 3000L;

    /// <summary>
    /// True while the balance is exhausted and the session waits for a charge. Only
    /// updateChargeWait changes it, and while it is true the move, pause and lock buttons are
    /// disabled.
    /// </summary>
    private bool _isChargeWaiting;
    /// <summary>
    /// Raw charge-wait deadline from SessionCalc; tick treats the session as exhausted only when
    /// this is positive.
    /// </summary>
    private long _chargeWaitDeadlineMs;
    /// <summary>
    /// Deadline shown to the guest and read live by ChargeWindow through a lambda. long.MaxValue
    /// means the deadline has passed but a request is held, so the "approving" text is shown
    /// instead of a countdown.
    /// </summary>
    private long _chargeWaitShownDeadlineMs;

    // 화면 잠금 창. 잠금 동안 이 창은 숨겨 두었다가 잠금이 풀리면 InfoWindow를 새로 열지 않고 다시 보여 준다.
    private ScreenLockWindow? _lockWindow;

    /// <summary>
    /// Id of the session this window serves. It starts empty when there is no live session and can
    /// be adopted later by isOtherSession.
    /// </summary>
    private string _sessionId = "";
    /// <summary>
    /// Previous remaining minutes, used to detect threshold crossings; long.MaxValue means no
    /// baseline has been taken yet.
    /// </summary>
    private long _lastRemainMinutes = long.MaxValue;
    /// <summary>
    /// The XAML foreground, kept so the remaining-time text can return to it after the red
    /// charge-wait brush.
    /// </summary>
    private readonly Brush _remainBrush;

    /// <summary>
    /// Suppresses onLanguageChanged while fillLanguages sets the selection in code, so filling the
    /// list does not reload the language.
    /// </summary>
    private bool _isLoadingLanguages;
    private const string voiceFallbackCode = "en-us";

    /// <summary>
    /// Red brush shared by all instances for the charge-wait countdown.
    /// </summary>
    private static readonly Brush _chargeWaitBrush = new SolidColorBrush(Color.FromRgb(224, 82, 82));

    public InfoWindow(ClientAccount account)
    {
        InitializeComponent();
        versionText.Text = Global.versionText;
        _account = account;
        accountRun.Text = account.loginId;
        _remainBrush = remainTimeText.Foreground;

        // Without a live session this falls back to a non-staff view with an empty id, and the
        // first server session seen is later adopted by isOtherSession.
        _isStaff = Store.getLiveSession()?.isStaff ?? false;
        _sessionId = Store.getLiveSession()?._id ?? "";
        // Captured before any handler is attached, so leaveIfPaused always has a baseline when it
        // compares pause times.
        _openedServerMs = ServerClock.nowMs();
        applyStaffMode();
        updateUnifiedBanner();
        updateSeat();
        fillLanguages();

        Store.changed += onStoreChanged;
        Store.sessionChanged += onSessionChanged;
        ScreenLock.changed += onScreenLockChanged;

        // The watchers are started only for guests, but the handlers below are attached in every
        // case; updateMessageBadge and onMessageArrived ignore staff sessions themselves.
        if (!_isStaff)
        {
            ChargeRequestWatcher.begin(account.sessionToken);
        }

        ChargeRequestWatcher.resolved += onChargeResolved;

        if (!_isStaff)
        {
            ProductOrderWatcher.begin(account.sessionToken);
        }

        ProductOrderWatcher.stateChanged += onProductOrderChanged;

        if (!_isStaff)
        {
            MessageWatcher.begin(account.sessionToken);
        }

        MessageWatcher.arrived += onMessageArrived;
        MessageWatcher.changed += onMessageChanged;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => tick();
        _timer.Start();

        // Every handler attached above is removed here. They are attached through the type rather
        // than this instance, so a closed window would otherwise keep receiving events.
        Closed += (_, _) =>
        {
            Store.changed -= onStoreChanged;
            Store.sessionChanged -= onSessionChanged;
            ChargeRequestWatcher.resolved -= onChargeResolved;
            ProductOrderWatcher.stateChanged -= onProductOrderChanged;
            MessageWatcher.arrived -= onMessageArrived;
            MessageWatcher.changed -= onMessageChanged;
            ScreenLock.changed -= onScreenLockChanged;
            _timer.Stop();
        }; Loaded += (_, _) => applyKeyLock();
        // Key lock is reapplied on every activation, choosing the login-style lock while a lock
        // window exists and the session lock otherwise.
        Activated += (_, _) => applyKeyLock();

        Closing += (_, e) =>
        {
            // goToLogin and switchTo set _allowClose right before Close, so only those paths and
            // app shutdown can close this window.
            if (!_allowClose && !Global.isShuttingDown)
            {
                e.Cancel = true;
            }
        };

        // Runs one refresh as soon as the window loads, so the tiles are filled before the first
        // timer tick a second later.
        Loaded += (_, _) => tick();
        // May create the lock window and call Hide before this window has been shown; the Loaded
        // handler below repeats the hide once loading finishes.
        syncScreenLock();

        // 생성하면서 잠금 창을 띄웠으면, 로드된 뒤 이 창을 다시 숨기고 잠금 창을 앞으로 올린다.
        Loaded += (_, _) =>
        {
            if (_lockWindow == null)
            {
                return;
            }

            Hide();
            _lockWindow.Activate();
        };
    }

    private void fillLanguages()
    {
        List<LanguageItem> items = L.getList();

        // With no languages there is nothing to choose, so the selector is collapsed and the flag
        // is never raised.
        if (items.Count == 0)
        {
            languageBox.Visibility = Visibility.Collapsed;
            return;
        }

        _isLoadingLanguages = true;
        languageBox.ItemsSource = items;
        languageBox.SelectedValue = L.i.code;
        _isLoadingLanguages = false;
    }

    // 고른 언어를 불러오고 화면을 바로 다시 그린다.
    private void onLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoadingLanguages)
        {
            return;
        }

        if (languageBox.SelectedValue is not string code)
        {
            return;
        }

        // tick is called right away because it fetches most labels from L.i, so they redraw
        // without waiting a second.
        L.i.load(code);
        tick();
    }

    private void onStoreChanged(Store store)
    {
        // The pause check comes first, and once it has left for login none of the later refresh
        // calls touch this closing window.
        if (leaveIfPaused())
        {
            return;
        }

        // The latest session is handed to ScreenLock before syncScreenLock reads
        // ScreenLock.isLocked.
        ScreenLock.onStoreChanged(Store.getLiveSession());
        syncScreenLock();
        updateSeat();
        updateMoveSeatButton();   // 관리자가 허용 여부를 바꿨을 수 있어 다시 그린다
        updateLockScreenButton();
        updatePauseButton();
        updateChangeInfoButton();
        openSeatMoveWindowIfPending();
    }

    // 세션이 일시 정지됐으면 로그인 화면으로 간다. 창을 열기 전에 걸린 정지는 무시한다.
    private bool leaveIfPaused()
    {
        // Once an end or window switch has begun, this returns false so goToLogin is not triggered
        // a second time.
        if (_isEnding || _isGone)
        {
            return false;
        }

        Kafe.SessionLiveInfo? session = Store.getLiveSession();

        if (!SessionCalc.isPaused(session))
        {
            return false;
        }

        // A pause that began more than the slack before this window opened is treated as an old
        // state left over from before the session resumed.
        if (session!.pendingSinceMs < _openedServerMs - _stalePauseSlackMs)
        {
            return false;
        }

        wLogger.log("[Pause] The session is paused. Going to the login screen. (sessionId=" + session._id + ")");
        goToLogin();
        return true;
    }

    private void onSessionChanged(Kafe.SessionLiveInfo session)
    {
        if (_isEnding)
        {
            return;
        }

        // A null session means the seat has no session any more, so the guest is sent to login.
        if (session == null)
        {
            goToLogin();
            return;
        }

        // Another session on the same seat reopens the use screen for it; the same session is
        // handled by the regular refresh.
        if (isOtherSession(session))
        {
            switchTo(session);
        }
    }

    // 같은 좌석의 다른 이용 세션인지 본다.
    // 복구 세션("local-unlock")으로 열렸으면 처음 받은 서버 세션 Id를 이 창의 세션으로 삼는다.
    private bool isOtherSession(Kafe.SessionLiveInfo session)
    {
        string id = session._id ?? "";

        // An empty id and the recovery id are never treated as a different session.
        if (id.Length == 0 || id == UnlockOpen.sessionId)
        {
            return false;
        }

        // For example, a window opened with the recovery id that first sees server id "s1" takes
        // "s1" as its own id and returns false; a later "s2" then returns true.
        if (_sessionId.Length == 0 || _sessionId == UnlockOpen.sessionId)
        {
            _sessionId = id;
            return false;
        }

        return id != _sessionId;
    }

    private void updateSeat()
    {
        Client? me = Store.current?.clientMe;

        if (me == null)
        {
            return;
        }

        seatText.Text = buildSeatLabel(me.seatNumber, me.seatName);
    }

    /// <summary>좌석 이름이 있으면 &quot;이름 001&quot;, 없으면 &quot;001&quot;.</summary>
    public static string buildSeatLabel(int number, string name)
    {
        string num = number.ToString("D3");
        return string.IsNullOrEmpty(name) ? num : name + " " + num;
    }

    private void tick()
    {
        Kafe.SessionLiveInfo? session = Store.getLiveSession();

        // Without a live session nothing is updated, including the end check, until a session
        // arrives or onSessionChanged leaves.
        if (session == null)
        {
            return;
        }

        // Another session is not drawn here; onSessionChanged is responsible for switching to it.
        if (isOtherSession(session))
        {
            return;
        }

        adoptToken(session);

        // A staff flag that flips mid-session rebuilds the layout and the unified banner.
        if (session.isStaff != _isStaff)
        {
            _isStaff = session.isStaff;
            applyStaffMode();
            updateUnifiedBanner();
        }

        long now = ServerClock.nowMs();

        SessionView view = SessionCalc.calculate(session, now);

        long deadlineMs = SessionCalc.getChargeWaitDeadlineMs(session, view, Store.current?.chargeWaitMinutes ?? 0);
        // Exhaustion is only checked when a charge-wait deadline exists; with a deadline of 0 the
        // session never enters charge wait.
        bool exhausted = deadlineMs > 0L && SessionCalc.isExhausted(view, session, now);
        // 보류 중이거나 승인 대기 중인 신청이 있으면 마감이 지나도 승인 대기로 보인다.
        bool holding = exhausted && (session.chargeWaitHeld || ChargeRequestWatcher.hasApproving);

        _chargeWaitDeadlineMs = deadlineMs;
        // For example, with deadline 500000, now 510000 and a held request, the shown deadline
        // becomes long.MaxValue and the tile reads "approving"; without the hold it stays 500000
        // and counts down to 0:00.
        _chargeWaitShownDeadlineMs = (holding && now >= deadlineMs) ? long.MaxValue : deadlineMs;

        // Called before updateRemainTile, because the tile reads _isChargeWaiting to choose
        // between the countdown and the remaining time.
        updateChargeWait(session, exhausted);

        usedTimeText.Text = formatDuration(view.usedMinutes);
        updateRemainTile(view, now);
        usedAmountText.Text = Money.format(view.usedAmount);
        leftMainText.Text = Money.format(view.leftMain) + " ₫";
        leftBonusText.Text = Money.format(view.leftBonus) + " ₫";
        minimumChargeText.Visibility = view.isMinimumCharge ? Visibility.Visible : Visibility.Collapsed;

        if (view.isMinimumCharge)
        {
            minimumChargeText.Text = L.i.f("Info_MinimumChargeFormat", view.freeMinutes);
        }

        updateComboBanner(view, session);
        updateSeatRate(session);
        syncScreenLock();

        long autoEndMs = ScreenLock.getAutoEndMs(session);
        // The lock window gets the same view and auto-end time, so both screens show identical
        // numbers.
        _lockWindow?.update(view, session, now, autoEndMs);

        long sinceSync = ServerClock.sinceLastSyncMs();
        updateConnection(sinceSync);

        // Ending-soon warnings are skipped during the charge wait, which has its own toast and
        // countdown.
        if (!_isChargeWaiting)
        {
            checkEndingSoon(view, session);
        }

        // Ending here makes no server end request; endBySelf only marks the session closed
        // locally.
        if (SessionCalc.shouldEnd(view, session, now, sinceSync, deadlineMs, holding, autoEndMs))
        {
            if (autoEndMs > 0L && now >= autoEndMs)
            {
                wLogger.log("[ScreenLock] The scheduled end time came while locked. Ending. (sessionId=" + session._id + ")");
            }

            endBySelf(session);
        }
    }

    private void updateRemainTile(SessionView view, long nowMs)
    {
        if (_isChargeWaiting)
        {
            remainLabelText.Text = L.i["Info_ChargeWaitLabel"];
            remainTimeText.Foreground = _chargeWaitBrush;
            remainUnitText.Visibility = Visibility.Collapsed;

            if (_chargeWaitShownDeadlineMs == long.MaxValue)
            {
                remainTimeText.FontSize = 13;
                remainTimeText.Text = L.i["Charge_SessionWaitApproving"];
            }
            else
            {
                // Rounds up to whole seconds. For example, 61500 ms left gives (61500 + 999) /
                // 1000 = 62 seconds, shown as "1:02"; a passed deadline shows 0:00.
                long remainSec = Math.Max(0L, (_chargeWaitShownDeadlineMs - nowMs + 999L) / 1000L);
                remainTimeText.FontSize = 20;
                remainTimeText.Text = remainSec / 60L + ":" + (remainSec % 60L).ToString("D2");
            }

            return;
        }

        remainLabelText.Text = L.i["Info_RemainTime"];
        remainTimeText.Foreground = _remainBrush;
        remainTimeText.FontSize = 20;

        // long.MaxValue is the unlimited marker; it shows the free text and hides the unit.
        bool isUnlimited = view.remainMinutesFloor == long.MaxValue;
        remainTimeText.Text = isUnlimited ? L.i["Info_Free"] : formatDuration(view.remainMinutesFloor);
        remainUnitText.Visibility = isUnlimited ? Visibility.Collapsed : Visibility.Visible;
    }

    private void updateChargeWait(Kafe.SessionLiveInfo session, bool isWaiting)
    {
        // Only transitions act, so the toast, log and charge window appear once per entry into the
        // wait and once per exit.
        if (isWaiting == _isChargeWaiting)
        {
            return;
        }

        _isChargeWaiting = isWaiting;

        if (isWaiting)
        {
            // Rounded up to whole minutes; for example, 90000 ms left becomes 1.5 and is shown as
            // 2 minutes.
            int minutes = (int)Math.Ceiling(Math.Max(0L, _chargeWaitDeadlineMs - ServerClock.nowMs()) / 60000.0);
            wLogger.log($"[Session] The balance ran out. Waiting for a charge. (sessionId={session._id}, minutes={minutes})");
            Toast.show(L.i.f("Info_ToastChargeWaitFormat", minutes), true, null);

            // The lambda lets the charge window read the shown deadline live, including the switch
            // to long.MaxValue while a request is held.
            ChargeWindow.showForSessionWait(this, () => _chargeWaitShownDeadlineMs, false);
        }
        else
        {
            wLogger.log($"[Session] Charged during the charge wait. Continuing. (sessionId={session._id})");

            ChargeWindow.endSessionWait();
            Toast.show(L.i["Info_ToastChargeWaitResumed"], false, null);

            // 충전으로 남은 시간이 바뀌었으므로 종료 안내의 기준을 다음 틱에 새로 잡는다.
            _lastRemainMinutes = long.MaxValue;
        }

        // These buttons depend on _isChargeWaiting for IsEnabled, so they are redrawn on every
        // transition.
        updateMoveSeatButton();
        updatePauseButton();
        updateLockScreenButton();
    }

    private void updateConnection(long sinceSyncMs)
    {
        // Treated as connected while the last server sync is newer than
        // SessionCalc.warnDisconnectMs; the same threshold makes endAsync record an offline end.
        bool isConnected = sinceSyncMs < SessionCalc.warnDisconnectMs;
        connectionDot.Fill = new SolidColorBrush(isConnected
            ? Color.FromRgb(74, 222, 128)
            : Color.FromRgb(224, 138, 106));

        alertText.Text = L.i["Info_AlertDisconnected"];
        alertBanner.Visibility = isConnected ? Visibility.Collapsed : Visibility.Visible;
    }

    private void updateComboBanner(SessionView view, Kafe.SessionLiveInfo session)
    {
        bool isPending = view.isComboPending;

        // The banner hides only when there is neither an active combo name nor a pending combo.
        if (view.comboName == null && !isPending)
        {
            comboBanner.Visibility = Visibility.Collapsed;
            return;
        }

        comboBanner.Visibility = Visibility.Visible;

        if (isPending)
        {
            comboNameText.Text = L.i["Info_ComboPending"];
            comboLeftText.Text = L.i.f("Info_ComboFromFormat", ServerClock.toStoreTime(view.comboSwitchMs));
            setComboSub(L.i["Info_ComboPendingSub"]);
            return;
        }

        comboNameText.Text = view.comboName;

        // Zero minutes left shows the ending-soon line with no time; a negative value further down
        // clears the time but keeps the normal subtitle.
        if (view.comboLeftMinutes == 0L)
        {
            comboLeftText.Text = "";
            setComboSub(L.i["Info_ComboEndingSoon"]);
            return;
        }

        comboLeftText.Text = view.comboLeftMinutes < 0L
            ? ""
            : L.i.f("Info_ComboLeftFormat", formatDuration(view.comboLeftMinutes));

        List<string> parts = new() { L.i["Info_ComboActive"] };

        string condition = ComboText.formatCondition(
            (ComboType)session.comboType,
            session.comboFromMinute,
            session.comboToMinute,
            session.comboDurationMinutes);

        if (condition.Length > 0)
        {
            parts.Add(condition);
        }

        // The after-switch rate is appended only when there is a switch time and a positive rate,
        // joined with " · " after the active label and condition.
        if (view.comboSwitchMs > 0L && session.switchRate > 0L)
        {
            parts.Add(L.i.f("Info_ComboSwitchRateFormat", Money.format(session.switchRate)));
        }

        setComboSub(string.Join(" · ", parts));
    }

    private void setComboSub(string text)
    {
        comboSubText.Text = text;
        comboSubText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void updateSeatRate(Kafe.SessionLiveInfo session)
    {
        long seatRate = SessionCalc.getSeatRate(session);
        // A seat rate of 0 or less hides the line entirely.
        seatRateText.Visibility = seatRate > 0L ? Visibility.Visible : Visibility.Collapsed;

        if (seatRate > 0L)
        {
            seatRateRun.Text = L.i.f("Info_SeatRateValueFormat", Money.format(seatRate));
        }
    }

    private void checkEndingSoon(SessionView view, Kafe.SessionLiveInfo session)
    {
        // For unlimited time no baseline is taken, so the first limited value later becomes the
        // baseline instead of triggering a warning.
        if (view.remainMinutes == long.MaxValue)
        {
            return;
        }

        long remain = view.remainMinutes;

        if (_lastRemainMinutes == long.MaxValue)
        {
            // 처음 잰 값은 기준으로만 둔다 — 창을 연 순간 남은 시간이 곧 안내 구간이어도 알리지 않는다
            _lastRemainMinutes = remain;
            return;
        }

        // Both lists are checked against the old baseline before it is replaced below; updating it
        // first would hide every crossing.
        int? crossedWarn = crossedThreshold(Store.current?.getClientEndWarnMinutes() ?? EndWarn.normalize(null), remain);
        int? crossedVoice = crossedThreshold(Store.current?.getClientEndVoiceMinutes() ?? EndWarn.normalize(null), remain);
        _lastRemainMinutes = remain;

        if (crossedWarn != null)
        {
            Toast.show(L.i.f("Info_ToastRemainFormat", crossedWarn), true, null);
            wLogger.log($"[Session] Warned the customer. (remain={crossedWarn}m)");
        }

        if (crossedVoice != null)
        {
            string code = getVoiceCode();
            VoicePlayer.play(code, "time_warning", crossedVoice.Value);
            wLogger.log($"[Session] Announced the remaining time. (remain={crossedVoice}m, lang={code})");
        }
    }

    // 이 클라이언트의 언어에 음성팩이 있으면 그 언어를, 없으면 영어를 쓴다
    private static string getVoiceCode()
    {
        return VoicePack.get(L.i.code) != null ? L.i.code : voiceFallbackCode;
    }

    private int? crossedThreshold(int[] thresholds, long remain)
    {
        int? found = null;

        foreach (int value in thresholds)
        {
            // For example, with thresholds [5, 1], a previous value of 6 and a current value of 4
            // returns 5. If the value drops from 6 to 0 in one step, both match and the last match
            // in array order is returned.
            if (_lastRemainMinutes > value && remain <= value)
            {
                found = value;
            }
        }

        return found;
    }

    private static string formatDuration(long minutes)
    {
        if (minutes < 0)
        {
            minutes = 0;
        }

        // For example, 125 minutes gives "2:05", and a negative value is clamped to "0:00".
        return (minutes / 60).ToString() + ":" + (minutes % 60).ToString("D2");
    }

    private void onEndUseClick(object sender, RoutedEventArgs e)
    {
        Kafe.SessionLiveInfo? session = Store.getLiveSession();

        if (session == null)
        {
            goToLogin();
            return;
        }

        SessionView view = SessionCalc.calculate(session, ServerClock.nowMs());
        // Staff are asked a plain confirmation, while guests see the amount used so far.
        string confirmText = session.isStaff
            ? L.i["Info_EndConfirm"]
            : L.i.f("Info_EndConfirmAmountFormat", Money.format(view.usedAmount));

        if (!Alert.confirm(this, confirmText, L.i["Info_EndUse"]))
        {
            return;
        }

        // 확인 창을 연 동안 세션이 바뀌었을 수 있으므로 최신 세션으로 종료한다
        session = Store.getLiveSession();

        if (session == null)
        {
            goToLogin();
            return;
        }

        // The recovery session has no server record, so leaving for login is the whole end.
        if (session._id == UnlockOpen.sessionId)
        {
            // 복구 세션에는 종료할 서버 세션이 없다
            goToLogin();
            return;
        }

        adoptToken(session);
        // The returned task is discarded; endAsync handles failures by logging and always
        // continues to login.
        _ = endAsync(session);
    }

    // 세션의 토큰을 채택한다. 창을 연 뒤 토큰이 바뀌었을 수 있다.
    private void adoptToken(Kafe.SessionLiveInfo session)
    {
        // Only a non-empty token that differs is adopted, so later server calls from this window
        // and its dialogs use the newest token.
        if (!string.IsNullOrEmpty(session.sessionToken) && session.sessionToken != _account.sessionToken)
        {
            _account.sessionToken = session.sessionToken;
        }
    }

    // 세션이 끝날 조건이 되면 서버 종료 요청 없이 세션을 닫고 로그인 화면으로 간다.
    private void endBySelf(Kafe.SessionLiveInfo session)
    {
        if (_isEnding)
        {
            return;
        }

        // Set before leaving so that the next ticks cannot call this again during the window
        // switch.
        _isEnding = true;
        wLogger.log($"[Session] Leaving by itself. (sessionId={session._id}, sinceSync={ServerClock.sinceLastSyncMs()}ms)");
        Store.markSessionClosed(session._id ?? "");
        Toast.hide();
        goToLogin();
    }

    private async Task endAsync(Kafe.SessionLiveInfo session)
    {
        if (_isEnding)
        {
            return;
        }

        // Set first, so a second click while the request is running returns immediately.
        _isEnding = true;

        string sessionId = session._id ?? "";
        long endedAtMs = ServerClock.nowMs();

        // 서버와 연결이 끊겨 있으면 종료 시각을 오프라인 종료로 기록해 둔다.
        if (ServerClock.sinceLastSyncMs() >= SessionCalc.warnDisconnectMs)
        {
            OfflineEnd.record(sessionId, endedAtMs);
            Store.markSessionClosed(sessionId);
            goToLogin();
            return;
        }

        // The request starts before the session is marked closed, and the busy overlay then awaits
        // the same task.
        var endTask = Wmsc.endSessionAsync(_account.sessionToken, sessionId);

        Store.markSessionClosed(sessionId);

        var result = await Busy.runAsync(this, L.i["Info_BusySettling"], () => endTask);

        // A successful end without settlement data falls into the else branch and is logged as not
        // settled.
        if (result.result == SessionEndResult.Ok && result.settle != null)
        {
            wLogger.log($"[Session] Settled. (sessionId={sessionId}, minutes={result.settle.billedMinutes}, amount={result.settle.finalAmount})");
        }
        else
        {
            // DB 장애면 정산이 남지 않았을 수 있어 오프라인 종료로도 기록한다
            if (result.result == SessionEndResult.DbError)
            {
                OfflineEnd.record(sessionId, endedAtMs);
            }

            wLogger.log($"[Session] The end request did not settle. (sessionId={sessionId}, result={result.result})");
        }

        goToLogin();
    }

    private void goToLogin()
    {
        if (_isGone)
        {
            return;
        }

        // Checked and set before teardown. The login window is shown before this one closes, the
        // same show-then-close order used by hideLockWindow.
        _isGone = true;
        closeSessionUi();

        LoginWindow window = new LoginWindow(true);
        window.Show();
        _allowClose = true;
        Close();
    }

    private void switchTo(Kafe.SessionLiveInfo session)
    {
        if (_isGone)
        {
            return;
        }

        _isGone = true;
        wLogger.log($"[Session] The seat's session changed to another one. Reopening the use screen. (from={_sessionId}, to={session._id}, loginId={session.loginId})");
        closeSessionUi();

        // The successor is built from the live session and subscribes its own handlers, while this
        // window's handlers are removed when it closes.
        InfoWindow window = new InfoWindow(ClientAccount.fromLive(session));
        window.Show();

        _allowClose = true;
        Close();
    }

    // 이 세션의 대화 상자, 잠금 창, 감시와 타이머를 정리한다
    private void closeSessionUi()
    {
        UnlockOpen.cancel();
        closeDialogs();

        // An open charge request is cancelled only when this window was in the charge wait.
        if (_isChargeWaiting)
        {
            _ = ChargeRequestWatcher.cancelOpenAsync();
        }

        if (_lockWindow != null)
        {
            // The field is cleared before closing, so any sync reached during the close sees no
            // lock window.
            ScreenLockWindow window = _lockWindow;
            _lockWindow = null;
            window.closeByOwner();
        }

        MessageWatcher.reset();
        _timer.Stop();
        Toast.hide();
    }

    // 이 창에서 열 수 있는 대화 상자를 모두 닫는다
    private static void closeDialogs()
    {
        SeatMoveWindow.closeIfOpen();
        ProductWindow.closeIfOpen();
        ChargeWindow.closeIfOpen();
        MessageWindow.closeIfOpen();
        ProfileWindow.closeIfOpen();
        ScreenLockSetupWindow.closeIfOpen();
    }

    // 화면 잠금 상태에 맞춰 이 창을 숨기거나 다시 보여 준다.
    // 잠금 창을 닫기 전에 이 창을 먼저 보여 주어 창이 모두 닫히는 일을 막는다.
    private void syncScreenLock()
    {
        if (_isGone)
        {
            return;
        }

        Kafe.SessionLiveInfo? session = Store.getLiveSession();

        // Staff sessions, an ending window and a session other than this window's never lock.
        bool shouldLock = !_isEnding
            && !_isStaff
            && session != null
            && (session._id ?? "") == _sessionId
            && ScreenLock.isLocked(session);

        if (shouldLock && _lockWindow == null)
        {
            showLockWindow(session!);
            return;
        }

        if (!shouldLock && _lockWindow != null)
        {
            hideLockWindow();
        }
    }

    private void onScreenLockChanged()
    {
        syncScreenLock();
    }

    private void showLockWindow(Kafe.SessionLiveInfo session)
    {
        wLogger.log($"[ScreenLock] Showing the lock screen. (sessionId={session._id}, autoEndMs={ScreenLock.getAutoEndMs(session)})");
        // Dialogs are closed first so that none stays open over the lock screen.
        closeDialogs();

        _lockWindow = new ScreenLockWindow(_account);
        _lockWindow.Show();
        Hide();
    }

    private void hideLockWindow()
    {
        // 키 잠금을 이용 화면용으로 돌린 뒤 이 창을 보여 주고 잠금 창을 닫는다.
        ScreenLockWindow? window = _lockWindow;
        _lockWindow = null;

        wLogger.log("[ScreenLock] Hiding the lock screen. (sessionId=" + _sessionId + ")");

        // The key lock is switched back before Show, because applyKeyLock on activation would
        // otherwise keep the login-style lock for a lock window that is about to close.
        KeyLock.enterSessionLock();
        fillLanguages();
        Show();
        // Only reached from syncScreenLock when _lockWindow is non-null, so the saved reference is
        // set.
        window!.closeByOwner();
        Activate();
    }

    private void applyKeyLock()
    {
        if (_lockWindow != null)
        {
            KeyLock.enterLoginLock(_lockWindow);
        }
        else
        {
            KeyLock.enterSessionLock();
        }
    }

    // 화면 잠금을 고객이 쓸 수 있을 때만 보인다
    private void updateLockScreenButton()
    {
        bool show = !_isStaff && Store.current?.canScreenLockBySelf == true;

        lockScreenButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // The button can be visible yet disabled during the charge wait.
        lockScreenButton.IsEnabled = !_isChargeWaiting;
    }

    // 잠금 설정 창을 거쳐 고객의 화면을 잠근다.
    private void onLockScreenClick(object sender, RoutedEventArgs e)
    {
        if (_isEnding || _isGone || _isStaff)
        {
            return;
        }

        if (ScreenLockSetupWindow.isOpen)
        {
            return;
        }

        if (Store.current?.canScreenLockBySelf != true)
        {
            return;
        }

        if (Store.getLiveSession() == null)
        {
            goToLogin();
            return;
        }

        ScreenLockSetupWindow setup = new ScreenLockSetupWindow { Owner = this };
        setup.ShowDialog();

        if (!setup.resultMinutes.HasValue)
        {
            return;
        }

        int autoEndMinutes = setup.resultMinutes.Value;

        // Everything is checked again after the modal setup window, since the session may have
        // ended, switched or changed while it was open.
        if (_isEnding || _isGone)
        {
            return;
        }

        Kafe.SessionLiveInfo? session = Store.getLiveSession();

        if (session == null || (session._id ?? "") != _sessionId)
        {
            return;
        }

        _ = lockScreenAsync(session, autoEndMinutes);
    }

    private async Task lockScreenAsync(Kafe.SessionLiveInfo session, int autoEndMinutes)
    {
        // The session's token is preferred, and the account token is used only when the session
        // carries none.
        string sessionToken = string.IsNullOrEmpty(session.sessionToken) ? _account.sessionToken : session.sessionToken;

        var (outcome, lockMs, autoEndMs) = await Busy.runAsync(
            this,
            L.i["Info_BusyScreenLock"],
            () => Wmsc.screenLockAsync(sessionToken, session._id ?? "", autoEndMinutes));

        if (outcome != ClientScreenLockResult.Ok)
        {
            wLogger.log($"[ScreenLock] Failed to lock. (sessionId={session._id}, result={outcome?.ToString() ?? "no response"})");
            Alert.info(this, L.i[Wmsc.getScreenLockMessageKey(outcome)], L.i["Info_LockScreen"]);
            return;
        }

        wLogger.log($"[ScreenLock] Locked by the guest. (sessionId={session._id}, autoEndMinutes={autoEndMinutes})");
        // On success the new lock state goes to ScreenLock; the window swap itself happens in
        // syncScreenLock.
        ScreenLock.onLocked(session, lockMs, autoEndMs);
    }

    // 통합 ID가 연결되지 않은 고객에게만 보인다
    private void updateUnifiedBanner()
    {
        unifiedBanner.Visibility = !_isStaff && !_account.hasUnifiedId
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void applyStaffMode()
    {
        balanceBox.Visibility = _isStaff ? Visibility.Collapsed : Visibility.Visible;
        actionButtonRow.Visibility = _isStaff ? Visibility.Collapsed : Visibility.Visible;
        updateMoveSeatButton();
        updatePauseButton();
        updateLockScreenButton();
        updateChangeInfoButton();
        iconButtonRow.Visibility = _isStaff ? Visibility.Collapsed : Visibility.Visible;
        updateMessageBadge();

        if (!_isStaff)
        {
            staffNoticeBox.Visibility = Visibility.Collapsed;
            return;
        }

        staffNoticeBox.Visibility = Visibility.Visible;
    }

    private void onUnifiedLinkClick(object sender, RoutedEventArgs e)
    {
        UnifiedWindow window = new UnifiedWindow(_account) { Owner = this };
        window.ShowDialog();

        // An empty id means the dialog closed without linking, so the account and banner stay
        // unchanged.
        if (window.linkedUnifiedId.Length == 0)
        {
            return;
        }

        _account.unifiedId = window.linkedUnifiedId;
        updateUnifiedBanner();
    }

    // 작업 영역의 오른쪽 상단에 자리 잡는다
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        Rect area = SystemParameters.WorkArea;
        // Places the window 16 pixels from the right and top edges of the work area.
        Left = area.Right - Width - 16.0;
        Top = area.Top + 16.0;
    }

    private void onHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    // 충전 대기 중이면 대기용 충전 창을, 아니면 일반 충전 창을 연다.
    private void onChargeTimeClick(object sender, RoutedEventArgs e)
    {
        if (_isChargeWaiting)
        {
            ChargeWindow.showForSessionWait(this, () => _chargeWaitShownDeadlineMs, true);
            return;
        }

        // An already open charge window is brought forward instead of opening a second one.
        if (ChargeWindow.activateIfOpen())
        {
            return;
        }

        new ChargeWindow(0, 0L) { Owner = this }.ShowDialog();
    }

    private void onChargeResolved(ChargeRequestInfo info)
    {
        // No toast is shown while the charge window is visible to the guest.
        if (ChargeWindow.isShownToGuest)
        {
            return;
        }

        string subject = L.i[info.isCombo() ? "Info_SubjectComboBuy" : "Info_SubjectCharge"];

        // Any state other than Approved or Rejected is reported as expired.
        string text = info.state switch
        {
            ChargeRequestState.Approved => info.isCombo()
                ? L.i.f("Info_ToastComboBoughtFormat", info.comboName)
                : L.i.f("Info_ToastChargedFormat", Money.format(info.getDisplayAmount())),
            ChargeRequestState.Rejected => L.i.f("Info_ToastRejectedFormat", subject),
            _ => L.i.f("Info_ToastExpiredFormat", subject)
        };

        Toast.show(text, true, null);
    }

    private void onProductOrderChanged(ProductOrderInfo info)
    {
        string text;

        if (info.state == ProductOrderState.Preparing)
        {
            // Checked in order: combo gift, then gift, then counter sale, then a normal order. Any
            // state other than Preparing is reported as canceled.
            text = info.isComboGift()
                ? L.i.f("Info_ToastOrderComboGiftPreparingFormat", info.getSummaryText())
                : info.isGift()
                ? L.i.f("Info_ToastOrderGiftPreparingFormat", info.getSummaryText())
                : info.kind == ProductOrderKind.CounterSale
                ? L.i.f("Info_ToastOrderCounterPreparingFormat", info.getSummaryText())
                : L.i.f("Info_ToastOrderPreparingFormat", info.getSummaryText());
        }
        else
        {
            text = info.isComboGift()
                ? L.i.f("Info_ToastOrderComboGiftCanceledFormat", info.getSummaryText())
                : info.isGift()
                ? L.i.f("Info_ToastOrderGiftCanceledFormat", info.getSummaryText())
                : L.i.f("Info_ToastOrderCanceledFormat", info.getSummaryText());
        }

        Toast.show(text, true, null);
    }

    private void updateMoveSeatButton()
    {
        bool show = !_isStaff && Store.current?.canMoveSeatBySelf == true;

        moveSeatButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        moveSeatButton.IsEnabled = !_isChargeWaiting;
    }

    // 내 정보 변경 버튼은 고객 변경이 허용돼 있을 때만 보이고, 보일 때만 아이콘 버튼 줄에 칸을 연다.
    private void updateChangeInfoButton()
    {
        bool show = !_isStaff && Store.current?.canEditMemberInfoBySelf == true;

        changeInfoButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // The column and gap collapse to zero width when hidden, so the other icon buttons take up
        // the space.
        changeInfoColumn.Width = show ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        iconButtonGap.Width = show ? new GridLength(6) : new GridLength(0);
    }

    // 서버에 좌석 이동 대기가 걸려 있으면 좌석 이동 창을 연다.
    private void openSeatMoveWindowIfPending()
    {
        if (_isEnding || _isGone)
        {
            return;
        }

        if (SeatMoveWindow.isOpen)
        {
            return;
        }

        Kafe.SessionLiveInfo? session = Store.getLiveSession();

        if (session == null)
        {
            return;
        }

        if (session.pendingReason != PendingReason.SeatMove)
        {
            return;
        }

        // The wait deadline counts from when the seat move became pending, using the configured
        // wait minutes.
        long deadlineMs = Billing.seatMoveDeadlineMs(session.pendingSinceMs, session.seatMoveWaitMinutes);
        showSeatMoveWindow(session, deadlineMs, session.seatMoveWaitMinutes);
    }

    private void showSeatMoveWindow(Kafe.SessionLiveInfo session, long deadlineMs, int waitMinutes)
    {
        if (SeatMoveWindow.isOpen)
        {
            return;
        }

        new SeatMoveWindow(session, deadlineMs, waitMinutes) { Owner = this }.ShowDialog();
    }

    private void onMoveSeatClick(object sender, RoutedEventArgs e)
    {
        Kafe.SessionLiveInfo? session = Store.getLiveSession();

        if (session == null)
        {
            goToLogin();
            return;
        }

        // Sessions with a combo cannot start a seat move here, and the guest is told to ask at the
        // counter.
        if (!string.IsNullOrEmpty(session.comboName))
        {
            Alert.info(this, L.i["Info_MoveSeatComboAskCounter"], L.i["Info_MoveSeat"]);
            return;
        }

        int waitMinutes = session.seatMoveWaitMinutes;
        string noticeText = waitMinutes > 0
            ? L.i.f("Info_MoveSeatNoticeWaitFormat", waitMinutes)
            : L.i["Info_MoveSeatNoticeNoWait"];

        if (!Alert.confirm(this, L.i.f("Info_MoveSeatConfirmFormat", noticeText), L.i["Info_MoveSeat"]))
        {
            return;
        }

        _ = beginSeatMoveAsync(session);
    }

    private async Task beginSeatMoveAsync(Kafe.SessionLiveInfo session)
    {
        var (outcome, moveInfo) = await Busy.runAsync(
            this,
            L.i["Info_BusyMoveSeat"],
            () => Wmsc.seatMoveAsync(Kafe.SeatMoveMode.Guest, session.sessionToken ?? "", session._id ?? ""));

        // A missing move info is treated like a failure and shown with the message for that
        // outcome.
        if (outcome != Kafe.SeatMoveResult.Ok || moveInfo == null)
        {
            Alert.info(this, L.i[Wmsc.getSeatMoveMessageKey(outcome)], L.i["Info_MoveSeat"]);
            return;
        }

        // On success the window uses the deadline returned by the server rather than recomputing
        // it from the session.
        showSeatMoveWindow(session, moveInfo.deadlineMs, moveInfo.waitMinutes);
    }

    private void updatePauseButton()
    {
        // 직원 세션이거나 일시 정지 시간이 설정되지 않았으면 보이지 않는다
        bool show = !_isStaff && (Store.current?.clientPauseMinutes ?? 0) > 0;

        pauseButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        pauseButton.IsEnabled = !_isChargeWaiting;

        pauseColumn.Width = show ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        pauseGap.Width = show ? new GridLength(8) : new GridLength(0);
    }

    private void onPauseClick(object sender, RoutedEventArgs e)
    {
        if (_isEnding || _isGone)
        {
            return;
        }

        Kafe.SessionLiveInfo? session = Store.getLiveSession();

        if (session == null)
        {
            goToLogin();
            return;
        }

        int minutes = Store.current?.clientPauseMinutes ?? 0;

        // The length is read again at click time, so a pause disabled since the button was drawn
        // does nothing.
        if (minutes <= 0)
        {
            return;
        }

        if (!Alert.confirm(this, L.i.f("Info_PauseConfirmFormat", minutes), L.i["Info_Pause"]))
        {
            return;
        }

        _ = pauseAsync(session);
    }

    private async Task pauseAsync(Kafe.SessionLiveInfo session)
    {
        Kafe.ClientPauseResult pauseResult = await Busy.runAsync(
            this,
            L.i["Info_BusyPause"],
            () => Wmsc.pauseAsync(session.sessionToken ?? "", session._id ?? ""));

        if (pauseResult != Kafe.ClientPauseResult.Ok)
        {
            wLogger.log($"[Pause] Failed to pause. (sessionId={session._id}, result={pauseResult})");
            Alert.info(this, L.i[Wmsc.getPauseMessageKey(pauseResult)], L.i["Info_Pause"]);
            return;
        }

        // Success only logs; leaving for login follows when the store reports the paused session
        // and leaveIfPaused runs.
        wLogger.log($"[Pause] Paused by the guest. (sessionId={session._id})");
    }

    private void onOrderProductClick(object sender, RoutedEventArgs e)
    {
        if (_isEnding || _isGone)
        {
            return;
        }

        if (ProductWindow.isOpen)
        {
            return;
        }

        // Uses the account token, which adoptToken keeps current on every tick.
        new ProductWindow(_account.sessionToken) { Owner = this }.ShowDialog();
    }

    private void onChangeInfoClick(object sender, RoutedEventArgs e)
    {
        if (_isEnding || _isGone || _isStaff)
        {
            return;
        }

        if (ProfileWindow.isOpen)
        {
            return;
        }

        // 고객 변경이 허용되지 않았으면 열지 않는다
        if (Store.current?.canEditMemberInfoBySelf != true)
        {
            return;
        }

        ProfileWindow window = new ProfileWindow(_account) { Owner = this };
        window.ShowDialog();

        // An empty name means nothing was changed, so the account keeps its name.
        if (window.updatedName.Length == 0)
        {
            return;
        }

        // 바꾼 이름을 현재 이용 계정에 반영한다
        _account.name = window.updatedName;
    }

    private void onMessageClick(object sender, RoutedEventArgs e)
    {
        if (_isEnding || _isGone || _isStaff)
        {
            return;
        }

        if (MessageWindow.isOpen)
        {
            return;
        }

        new MessageWindow { Owner = this }.ShowDialog();
    }

    private void onMessageArrived(int count, string preview)
    {
        // Staff and windows already leaving get no message toast.
        if (_isGone || _isStaff)
        {
            return;
        }

        Toast.show(preview, false, L.i["Info_ToastMessageTitle"]);
        updateMessageBadge();
    }

    private void onMessageChanged()
    {
        updateMessageBadge();
    }

    private void updateMessageBadge()
    {
        // Staff always show no badge; counts above 99 display as "99+".
        int count = _isStaff ? 0 : MessageWatcher.unreadCount;

        messageBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        messageBadgeText.Text = count > 99 ? "99+" : count.ToString();
    }
}
