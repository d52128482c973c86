using System;

namespace Nucleus.Gaming
{
    public static class Globals
    {
        /// <summary>The on-screen display over the main window's screen.</summary>
        public static WPF_OSD MainOSD { get; set; }

        public static IntPtr MainWindowHandle { get; set; }
    }
}
