/*
 * Win32 constants, structs and P/Invoke signatures for window messages, hit testing, showing and
 * positioning windows, DWM frames, monitors, DPI and app bars. The DPI helpers catch a missing DLL
 * or entry point on older Windows and fall back to 96. The word helpers sign-extend packed
 * coordinates; e.g. an lParam of 0xFFF60014 splits into x 20 and y -10, as happens on monitors
 * left of or above the primary one.
 */
using System;
using System.Runtime.InteropServices;

namespace Nucleus.Coop.Host
{
    /// <summary>Win32 declarations used by the host window.</summary>
    internal static class HostNative
    {
        /// <summary>
        /// Message ids to compare against a window procedure's msg value.
        /// </summary>
        public const int WM_ACTIVATE = 0x0006;
        public const int WM_GETMINMAXINFO = 0x0024;
        public const int WM_WINDOWPOSCHANGED = 0x0047;
        public const int WM_NCCALCSIZE = 0x0083;
        public const int WM_NCHITTEST = 0x0084;
        public const int WM_DPICHANGED = 0x02E0;

        /// <summary>
        /// Low word of WM_ACTIVATE's wParam; any other value means the window is being activated.
        /// </summary>
        public const int WA_INACTIVE = 0;
        public const int WA_CLICKACTIVE = 2;

        /// <summary>
        /// nCmdShow values for ShowWindow; SW_RESTORE returns a minimized or maximized window to
        /// its normal size.
        /// </summary>
        public const int SW_MAXIMIZE = 3;
        public const int SW_MINIMIZE = 6;
        public const int SW_RESTORE = 9;

        /// <summary>
        /// Bit flags for SetWindowPos, combined with |. SWP_FRAMECHANGED makes Windows send
        /// WM_NCCALCSIZE again, so a changed frame takes effect.
        /// </summary>
        public const uint SWP_NOSIZE = 0x0001;
        public const uint SWP_NOMOVE = 0x0002;
        public const uint SWP_NOZORDER = 0x0004;
        public const uint SWP_NOACTIVATE = 0x0010;
        public const uint SWP_FRAMECHANGED = 0x0020;

        /// <summary>
        /// Values returned from WM_NCHITTEST: HTCAPTION makes an area drag the window, the edge and
        /// corner codes resize it, and HTCLIENT leaves input to the content.
        /// </summary>
        public const int HTCLIENT = 1;
        public const int HTCAPTION = 2;
        public const int HTLEFT = 10;
        public const int HTRIGHT = 11;
        public const int HTTOP = 12;
        public const int HTTOPLEFT = 13;
        public const int HTTOPRIGHT = 14;
        public const int HTBOTTOM = 15;
        public const int HTBOTTOMLEFT = 16;
        public const int HTBOTTOMRIGHT = 17;

        /// <summary>
        /// Makes MonitorFrom* return the closest monitor instead of null for points or rectangles
        /// off every screen.
        /// </summary>
        public const uint MONITOR_DEFAULTTONEAREST = 2;

        public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;

        // ABE_* edges for SHAppBarMessage.
        public const int ABEdge_Left = 0;
        public const int ABEdge_Top = 1;
        public const int ABEdge_Right = 2;
        public const int ABEdge_Bottom = 3;

        /// <summary>
        /// ABM_* pick the SHAppBarMessage operation, ABS_AUTOHIDE is a bit in ABM_GETSTATE's
        /// result, and MDT_EFFECTIVE_DPI asks for the scaled DPI.
        /// </summary>
        private const int ABM_GETSTATE = 0x04;
        private const int ABM_GETAUTOHIDEBAREX = 0x0B;
        private const int ABS_AUTOHIDE = 0x01;
        private const int MDT_EFFECTIVE_DPI = 0;

