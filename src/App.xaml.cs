/*
 * Boots the kiosk client, then runs a live loop every second. OnStartup loads settings before the
 * language, because the language code comes from the settings. It then shows the login window and
 * starts the timer. Each tick runs the hardware and screen-cover ticks. Unless a send is still
 * awaiting, it then posts the seat's status and applies the reply to Store, seat power and
 * hardware monitoring.
 */
using System.Windows;
using System.Windows.Threading;
using TelneRen.Models;
using TelneRen.Utils;
using TelneRen.Windows;
using wLibrary;

namespace TelneRen;

/// <summary>
/// 시작: 설정과 언어를 읽고, 로그온 시작을 등록하고, 점검과 하드웨어 보고를 돌린 뒤 로그인 화면을 띄운다.
/// 그 뒤 1초마다 counter 와 좌석 상태를 주고받는다.
/// </summary>
public partial class App : Application
{
    private readonly DispatcherTimer _liveTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// True while a tickAsync send is in flight. The timer keeps firing every second, so later
    /// ticks skip the network part instead of overlapping it.
    /// </summary>
    private bool _isLiveSending;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Global.settings = Settings.load();
        L.i.load(Global.settings.language);
        wLogger.log($"[App] Started. (version={Global.version}, counter={Global.settings.counterUrl})");

        TelneRen.Utils.Startup.ensureRegistered();
        IntegritySelfCheck.start();
        HardwareReport.start();

        new LoginWindow(false).Show();

        _liveTimer.Tick += (_, _) => _ = tickAsync();
        _liveTimer.Start();
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // Lets windows such as LoginWindow stop cancelling their Closing, so Windows can end the
        // session.
        Global.isShuttingDown = true;
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Global.isShuttingDown = true;
        base.OnExit(e);
    }

    // 좌석의 상태를 보내고, 받은 매장 상태와 counter 의 명령을 반영한다.
    private async Task tickAsync()
    {
        HardwareReport.tick();
        ScreenCover.tick();
        if (_isLiveSending) return;

        _isLiveSending = true;
        try
        {
            var live = await Wmsc.liveAsync(ClientInfo.machineName, ClientInfo.osVersion, ClientInfo.version,
                ClientInfo.elapsedSec, Ip.getCandidateIpv4s(), HardwareMonitor.json);
            // A null reply means counter gave no answer, so only the connection flag changes.
            if (live == null)
            {
                Store.setConnected(false);
                return;
            }

            Store.setConnected(true);
            Store.set(live.Value.store);
            SeatPower.onLive(live.Value.power);
            HardwareMonitor.setWanted(live.Value.hardwareWanted);

            var store = Store.current;
            if (store == null) return;
            Wallpaper.refresh(store);
            // The notice is fetched only when the store's revision differs. A null result keeps
            // the old text, and the fetch is tried again on the next tick.
            if (store.noticeRevision != Store.noticeTextRevision)
            {
                var text = await Wmsc.noticeAsync();
                if (text != null) Store.applyNotice(text);
            }
        }
        catch (Exception ex)
        {
            if (wCommon.isTimedout("AppLive", 60_000)) wLogger.log(ex, "[App] The live loop failed.");
        }
        finally
        {
            // Cleared in finally, so neither an exception nor an early return leaves later ticks
            // skipping the send.
            _isLiveSending = false;
        }
    }
}
