using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Nucleus.Gaming
{
    /// <summary>
    /// The on-screen display: a borderless, transparent, topmost, click-through WPF window over
    /// the given screen bounds, created hidden. The class holds no WPF-typed member, so it loads
    /// where WPF is missing and only its constructor fails there.
    /// </summary>
    public sealed class WPF_OSD
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int WS_EX_LAYERED = 0x80000;

        private readonly object window;

        public WPF_OSD(Rectangle bounds)
        {
            window = CreateWindow(bounds);
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static object CreateWindow(Rectangle bounds)
        {
            var osd = new System.Windows.Window
            {
                WindowStyle = System.Windows.WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                IsHitTestVisible = false,
                WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                Left = bounds.Left,
                Top = bounds.Top,
                Width = bounds.Width,
                Height = bounds.Height
            };

            // The handle is created without showing the window; clicks go through it.
            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(osd).EnsureHandle();
            SetWindowLong(handle, GWL_EXSTYLE,
                GetWindowLong(handle, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW);
            return osd;
        }
    }
}
