/*
 * Covers every monitor except the one holding the login window with a cover window, and keeps that
 * arrangement current. show records the login window and a layout string, then places one cover
 * per other screen. tick is called repeatedly: it rebuilds through show when the layout string
 * changes, and otherwise raises each cover to topmost. close clears the recorded window and layout
 * so the next show or tick starts fresh. All three share the cover list, the login window and the
 * layout string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using wLibrary;

namespace TelneRen.Utils
{
    // 로그인을 하기 전 기기의 다른 화면을 검게 덮는다.
    // 기기에는 2개 이상의 화면이 연결돼 있을 수 있다. 로그인 창이 놓인 화면 말고는 모두 덮는다.

    public static class ScreenCover
    {
        /// <summary>
        /// Each cover removes itself from this list when it closes, so the list follows the open
        /// windows.
        /// </summary>
        static readonly List<TelneRen.Windows.ScreenCoverWindow> _covers =
            new List<TelneRen.Windows.ScreenCoverWindow>();
        static Window _login;
        /// <summary>
        /// Empty means nothing has been placed; describe always contains "|", so it never matches
        /// an empty value.
        /// </summary>
        static string _layout = "";

        public static void show(Window login)
        {
            try
            {
                var handle = new WindowInteropHelper(login).Handle;
                // The window has no native handle yet. Keeping the login with an empty layout
                // makes tick's comparison differ later, so show runs again once the handle exists.
                if (handle == System.IntPtr.Zero)
                {
                    close();
                    _login = login; // tick 에서 다시 맞춘다
                    return;
                }

                var wScreens = System.Windows.Forms.Screen.AllScreens;
                var home = System.Windows.Forms.Screen.FromHandle(handle);
                var layout = describe(wScreens, home);

                // Repeated calls for the same window and layout keep the existing covers instead
                // of closing and recreating them.
                if (_login == login && layout == _layout)
                {
                    return; // 같은 자리에 이미 다 깔려 있다
                }

                close();
                _login = login;
                _layout = layout;

                foreach (var screen in wScreens)
                {
                    // Screens are matched by device name; home is the screen that
                    // Screen.FromHandle picks for the login window.
                    if (screen.DeviceName == home.DeviceName)
                    {
                        continue; // 로그인 창이 놓일 화면
                    }

                    var area = screen.Bounds;
                    var cover = new TelneRen.Windows.ScreenCoverWindow(area.X, area.Y, area.Width, area.Height);
                    // This removal runs during close, which is why close walks a ToArray copy
                    // rather than the live list.
                    cover.Closed += (_, _) => _covers.Remove(cover);
                    _covers.Add(cover);
                    cover.Show();
                }

                if (_covers.Count > 0)
                {
                    wLogger.log($"[KeyLock] Covered {_covers.Count} secondary screen(s).");
                }
            }
            catch (System.Exception e)
            {
                wLogger.log(e, "[KeyLock] Failed to cover the secondary screens.");
            }
        }

        public static void close()
        {
            _login = null;
            _layout = "";

            if (_covers.Count == 0)
            {
                return;
            }

            foreach (var cover in _covers.ToArray())
            {
                try
                {
                    cover.allowClose = true;
                    cover.Close();
                }
                catch (System.Exception e)
                {
                    wLogger.log(e, "[KeyLock] Failed to close a screen cover.");
                }
            }

            _covers.Clear();
            wLogger.log("[KeyLock] Screen covers removed.");
        }

        // 화면이 바뀌었으면 다시 놓고, 아니면 덮개를 맨 위로 올린다
        public static void tick()
        {
            Window login = _login;
            if (login == null)
            {
                return;
            }

            try
            {
                var handle = new WindowInteropHelper(login).Handle;
                if (handle == System.IntPtr.Zero)
                {
                    return;
                }

                var screens = System.Windows.Forms.Screen.AllScreens;
                var home = System.Windows.Forms.Screen.FromHandle(handle);
                // Bounds are part of the string, so a resolution change, a moved screen or a moved
                // login window all cause a rebuild.
                if (describe(screens, home) != _layout)
                {
                    wLogger.log("[KeyLock] Screen layout changed. Rebuilding screen covers.");
                    show(login); // 화면이 바뀌면 다시 놓는다
                    return;
                }

                foreach (var cover in _covers)
                {
                    WindowZOrder.bringToTopmost(cover);
                }
            }
            catch (System.Exception e)
            {
                if (wCommon.isTimedout(nameof(ScreenCover) + "TickFailed", 60000))
                {
                    wLogger.log(e, "[KeyLock] Failed to check the screen covers.");
                }
            }
        }

        static string describe(System.Windows.Forms.Screen[] screens, System.Windows.Forms.Screen home)
        {
            // For two screens with the login window on the first, this gives
            // "DISPLAY1={X=0,Y=0,Width=1920,Height=1080};DISPLAY2={X=1920,Y=0,Width=1920,Height=1080}|DISPLAY1",
            // with each screen's full device name.
            return string.Join(";", screens.Select(i => i.DeviceName + "=" + i.Bounds)) + "|" + home.DeviceName;
        }
    }
}
