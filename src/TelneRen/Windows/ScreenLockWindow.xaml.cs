/*
 * The lock screen for an occupied seat. It shows the user, the remaining time and, through update,
 * an auto-end countdown, and it lets the guest unlock with their password. onUnlockClick asks the
 * server when connected; when not connected, or when the server returns no result, it compares
 * hashes against the account's stored hash. A successful unlock is handed to ScreenLock. After a
 * wrong attempt, _retryTimer keeps the unlock button disabled for one second. The static current
 * tracks the open instance, and closing is cancelled unless closeByOwner was called or the program
 * is shutting down.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Kafe;
using TelneRen.Controls;
using TelneRen.Models;
using TelneRen.Utils;

namespace TelneRen.Windows;

// 이용 중(occupied) 좌석의 잠금 화면.
// 소유자가 닫거나 프로그램이 종료 중일 때 외에는 닫힘을 취소한다.
// TelneRen::Windows : 좌석 잠금 안내 창.
public partial class ScreenLockWindow : Window
{
    public static ScreenLockWindow? current { get; private set; }

    private readonly ClientAccount _account;
    private bool _allowClose;
    /// <summary>
    /// Holds the key of the last error so paint can show it again in a newly chosen language; an
    /// empty key means no message.
    /// </summary>
    private string _messageKey = "";
    private bool _isBusy;
    /// <summary>
    /// Suppresses onLanguageChanged while fillLanguages sets the initial selection, so loading the
    /// list does not reload the language.
    /// </summary>
    private bool _isLoadingLanguages;
    private readonly DispatcherTimer _retryTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private static readonly Brush _valueBrush = Brushes.White;
    private static readonly Brush _autoEndBrush = new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71));
    private static readonly Brush _errorBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35));

    public ScreenLockWindow(ClientAccount account)
    {
        InitializeComponent();
        _account = account;
        card.unlockRequested += onUnlockClick;
        fillLanguages();
        card.languageBox.SelectionChanged += onLanguageChanged;
        paint();
        applyWallpaper(Wallpaper.image);
        Wallpaper.changed += onWallpaperChanged;
        Store.changed += onStoreChanged;
        // The timer fires once: Tick stops it and re-enables the unlock button.
        _retryTimer.Tick += (_, _) =>
        {
            _retryTimer.Stop();
            card.unlockButton.IsEnabled = true;
        };
        Loaded += (_, _) =>
        {
            KeyLock.enterLoginLock(this);
            card.pwBox.Focus();
        };
        // The login lock is entered again on every activation, not only on first load.
        Activated += (_, _) => KeyLock.enterLoginLock(this);
        Closing += (_, e) =>
        {
            if (_allowClose || Global.isShuttingDown) return;
            e.Cancel = true;
        };
        Closed += (_, _) =>
        {
            Wallpaper.changed -= onWallpaperChanged;
            Store.changed -= onStoreChanged;
            _retryTimer.Stop();
            if (current == this) current = null;
        };
        // Set last; Closed clears it only if it still refers to this window.
        current = this;
    }

    // 소유자가 닫을 때만 닫힘을 허용한다.
    public void closeByOwner()
    {
        _allowClose = true;
        Close();
    }

    private void paint()
    {
        card.titleText.Text = L.i["ScreenLock_Title"];
        card.userText.Text = L.i.f("ScreenLock_UserFormat", _account.loginId);
        card.hintText.Text = L.i["ScreenLock_Hint"];
        card.infoLabelText.Text = L.i["Info_RemainTime"];
        card.unlockButton.Content = L.i["ScreenLock_Unlock"];
        if (_messageKey.Length > 0) card.showMessage(L.i[_messageKey], _errorBrush);
    }

    public void update(SessionView view, SessionLiveInfo session, long nowMs, long autoEndMs)
    {
        // Remaining time counts from the billing clock. For example, a floorEndMs of 600,000 and a
        // billing now of 420,000 pass 180,000 ms to formatRemain.
        string remain = view.floorEndMs == long.MaxValue ? ScreenLock.formatRemain(long.MaxValue) : ScreenLock.formatRemain(view.floorEndMs - SessionCalc.billingNowMs(session, nowMs));
        // An autoEndMs of zero or less means no auto end, so the detail line stays empty.
        string detail = autoEndMs > 0 ? L.i.f("ScreenLock_AutoEndRemainFormat", ScreenLock.formatRemain(autoEndMs - nowMs)) : "";
        card.setInfo(remain, _valueBrush, detail, _autoEndBrush);
    }

    // 언어 목록이 없으면 선택 칸을 숨긴다.
    private void fillLanguages()
    {
        var langs = L.getList();
        if (langs.Count == 0) { card.languageBox.Visibility = Visibility.Collapsed; return; }
        _isLoadingLanguages = true;
        card.languageBox.ItemsSource = langs;
        card.languageBox.SelectedValue = L.i.code;
        _isLoadingLanguages = false;
    }

    private void onLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoadingLanguages) return;
        if (card.languageBox.SelectedValue is not string code) return;
        L.i.load(code);
        paint();
    }

    // 서버에 연결되어 있으면 서버가 비밀번호를 검사한다. 미연결이거나 서버 응답이 없으면 로컬 해시로 확인한다.
    private async void onUnlockClick()
    {
        // _isBusy blocks re-entry during the server await, and a disabled button means the retry
        // delay is still running.
        if (_isBusy || !card.unlockButton.IsEnabled) return;
        string input = card.pwBox.Password;
        if (input.Length == 0) { showError("ScreenLock_ErrorEmpty"); return; }

        var session = Store.getLiveSession();
        if (session == null) return;
        long lockMs = ScreenLock.getLockMs(session);
        string pwHash = ClientAccountCredential.hash(input);
        string legacyHash = ClientAccountCredential.legacyHash(input);
        // Uses the session's token and falls back to the account's token when the session has
        // none.
        string sessionToken = string.IsNullOrEmpty(session.sessionToken) ? _account.sessionToken : session.sessionToken;

        if (Store.isConnected)
        {
            _isBusy = true;
            ClientScreenLockResult? result;
            try
            {
                result = await Busy.runAsync(this, L.i["ScreenLock_BusyChecking"], () =>
                    Wmsc.screenUnlockAsync(sessionToken, session._id ?? "", lockMs, ClientScreenLockMode.UnlockPassword, pwHash, legacyHash));
            }
            finally
            {
                _isBusy = false;
            }
            if (result == ClientScreenLockResult.Ok)
            {
                // 서버가 확인한 비밀번호의 해시를 이후의 로컬 확인에 쓰도록 기억한다.
                _account.pwHash = pwHash;
                card.pwBox.Clear();
                wLibrary.wLogger.log($"[ScreenLock] Unlocked by the guest. (sessionId={session._id})");
                // Hands the unlock to ScreenLock with the same lockMs that was sent to the server.
                ScreenLock.onUnlocked(session, lockMs);
                return;
            }
            // Only a null result falls through to the local check; every other non-Ok result ends
            // the attempt as a failure.
            if (result == ClientScreenLockResult.BadPassword) { failed("ScreenLock_ErrorBadPassword"); return; }
            if (result != null) { failed(Wmsc.getScreenLockMessageKey(result)); return; } // 응답이 없으면 로컬 확인으로 넘어간다.
        }

        // 로그인 PC에 저장된 계정의 해시를 기준으로만 검사한다.
        if (_account.pwHash.Length != 64) { failed("ScreenLock_ErrorNoCounter"); return; }
        // Compares the ASCII bytes of the two hashes in constant time. A stored hash that is not
        // 64 characters long ends the attempt before this point.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(pwHash), Encoding.ASCII.GetBytes(_account.pwHash)))
        {
            failed("ScreenLock_ErrorBadPassword");
            return;
        }
        card.pwBox.Clear();
        // A local success goes through unlockLocally and passes both hashes along.
        ScreenLock.unlockLocally(session, lockMs, ClientScreenLockMode.UnlockPassword, pwHash, legacyHash);
    }

    // 매장 해제 비밀번호로 풀 때 호출된다. 게스트 비밀번호를 확인하지 않고 잠금을 푼다.
    public void unlockByStaffKey()
    {
        var session = Store.getLiveSession();
        if (session == null) return;
        wLibrary.wLogger.log($"[ScreenLock] Unlocked with the store unlock password. (sessionId={session._id})");
        card.pwBox.Clear();
        // Empty hashes are passed because no guest password is involved.
        ScreenLock.unlockLocally(session, ScreenLock.getLockMs(session), ClientScreenLockMode.UnlockStaffKey, "", "");
    }

    private void failed(string key)
    {
        showError(key);
        card.pwBox.Clear();
        card.pwBox.Focus();
        // 틀리면 1초 동안 버튼을 비활성화한다.
        card.unlockButton.IsEnabled = false;
        // The timer's Tick re-enables the button after its one-second interval.
        _retryTimer.Start();
    }

    private void showError(string key)
    {
        _messageKey = key;
        card.showMessage(L.i[key], _errorBrush);
    }

    private void onWallpaperChanged(BitmapImage? next)
    {
        // Queued on this window's dispatcher so the image is applied on the UI thread.
        Dispatcher.BeginInvoke((Action)(() => applyWallpaper(next)));
    }

    private void onStoreChanged(Store store)
    {
        // Reapplies the current image so the Stretch from LoginWindow.toStretch is read again.
        Dispatcher.BeginInvoke((Action)(() => applyWallpaper(Wallpaper.image)));
    }

    private void applyWallpaper(BitmapImage? next)
    {
        wallpaperImage.Source = next;
        wallpaperImage.Stretch = LoginWindow.toStretch();
        wallpaperScrim.Visibility = next == null ? Visibility.Collapsed : Visibility.Visible;
    }
}
