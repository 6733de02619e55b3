/*
 * Carries out restart and shutdown commands from the counter on this seat. onLive drops other
 * commands and any command that arrives while one is running, then moves the work to the UI
 * thread. runFromCounterAsync hands the command to an open login window if there is one; otherwise
 * it shows progress over another visible window through runAsync, or issues the command directly.
 * The running flag is cleared in a finally block, whatever the outcome.
 */
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Kafe;
using TelneRen.Windows;
using wLibrary;

namespace TelneRen.Utils
{
    // counter 가 이 좌석에 보낸 전원 명령을 받아서 처리한다.

    public static class SeatPower
    {
        // 저장·프로세스 종료가 이 시간 안에 끝나지 않으면 실패로 본다.
        const int _timeoutMs = 30_000;

        // 실행 중에는 다시 받지 않는다
        static int _isRunning;

        /// <summary>
        /// The power call is made inside Busy.runAsync and followed by a fixed wait. The failure
        /// log after it is reached only if this process is still alive after 30 seconds.
        /// </summary>
        public static async System.Threading.Tasks.Task runAsync(Window owner, bool restart)
        {
            await TelneRen.Controls.Busy.runAsync(owner,
                restart ? L.i["Login_BusyRestarting"] : L.i["Login_BusyShuttingDown"],
                async () =>
            {
                if (restart)
                {
                    wPowerControl.restart();
                }
                else
                {
                    wPowerControl.off();
                }

                // 끝나지 않으면 완료가 오지 않으므로 기다리다가 실패로 돌린다
                await System.Threading.Tasks.Task.Delay(_timeoutMs);
            });

            wLogger.log($"[Power] Failed to {(restart ? "restart" : "shut down")} the PC within {_timeoutMs / 1000} seconds.");
        }

        public static void onLive(SeatPowerCommand command)
        {
            if (command != SeatPowerCommand.Restart && command != SeatPowerCommand.Shutdown)
            {
                return;
            }

            Application app = Application.Current;
            if (app == null)
            {
                return;
            }

            // Exchange sets the flag and returns its old value, so only the first command proceeds
            // until runFromCounterAsync resets it.
            if (Interlocked.Exchange(ref _isRunning, 1) != 0)
            {
                return; // 이미 처리 중이다
            }

            bool restart = command == SeatPowerCommand.Restart;
            // The work runs on the dispatcher because it reads the application's windows; the
            // returned task is not awaited, so errors are caught inside.
            app.Dispatcher.BeginInvoke(new System.Action(() => runFromCounterAsync(restart)));
        }

        static async System.Threading.Tasks.Task runFromCounterAsync(bool restart)
        {
            try
            {
                wLogger.log("[Power] The counter asked to " + (restart ? "restart" : "shut down") + " this PC.");

                var opens = Application.Current.Windows.OfType<Window>()
                    .Where(i => i.IsVisible)
                    .ToList();

                // 로그인 창이 열려 있으면 그 창에 맡긴다
                LoginWindow login = opens.OfType<LoginWindow>().FirstOrDefault();
                if (login != null)
                {
                    await login.powerFromCounterAsync(restart);
                    return;
                }

                // 정보 창이나 다른 열린 창 위에 진행 표시를 띄우고 처리한다
                Window owner = opens.OfType<InfoWindow>().FirstOrDefault()
                    ?? opens.FirstOrDefault(i => !(i is Controls.Toast));
                // The owner is the first visible InfoWindow, or else the first visible window that
                // is not a Toast.
                if (owner != null)
                {
                    await runAsync(owner, restart);
                    return;
                }

                // No suitable window is visible, so the command is issued with no progress shown
                // and no timeout wait.
                if (restart)
                {
                    wPowerControl.restart();
                }
                else
                {
                    wPowerControl.off();
                }
            }
            catch (System.Exception e)
            {
                wLogger.log(e, "[Power] Failed to carry out the counter's power command.");
            }
            finally
            {
                // Clearing the flag lets a later command run if this one failed or returned
                // without the PC going down.
                Interlocked.Exchange(ref _isRunning, 0);
            }
        }
    }
}