        /// <summary>
        /// These structs are marshaled to and from native code, so their field order and sizes must
        /// stay as declared.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            /// <summary>
            /// Right and Bottom lie just past the rectangle, so width is Right minus Left.
            /// </summary>
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NCCALCSIZE_PARAMS
        {
            /// <summary>
            /// On WM_NCCALCSIZE with wParam true, rgrc0 holds the proposed window rectangle and, on
            /// return, the client area.
            /// </summary>
            public RECT rgrc0;
            public RECT rgrc1;
            public RECT rgrc2;
            public IntPtr lppos;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MONITORINFO
        {
            /// <summary>
            /// Must be set to the struct's size before GetMonitorInfo, or the call fails.
            /// </summary>
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MINMAXINFO
        {
            /// <summary>
            /// Filled on WM_GETMINMAXINFO; ptMaxSize and ptMaxPosition set the maximized size and
            /// position.
            /// </summary>
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MARGINS
        {
            public int cxLeftWidth;
            public int cxRightWidth;
            public int cyTopHeight;
            public int cyBottomHeight;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct APPBARDATA
        {
            /// <summary>
            /// Set from Marshal.SizeOf, which counts the pointer-sized fields, so one declaration
            /// fits both 32-bit and 64-bit processes.
            /// </summary>
            public int cbSize;
            public IntPtr hWnd;
            public uint uCallbackMessage;
            public uint uEdge;
            public RECT rc;
            public IntPtr lParam;
        }

        [DllImport("user32.dll")]
        public static extern bool IsZoomed(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// With SetLastError, Marshal.GetLastWin32Error reports the cause of a failed call for
        /// every import marked that way.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetFocus();

        [DllImport("user32.dll")]
        public static extern bool IsChild(IntPtr hWndParent, IntPtr hWnd);

        /// <summary>
        /// Takes thread ids such as those from GetWindowThreadProcessId and GetCurrentThreadId;
        /// fAttach false undoes an earlier attach.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        /// <summary>
        /// IntPtr.Zero for processId skips the process id and returns only the thread id.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        public static extern IntPtr MonitorFromRect(ref RECT rect, uint flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO info);

        [DllImport("dwmapi.dll")]
        public static extern int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref MARGINS margins);

        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hWnd, int attr, ref int value, int size);

        [DllImport("user32.dll")]
        private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr hMonitor, int dpiType, out uint dpiX, out uint dpiY);

        [DllImport("shell32.dll")]
        private static extern UIntPtr SHAppBarMessage(uint message, ref APPBARDATA data);

        /// <summary>Low word of a message parameter as a signed 16-bit value.</summary>
        public static int LoWordSigned(IntPtr value) => unchecked((short)(long)value);

        /// <summary>High word of a message parameter as a signed 16-bit value.</summary>
        public static int HiWordSigned(IntPtr value) => unchecked((short)((long)value >> 16));

        /// <summary>Per-monitor v2 DPI awareness for this thread; ignored before Windows 10 1703.</summary>
        public static void TryEnablePerMonitorV2ForThread()
        {
            try
            {
                // Affects windows this thread creates afterwards. The returned previous context is
                // ignored, and a null return leaves the thread as it was.
                SetThreadDpiAwarenessContext(new IntPtr(-4)); // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
            }
            catch (EntryPointNotFoundException)
            {
            }
            catch (DllNotFoundException)
            {
            }
        }

        /// <summary>DPI of the window's monitor, 96 when unknown.</summary>
        public static int GetWindowDpi(IntPtr hwnd)
        {
            try
            {
                var dpi = (int)GetDpiForWindow(hwnd);
                // GetDpiForWindow returns 0 for an invalid handle, which also maps to 96.
                return dpi > 0 ? dpi : 96;
            }
            catch (EntryPointNotFoundException)
            {
                return 96;
            }
            catch (DllNotFoundException)
            {
                return 96;
            }
        }

        /// <summary>Effective DPI of the monitor nearest to a screen point, 96 when unknown.</summary>
        public static int GetDpiForPoint(int x, int y)
        {
            try
            {
                // Uses the nearest monitor, so a point outside every screen still yields a DPI;
                // e.g. a monitor at 150% scaling reports 144.
                var monitor = MonitorFromPoint(new POINT { X = x, Y = y }, MONITOR_DEFAULTTONEAREST);
                // GetDpiForMonitor returns an HRESULT, where 0 means success; only dpiX is used.
                if (monitor != IntPtr.Zero
                    && GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var dpiX, out _) == 0
                    && dpiX > 0)
                {
                    return (int)dpiX;
                }
            }
            catch (EntryPointNotFoundException)
            {
            }
            catch (DllNotFoundException)
            {
            }

            return 96;
        }

        public static bool IsTaskbarAutoHide()
        {
            var data = new APPBARDATA { cbSize = Marshal.SizeOf(typeof(APPBARDATA)) };
            // The result is a bit set and only the auto-hide bit is tested.
            return ((ulong)SHAppBarMessage(ABM_GETSTATE, ref data) & ABS_AUTOHIDE) != 0;
        }

        /// <summary>True when an auto-hide appbar sits on that edge of the monitor.</summary>
        public static bool HasAutoHideTaskbar(int edge, RECT monitor)
        {
            var data = new APPBARDATA
                           {
                               cbSize = Marshal.SizeOf(typeof(APPBARDATA)),
                               uEdge = (uint)edge,
                               rc = monitor
                           };
            // The call returns the auto-hide bar's window handle on that edge of the given monitor
            // rectangle, or zero when there is none.
            return SHAppBarMessage(ABM_GETAUTOHIDEBAREX, ref data) != UIntPtr.Zero;
        }
    }
}
