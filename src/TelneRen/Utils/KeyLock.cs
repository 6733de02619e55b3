/*
 * Blocks keys that would leave the kiosk while a login-lock window is set, using a process-wide
 * low-level keyboard hook. enterLoginLock records the owning window and installs the hook once.
 * enterSessionLock only clears the owner, so the hook stays installed but passes every key on.
 * onKey reads the owner on each key-down and swallows the escape combinations. It turns
 * Ctrl+Alt+Shift+U into a posted call to openUnlock, which shows the unlock dialog and, on
 * success, unlocks a screen-lock window or opens the seat from the login window.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using TelneRen.Windows;
using wLibrary;

namespace TelneRen.Utils
{
    // 키오스크 키 잠금 (저수준 키보드 훅).
    // 로그인 잠금: 키오스크를 벗어나는 키(윈도우 키, Alt+Tab, Alt+Esc, Ctrl+Esc, Alt+F4)를 막고,
    //   Ctrl+Alt+Shift+U 로 잠금을 쥔 창 위에 매장 해제 비밀번호 창을 연다.
    // 이용 잠금: 손님의 키를 그대로 통과시킨다.
    public static class KeyLock
    {
        const int WH_KEYBOARD_LL = 13;
        const int WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104;
        /// <summary>
        /// Bit in KBDLLHOOKSTRUCT.flags that is set when Alt is held during the key event.
        /// </summary>
        const int LLKHF_ALTDOWN = 0x20;

        [StructLayout(LayoutKind.Sequential)]
        struct KBDLLHOOKSTRUCT
        {
            public int vkCode;
            public int scanCode;
            public int flags;
            public int time;
            public IntPtr dwExtraInfo;
        }

        delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SetWindowsHookEx(int idHook, HookProc proc, IntPtr hMod, uint threadId);
        [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);
        [DllImport("kernel32.dll")] static extern IntPtr GetModuleHandle(string? name);

        /// <summary>
        /// The delegate is held in a static field so it is not collected while unmanaged code still
        /// calls it through the installed hook.
        /// </summary>
        static readonly HookProc _proc = onKey;  // 훅이 도는 동안 살아 있어야 한다
        static IntPtr _hook;
        static Window? _owner;  // 로그인 잠금을 쥔 창. null 이면 이용 잠금
        static bool _isUnlockOpen;

        public static void enterLoginLock(Window window)
        {
            _owner = window;
            install();
        }

        public static void enterSessionLock()
        {
            _owner = null;
        }

        static void install()
        {
            // The hook is installed at most once; later login locks only swap _owner.
            if (_hook != IntPtr.Zero) return;
            using var module = Process.GetCurrentProcess().MainModule;
            // Thread id 0 hooks every thread on the desktop. The callback runs on the installing
            // thread, which must keep pumping messages for keys to flow.
            _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(module?.ModuleName), 0);
            if (_hook == IntPtr.Zero) wLogger.log($"[KeyLock] Failed to install the keyboard hook. (error={Marshal.GetLastWin32Error()})");
        }

        /// <summary>
        /// The high bit 0x8000 of GetAsyncKeyState means the key is down right now. Ctrl and Shift
        /// are read this way because the hook data only flags Alt.
        /// </summary>
        static bool isDown(Key key) => (GetAsyncKeyState(KeyInterop.VirtualKeyFromKey(key)) & 0x8000) != 0;

        static IntPtr onKey(int code, IntPtr wParam, IntPtr lParam)
        {
            // _owner is read once, so a concurrent enterSessionLock cannot null it halfway through
            // this call.
            var owner = _owner;
            // Negative codes must go straight to the next hook, and key-up messages are never
            // blocked.
            if (code >= 0 && owner != null && ((int)wParam == WM_KEYDOWN || (int)wParam == WM_SYSKEYDOWN))
            {
                var info = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
                var key = KeyInterop.KeyFromVirtualKey(info.vkCode);
                bool alt = (info.flags & LLKHF_ALTDOWN) != 0;
                bool ctrl = isDown(Key.LeftCtrl) || isDown(Key.RightCtrl);
                bool shift = isDown(Key.LeftShift) || isDown(Key.RightShift);

                if (key == Key.U && ctrl && alt && shift)
                {
                    // The dialog is posted rather than run here, so the hook returns at once;
                    // returning 1 swallows the U press.
                    owner.Dispatcher.BeginInvoke(() => openUnlock(owner));
                    return (IntPtr)1;
                }
                if (key is Key.LWin or Key.RWin || (alt && key is Key.Tab or Key.Escape or Key.F4) || (ctrl && key == Key.Escape))
                    return (IntPtr)1;
            }
            return CallNextHookEx(_hook, code, wParam, lParam);
        }

        // 맞는 비밀번호면 로그인 화면은 좌석을 열고, 화면 잠금은 푼다.
        static void openUnlock(Window owner)
        {
            // Stops a second combo from opening another dialog while the first is up, since the
            // modal loop keeps dispatching posted calls. Nothing opens if the owner window is
            // hidden.
            if (_isUnlockOpen || !owner.IsVisible) return;
            _isUnlockOpen = true;
            try
            {
                if (new UnlockWindow { Owner = owner }.ShowDialog() != true) return;
                if (owner is ScreenLockWindow screenLock) screenLock.unlockByStaffKey();
                else if (owner is LoginWindow) UnlockOpen.open();
            }
            finally
            {
                _isUnlockOpen = false;
            }
        }
    }
}
