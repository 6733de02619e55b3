/*
 * Sets window style, position and stacking through user32, using each WPF window's native handle.
 * preventActivation marks a window so it never takes focus, and moveTo places it in physical
 * pixels. bringToTopmost and placeBelow change only the stacking order.
 * tryGetOtherProcessForeground reports whether another process owns the foreground window, so a
 * caller can then put a window beneath it.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TelneRen.Utils
{
    // 창의 겹침 순서와 자리를 user32 로 맞춘다.
    public static class WindowZOrder
    {
        const int GWL_EXSTYLE = -20;
        const int WS_EX_NOACTIVATE = 0x08000000;
        const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int index);
        [DllImport("user32.dll")] static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr value);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        /// <summary>
        /// EnsureHandle creates the native window if it does not exist yet, so these calls work
        /// before Show.
        /// </summary>
        static IntPtr handle(Window window) => new WindowInteropHelper(window).EnsureHandle();

        // 덮개는 초점을 가져가지 않는다
        public static void preventActivation(Window window)
        {
            IntPtr hwnd = handle(window);
            // The style is read, changed and written back, which keeps the other extended style
            // bits.
            SetWindowLongPtr(hwnd, GWL_EXSTYLE, (IntPtr)((long)GetWindowLongPtr(hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE));
        }

        // 물리 픽셀 (WinForms Screen.Bounds)
        public static void moveTo(Window window, int x, int y, int width, int height)
            => SetWindowPos(handle(window), IntPtr.Zero, x, y, width, height, SWP_NOZORDER | SWP_NOACTIVATE);

        /// <summary>
        /// HWND_TOPMOST is -1. SWP_NOMOVE and SWP_NOSIZE make the zero coordinates and size
        /// ignored.
        /// </summary>
        public static void bringToTopmost(Window window)
            => SetWindowPos(handle(window), HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);

        // 다른 프로세스의 창(예: 게임)이 앞에 있는지
        public static bool tryGetOtherProcessForeground(out nint hwnd)
        {
            hwnd = GetForegroundWindow();
            // No foreground window reads as 0. For this process's own window, false is returned
            // but the out handle is still set.
            if (hwnd == 0) return false;
            GetWindowThreadProcessId(hwnd, out uint processId);
            return processId != (uint)Environment.ProcessId;
        }

        /// <summary>
        /// The window is placed directly below other in the stacking order, without moving,
        /// resizing or activating it.
        /// </summary>
        public static void placeBelow(Window window, nint other)
            => SetWindowPos(handle(window), other, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }
}
