/*
 * Hosts a WebView2 page in a WinForms window whose client area covers the whole window.
 * WM_NCCALCSIZE removes the frame, WM_NCHITTEST turns a thin padded strip along the edges into
 * resize zones, and WM_GETMINMAXINFO and WM_DPICHANGED keep the minimum size and that strip in
 * physical pixels for the current DPI. The constructor restores the saved placement or centres a
 * default size. OnLoad then creates the WebView2 environment, configures settings, folder mappings
 * and handlers, raises CoreWebView2Ready and navigates to the start URI. Page state sits in an int
 * read and written through Volatile, so other threads can poll it. Process failures reload or
 * recreate the control, and closing saves the placement and disposes the WebView before the form
 * finishes closing.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Nucleus.Coop.Services;
using Nucleus.Gaming;
using Nucleus.Gaming.App.Settings;
using Nucleus.Gaming.Localization;

namespace Nucleus.Coop.Host
{
    /// <summary>
    /// Main window of the application: WinForms hosting WebView2, with an
    /// edge-to-edge client area (WM_NCCALCSIZE) that DWM resize, shadow and
    /// Snap Layouts keep intact.
    /// </summary>
    internal sealed class HostForm : Form
    {
        /// <summary>DIP of resize grip along the window edges (hit test, DWM).</summary>
        public const int BezelDip = 6;

        /// <summary>
        /// Used as the window text, as the caption of every message box here and as the value of
        /// WindowTitle, whatever Text later holds.
        /// </summary>
        private const string DefaultTitle = "Nucleus Co-op";
        /// <summary>
        /// RecoverFromCrash closes the window once the number of crashes counted inside one minute
        /// exceeds this. With 3, the fourth crash within a minute closes it.
        /// </summary>
        private const int MaxCrashesPerMinute = 3;

        /// <summary>
        /// Handled together with WM_ACTIVATE in WndProc so that focus changes from switching
        /// applications also refresh the snapshot.
        /// </summary>
        private const int WM_ACTIVATEAPP = 0x001C;

        /// <summary>
        /// Scaled by the current DPI and capped by the work area in GetMinimumSizePx. At 144 DPI
        /// this gives 1650 x 1020 px unless the monitor's work area is smaller.
        /// </summary>
        private static readonly Size MinimumSizeDip = new Size(1100, 680);
        /// <summary>
        /// Used only when no usable saved placement exists. It is scaled by the DPI at the centre
        /// of the primary work area and clamped to that area.
        /// </summary>
        private static readonly Size DefaultSizeDip = new Size(1360, 840);

        /// <summary>
        /// Supplies the user data folder, the debug flag and remote debugging port, the start URI,
        /// the three folder mappings and the IsAppUri check that the navigation handlers rely on.
        /// </summary>
        private readonly HostEnvironment environment;

        /// <summary>
        /// Replaced by RecreateWebView and set to null by DisposeWebView. Async code captures it
        /// first and compares it afterwards (view != webView) to notice that the control was
        /// swapped during an await.
        /// </summary>
        private WebView2 webView;

        // Normal size and position (restore), paired with the maximized state.
        private Rectangle normalBounds;
        /// <summary>
        /// Updated by TrackNormalBounds only while not minimized, so during minimization it still
        /// records whether the window was maximized before. SavePlacement uses it to save the
        /// maximized flag for a minimized window.
        /// </summary>
        private bool restoreToMaximized;
        /// <summary>
        /// Set from WM_ACTIVATE. It gates FocusPage and EnsurePageFocusAsync and is one of the
        /// conditions for the snapshot's focused flag.
        /// </summary>
        private bool isActive;
        /// <summary>
        /// Set once a close is not cancelled. Async continuations, crash recovery and focus helpers
        /// check it so they do not act on a window that is going away.
        /// </summary>
        private bool isClosing;
        /// <summary>
        /// True while the unresponsive prompt is shown. Its modal loop keeps dispatching posted
        /// callbacks, so further RenderProcessUnresponsive reports would otherwise open more
        /// prompts on top.
        /// </summary>
        private bool unresponsivePromptOpen;
        /// <summary>
        /// True only while the base class processes WM_WINDOWPOSCHANGED; SetBoundsCore ignores
        /// bounds requests during that span.
        /// </summary>
        private bool inWindowPosChanged;

        /// <summary>
        /// Together with firstCrashUtc this forms a sliding one-minute crash window for
        /// RecoverFromCrash.
        /// </summary>
        private int crashCount;
        private DateTime firstCrashUtc;
        /// <summary>
        /// Last snapshot passed to listeners. RaiseWindowStateChangedIfNeeded compares against it
        /// so WindowStateChanged fires only when a value actually differs.
        /// </summary>
        private HostWindowSnapshot lastSnapshot;

        // Application page state (UiPageState); it is read from any thread.
        private int pageState = (int)UiPageState.Loading;

        /// <summary>
        /// Starts at 96 (100 %) until OnHandleCreated reads the real window DPI. WM_DPICHANGED
        /// updates it, and ScaleDip and the snapshot scale are both derived from it.
        /// </summary>
        private int dpi = 96;

        /// <summary>
        /// Placement is applied before the WebView is added. ApplyInitialPlacement derives its own
        /// scale from the monitor, because the dpi field may still hold its initial 96 here.
        /// </summary>
        public HostForm(HostEnvironment environment)
        {
            this.environment = environment;

            Text = DefaultTitle;
            Icon = LoadAppIcon();

            BackColor = Color.Black;
            ForeColor = Color.White;

            FormBorderStyle = FormBorderStyle.Sizable;
            ControlBox = true;
            MinimizeBox = true;
            MaximizeBox = true;

            // DIP scaling is done by hand through ScaleDip and the DIP constants, so WinForms must
            // not scale the form a second time.
            AutoScaleMode = AutoScaleMode.None;
            // Manual makes the form keep the Bounds set by ApplyInitialPlacement instead of
            // choosing a position itself.
            StartPosition = FormStartPosition.Manual;

            ApplyInitialPlacement();
            CreateWebViewControl();
        }

        /// <summary>
        /// Raised after the settings and handlers are configured and before the first Navigate, so
        /// subscribers can attach to the core before any page loads.
        /// </summary>
        public event EventHandler<CoreWebView2> CoreWebView2Ready;
        /// <summary>
        /// Raised from DisposeWebView while the core still exists, both on close and before a
        /// recreate. Exceptions from handlers are logged and disposal continues.
        /// </summary>
        public event EventHandler<CoreWebView2> CoreWebView2Closing;

        /// <summary>Maximize/minimize state changed (it starts in the WndProc thread).</summary>
        public event EventHandler WindowStateChanged;

        /// <summary>
        /// The enum is stored as an int so the Volatile int overloads can publish it. A reader on
        /// another thread sees the latest value without taking a lock.
        /// </summary>
        public UiPageState PageState => (UiPageState)System.Threading.Volatile.Read(ref pageState);

        private void SetPageState(UiPageState state)
        {
            // Written only on the UI thread by the navigation, failure and closing paths; the
            // volatile write pairs with the read in PageState.
            System.Threading.Volatile.Write(ref pageState, (int)state);
        }

        /// <summary>
        /// Null before StartWebViewAsync finishes, after DisposeWebView, and while a recreate is in
        /// progress.
        /// </summary>
        public CoreWebView2 CoreWebView2 => webView?.CoreWebView2;

        public string WebViewVersion
        {
            get
            {
                try
                {
                    // With a live core this reports the version actually running; otherwise it
                    // asks for the installed runtime version. Any exception, for example when no
                    // runtime is installed, turns into an empty string.
                    var core = CoreWebView2;
                    return core != null
                               ? core.Environment.BrowserVersionString
                               : CoreWebView2Environment.GetAvailableBrowserVersionString();
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Window state snapshot for the UI. It is read from the pipe worker
        /// thread: IsZoomed/IsIconic are thread-safe and GetForegroundWindow
        /// is just a comparison.
        /// </summary>
        public HostWindowSnapshot GetSnapshot()
        {
            // Reading Handle on a form without a handle would create one, possibly from the worker
            // thread. Every native call is therefore guarded by IsHandleCreated.
            var handle = IsHandleCreated;
            var minimized = handle && HostNative.IsIconic(Handle);
            // Focused requires all four conditions: a handle, WM_ACTIVATE reporting active, not
            // minimized, and being the foreground window.
            var focused = handle
                          && isActive
                          && !minimized
                          && HostNative.GetForegroundWindow() == Handle;
            // The last value is the DPI scale factor; for example 144 DPI gives 1.5.
            return new HostWindowSnapshot(
                handle && HostNative.IsZoomed(Handle),
                minimized,
                focused,
                dpi / 96.0);
        }

        /// <summary>
        /// ShowWindow on the handle, so the call goes through the same path as the system minimize
        /// command.
        /// </summary>
        public void MinimizeWindow() => HostNative.ShowWindow(Handle, HostNative.SW_MINIMIZE);

        public void ToggleMaximizeWindow()
        {
            // Restores when currently zoomed and maximizes otherwise; the resulting resize reaches
            // listeners through OnSizeChanged.
            HostNative.ShowWindow(Handle, HostNative.IsZoomed(Handle) ? HostNative.SW_RESTORE : HostNative.SW_MAXIMIZE);
        }

        /// <summary>
        /// Brings the window to the front and gives the page keyboard focus:
        /// when focus is outside the WebView, gamepad navigation
        /// (data-gamepad-focusable) does not respond.
        /// </summary>
        public void BringToForeground()
        {
            // Reading Handle here creates the handle if it does not exist yet.
            var hwnd = Handle;

            // Windows takes the foreground from the background process:
            // attach the input thread to the foreground window for a moment.
            if (HostNative.GetForegroundWindow() != hwnd && !HostNative.SetForegroundWindow(hwnd))
            {
                // The foreground window is read again because the failed SetForegroundWindow may
                // have changed it. No foreground window gives thread id 0, and then no attach is
                // tried.
                var foreground = HostNative.GetForegroundWindow();
                // GetWindowThreadProcessId returns the thread that owns the foreground window; the
                // process id output is not requested.
                uint foreThread = foreground == IntPtr.Zero
                    ? 0
                    : HostNative.GetWindowThreadProcessId(foreground, IntPtr.Zero);
                uint currentThread = HostNative.GetCurrentThreadId();
                // Attaching is skipped when the foreground window already belongs to this thread.
                // The result is kept so the detach in finally runs only when an attach really
                // happened.
                bool attached = foreThread != 0
                                && foreThread != currentThread
                                && HostNative.AttachThreadInput(currentThread, foreThread, true);
                try
                {
                    // BringWindowToTop is tried first so the window is raised in Z order even if
                    // the following foreground change is refused.
                    HostNative.BringWindowToTop(hwnd);
                    if (!HostNative.SetForegroundWindow(hwnd))
                    {
                        // Attach didn't work either (e.g. blocked foreground
                        // lock): the window is still in the taskbar.
                        HostLog.Info("Could not bring the window to the front after the session.");
                    }
                }
                finally
                {
                    // Detaching in finally ensures the two threads' input queues are never left
                    // joined, even if a call above throws.
                    if (attached)
                    {
                        HostNative.AttachThreadInput(currentThread, foreThread, false);
                    }
                }
            }

            // Focus is set at once and then checked again later by the fire-and-forget
            // EnsurePageFocusAsync, which catches its own exceptions.
            FocusPage();
            EnsurePageFocusAsync();
        }

        /// <summary>
        /// SetFocus right after SetForegroundWindow can race the foreground
        /// change and not take: we check once the window is active and
        /// re-attempt for a few moments if focus isn't in the page.
        /// </summary>
        private async void EnsurePageFocusAsync()
        {
            // Being async void, any exception escaping would go to the synchronization context, so
            // the whole body is wrapped. It makes at most three checks, 200 ms apart, about 600 ms
            // in all.
            try
            {
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    // Each attempt waits first, which gives the foreground change time to settle
                    // before the first check.
                    await Task.Delay(200);
                    var core = webView?.CoreWebView2;
                    // It stops quietly when the window is closing, the core is gone, the window
                    // lost activation or the page is not Ready, since setting focus then would be
                    // pointless or would steal it back.
                    if (isClosing || IsDisposed || core == null || !isActive
                        || PageState != UiPageState.Ready)
                    {
                        return;
                    }

                    // document.hasFocus(): the document considers it has focus
                    // (single-call CDP round-trip).
                    var hasFocus = await core.ExecuteScriptAsync("document.hasFocus()");
                    // ExecuteScriptAsync returns the result as JSON, so a boolean true arrives as
                    // the exact string "true"; anything else counts as no focus.
                    if (hasFocus == "true")
                    {
                        return;
                    }

                    // webView is read again after the await because a recreate may have replaced
                    // or disposed the control in the meantime.
                    var view = webView;
                    if (view != null && !view.IsDisposed)
                    {
                        // Moving Win32 focus to the form first makes the following view.Focus() a
                        // real focus change, the same reset that FocusPage performs.
                        HostNative.SetFocus(Handle);
                        view.Focus();
                    }
                }

                // Reached only after all three attempts found that the document did not report
                // focus.
                HostLog.Info("The page still has no keyboard focus after the session: gamepad navigation needs a click.");
            }
            catch (Exception ex)
            {
                HostLog.Warning("Could not check the page focus: " + ex.Message);
            }
        }

        private void FocusPage()
        {
            // Focus is only moved while the window is active and the control has a live core, so a
            // background window never grabs keyboard focus.
            var view = webView;
            if (isClosing || IsDisposed || view == null || view.IsDisposed || !view.IsHandleCreated
                || view.CoreWebView2 == null || !isActive)
            {
                return;
            }

            try
            {
                // GetFocus reports the focused window of this thread's input queue, or zero when
                // that queue has none.
                var focus = HostNative.GetFocus();
                if (focus != IntPtr.Zero && focus != view.Handle && HostNative.IsChild(view.Handle, focus))
                {
                    // Focus is already inside the WebView (an <input> with
                    // focus): don't steal it.
                    return;
                }

                if (focus == view.Handle)
                {
                    // Window focus is on the WebView control itself, but the
                    // inner HWND_Chrome may be the one with the keyboard
                    // target: we reset it at the Win32 level before
                    // view.Focus() (which would no-op if the control believes
                    // it already has focus).
                    HostNative.SetFocus(Handle);
                }

                // Exceptions are logged rather than thrown because this runs from posted callbacks
                // and from BringToForeground.
                view.Focus();
            }
            catch (Exception ex)
            {
                HostLog.Warning("Could not focus the page: " + ex.Message);
            }
        }

        /// <summary>Closes the window from the UI thread, for deferred actions.</summary>
        public void CloseWindow()
        {
            // BeginInvoke needs a window handle. The check avoids posting to a form without one,
            // and the post lets callers on other threads or inside event handlers close safely.
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke((Action)Close);
            }
        }

        /// <summary>
        /// Always the constant title, independent of the current Text.
        /// </summary>
        public string WindowTitle => DefaultTitle;

        /// <summary>
        /// Runs once the native window exists: the real DPI is read, the bezel padding and DWM
        /// attributes are applied, and a frame change makes Windows recalculate the non-client
        /// area.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // Publishes the handle through Globals.MainWindowHandle for code outside this form.
            Globals.MainWindowHandle = Handle;

            dpi = HostNative.GetWindowDpi(Handle);
            UpdateBezel();

            ApplyDwmAttributes();

            // It forces WM_NCCALCSIZE/NCHITTEST: the client area covers the
            // whole window and the edges resize using the real frames.
            HostNative.SetWindowPos(
                Handle,
                IntPtr.Zero,
                0,
                0,
                0,
                0,
                HostNative.SWP_FRAMECHANGED | HostNative.SWP_NOMOVE | HostNative.SWP_NOSIZE | HostNative.SWP_NOZORDER
                | HostNative.SWP_NOACTIVATE);
        }

        /// <summary>
        /// The listed messages are consumed here; all others go to the base class.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                // Only the WParam != 0 form carries NCCALCSIZE_PARAMS; the plain RECT form falls
                // through to the base class.
                case HostNative.WM_NCCALCSIZE when m.WParam != IntPtr.Zero:
                    // TRUE: the client area covers the whole window, there is no border.
                    OnNcCalcSize(ref m);
                    return;

                case HostNative.WM_NCHITTEST:
                    // The base class is not called, so the hit-test result is entirely HitTest's
                    // choice.
                    m.Result = new IntPtr(HitTest(m.HWnd, m.LParam));
                    return;

                case HostNative.WM_GETMINMAXINFO:
                    // Form adjusts the system minimum to its default border:
                    // reapply ours (scaled to DIP) over that result.
                    base.WndProc(ref m);
                    // Runs after the base class so our physical-pixel minimum overwrites whatever
                    // the Form wrote into MINMAXINFO.
                    ApplyMinimumTrackSize(m.HWnd, m.LParam);
                    return;

                case HostNative.WM_DPICHANGED:
                    // Not passed to the base class, so the Form's own DPI handling does not run;
                    // OnDpiChangedMessage applies the suggested rectangle itself.
                    OnDpiChangedMessage(ref m);
                    return;

                case HostNative.WM_ACTIVATE:
                case WM_ACTIVATEAPP:
                    base.WndProc(ref m);
                    if (m.Msg == HostNative.WM_ACTIVATE)
                    {
                        // The low word of WParam holds the activation kind: inactive, active, or
                        // activated by a mouse click.
                        int activation = HostNative.LoWordSigned(m.WParam) & 0xFFFF;
                        isActive = activation != HostNative.WA_INACTIVE;
                        // Posted rather than called so focus is set after activation has finished.
                        if (activation == HostNative.WA_CLICKACTIVE && IsHandleCreated)
                        {
                            // A click on the title bar or border may not land
                            // in the WebView: gamepad navigation takes focus.
                            BeginInvoke((Action)FocusPage);
                        }
                    }

                    if (IsHandleCreated)
                    {
                        // Activation changes the snapshot: report it once the
                        // message has been handled.
                        BeginInvoke((Action)RaiseWindowStateChangedIfNeeded);
                    }
                    return;

                case HostNative.WM_WINDOWPOSCHANGED:
                    // Don't push the DIP-sized bounds Windows computes for
                    // the new DPI back into the Form.
                    inWindowPosChanged = true;
                    try
                    {
                        base.WndProc(ref m);
                    }
                    finally
                    {
                        inWindowPosChanged = false;
                    }
                    return;
            }

            base.WndProc(ref m);
        }

        protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
        {
            // Returning here drops any bounds the Form tries to apply while WM_WINDOWPOSCHANGED is
            // processed; the window keeps the rectangle Windows already gave it.
            if (inWindowPosChanged)
            {
                // Windows already placed the window: don't apply the bounds again.
                return;
            }

            base.SetBoundsCore(x, y, width, height, specified);
        }

        /// <summary>Zeroes non-client calculation: no frame, no caption.</summary>
        private void OnNcCalcSize(ref Message m)
        {
            // When not maximized, rgrc0 stays as proposed and the zero result makes the whole
            // window rectangle the client area.
            if (HostNative.IsZoomed(m.HWnd))
            {
                // Maximized: Windows lets the window extend past the work
                // area (maximized-shadow padding), which cuts off the bottom
                // bar and part of the web UI. Limit the client area to the
                // work area of the monitor it covers.
                var csp = (HostNative.NCCALCSIZE_PARAMS)Marshal.PtrToStructure(
                    m.LParam, typeof(HostNative.NCCALCSIZE_PARAMS));
                // The proposed rectangle picks the monitor; NEAREST still returns a monitor when
                // the rectangle lies partly off-screen.
                var monitor = HostNative.MonitorFromRect(
                    ref csp.rgrc0,
                    HostNative.MONITOR_DEFAULTTONEAREST);
                var info = new HostNative.MONITORINFO
                               {
                                   cbSize = Marshal.SizeOf(typeof(HostNative.MONITORINFO))
                               };
                // If the monitor lookup fails, the proposed rectangle is kept unchanged.
                if (monitor != IntPtr.Zero && HostNative.GetMonitorInfo(monitor, ref info))
                {
                    var work = info.rcWork;

                    // With an auto-hide taskbar, the whole screen is available:
                    // leave 1px on the edges where the taskbar can appear
                    // (rule from Chromium's GetWorkAreaInsetByScreenEdge_Win).
                    if (HostNative.IsTaskbarAutoHide())
                    {
                        // Only the first edge found to carry an auto-hide taskbar is inset. For
                        // example, a 1920x1080 work area with one on the bottom gets Bottom
                        // reduced from 1080 to 1079.
                        if (HostNative.HasAutoHideTaskbar(HostNative.ABEdge_Bottom, info.rcMonitor))
                        {
                            work.Bottom--;
                        }
                        else if (HostNative.HasAutoHideTaskbar(HostNative.ABEdge_Top, info.rcMonitor))
                        {
                            work.Top++;
                        }
                        else if (HostNative.HasAutoHideTaskbar(HostNative.ABEdge_Left, info.rcMonitor))
                        {
                            work.Left++;
                        }
                        else if (HostNative.HasAutoHideTaskbar(HostNative.ABEdge_Right, info.rcMonitor))
                        {
                            work.Right--;
                        }
                    }

                    // The adjusted work area becomes the client rectangle that Windows uses for
                    // the maximized window.
                    csp.rgrc0 = work;
                    Marshal.StructureToPtr(csp, m.LParam, false);
                }
            }

            // Zero with WParam != 0 tells Windows that rgrc0 is the final client rectangle, with
            // no non-client border.
            m.Result = IntPtr.Zero;
        }

        /// <summary>
        /// Hit-testing over the whole window: corners, edges and client area.
        /// The title bar (caption) is part of the UI: app-region: drag in HTML.
        /// </summary>
        private int HitTest(IntPtr hwnd, IntPtr lParam)
        {
            // LParam holds signed screen coordinates; multi-monitor setups can make them negative.
            // Since the client area covers the whole window, client coordinates equal window
            // coordinates.
            var cursor = PointToClient(new Point(HostNative.LoWordSigned(lParam), HostNative.HiWordSigned(lParam)));
            var clientSize = ClientSize;
            // Resize strip width in pixels, never below 1. For example, 6 DIP at 144 DPI gives 9
            // px.
            var frame = Math.Max(1, ScaleDip(BezelDip));

            // Maximized: no resize, the DWM border extends off-screen
            // (the work area was limited in WM_NCCALCSIZE).
            if (HostNative.IsZoomed(hwnd))
            {
                // A maximized window cannot be resized, so the top strip acts as caption, which
                // allows dragging to restore, and everything else is client.
                return cursor.Y < frame ? HostNative.HTCAPTION : HostNative.HTCLIENT;
            }

            bool top = cursor.Y < frame;
            bool bottom = cursor.Y >= clientSize.Height - frame;
            bool left = cursor.X < frame;
            bool right = cursor.X >= clientSize.Width - frame;

            // Points outside the edge strips go to the client.
            if (!top && !bottom && !left && !right)
            {
                return HostNative.HTCLIENT;
            }

            // Corner zones reach three strips along each edge, so with a 9 px strip the diagonal
            // cursor starts 27 px from a corner.
            int grip = frame * 3;
            bool leftCorner = cursor.X < grip;
            bool rightCorner = cursor.X >= clientSize.Width - grip;
            bool topCorner = cursor.Y < grip;
            bool bottomCorner = cursor.Y >= clientSize.Height - grip;

            // Corners are tested before plain edges. On a window smaller than two corner zones the
            // earlier checks win, top-left first.
            if ((top && leftCorner) || (left && topCorner))
            {
                return HostNative.HTTOPLEFT;
            }

            if ((top && rightCorner) || (right && topCorner))
            {
                return HostNative.HTTOPRIGHT;
            }

            if ((bottom && leftCorner) || (left && bottomCorner))
            {
                return HostNative.HTBOTTOMLEFT;
            }

            if ((bottom && rightCorner) || (right && bottomCorner))
            {
                return HostNative.HTBOTTOMRIGHT;
            }

            if (top)
            {
                return HostNative.HTTOP;
            }

            if (bottom)
            {
                return HostNative.HTBOTTOM;
            }

            // At this point neither top nor bottom is set, so exactly one of left or right holds.
            return left ? HostNative.HTLEFT : HostNative.HTRIGHT;
        }

        /// <summary>
        /// WM_GETMINMAXINFO coords are physical px: the minimum size must be
        /// scaled to the DPI of the window being resized.
        /// </summary>
        private void ApplyMinimumTrackSize(IntPtr hwnd, IntPtr lParam)
        {
            // Only the minimum track size is replaced; the other MINMAXINFO fields keep the values
            // the base class wrote.
            var mmi = (HostNative.MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(HostNative.MINMAXINFO));
            var min = GetMinimumSizePx(hwnd);
            mmi.ptMinTrackSize.X = min.Width;
            mmi.ptMinTrackSize.Y = min.Height;
            Marshal.StructureToPtr(mmi, lParam, false);
        }

        /// <summary>Per-monitor DPI: the window resizes to the DIP-scaled rectangle.</summary>
        private void OnDpiChangedMessage(ref Message m)
        {
            // The low word of WParam carries the new X DPI. It is clamped to at least 96 so
            // ScaleDip never shrinks values.
            dpi = Math.Max(96, HostNative.LoWordSigned(m.WParam));
            // LParam points to the rectangle Windows suggests for the new DPI, in physical pixels.
            var rect = (HostNative.RECT)Marshal.PtrToStructure(m.LParam, typeof(HostNative.RECT));

            // Adjust the bezel BEFORE resizing: WebView2 observes the WinForms
            // client area and reacts to the padding change by resizing its own
            // HWND (RasterizationScale set, WebViewSize resize). Moving it
            // afterwards gave it two different sizes: DWM squashed the old one
            // in the gap (stretching region) until the next recompositing.
            UpdateBezel();
            // Applies the suggested rectangle as is. Ignoring it would leave the window at its old
            // pixel size on the new monitor.
            HostNative.SetWindowPos(
                m.HWnd,
                IntPtr.Zero,
                rect.Left,
                rect.Top,
                rect.Right - rect.Left,
                rect.Bottom - rect.Top,
                HostNative.SWP_NOZORDER | HostNative.SWP_NOACTIVATE);
            // Zero marks the message as handled.
            m.Result = IntPtr.Zero;
            // The DPI change alters the snapshot scale, so listeners are told without waiting for
            // a size message.
            RaiseWindowStateChangedIfNeeded();
        }

        /// <summary>
        /// Must run after the handle exists. Frame extension keeps DWM drawing the border and
        /// shadow for the borderless client area.
        /// </summary>
        private void ApplyDwmAttributes()
        {
            try
            {
                // A pixel of the frame so the window keeps a 1px border.
                var margins = new HostNative.MARGINS { cyBottomHeight = 1 };
                HostNative.DwmExtendFrameIntoClientArea(Handle, ref margins);

                // 1 turns on the immersive dark mode attribute for the parts DWM draws.
                int dark = 1;
                HostNative.DwmSetWindowAttribute(Handle, HostNative.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));

                int corners = 2; // DWMWCP_ROUND
                HostNative.DwmSetWindowAttribute(Handle, HostNative.DWMWA_WINDOW_CORNER_PREFERENCE, ref corners, sizeof(int));
            }
            catch (DllNotFoundException)
            {
                // The Dwm* APIs exist on Vista+; the application targets modern Windows.
            }
        }

        /// <summary>
        /// The padding leaves a strip of the form around the docked WebView. Mouse input there
        /// reaches this form's WM_NCHITTEST and therefore the resize zones.
        /// </summary>
        private void UpdateBezel()
        {
            var bezel = ScaleDip(BezelDip);
            // Assigning Padding triggers layout, so it is only set when the value actually
            // changes.
            if (Padding.All != bezel)
            {
                Padding = new Padding(bezel);
            }
        }

        /// <summary>
        /// Math.Round uses banker's rounding. For example, 6 DIP at 120 DPI gives 7.5, which rounds
        /// to 8, and at 144 DPI gives 9.
        /// </summary>
        private int ScaleDip(int value) => (int)Math.Round(value * dpi / 96.0);

        private Size GetMinimumSizePx(IntPtr hwnd)
        {
            // The minimum is capped by the work area of the window's screen, so the window can
            // still fit on a small monitor.
            var workArea = Screen.FromHandle(hwnd).WorkingArea;
            return new Size(Math.Min(ScaleDip(MinimumSizeDip.Width), workArea.Width),
                            Math.Min(ScaleDip(MinimumSizeDip.Height), workArea.Height));
        }

        private void ApplyInitialPlacement()
        {
            // A saved placement is used only if it parses and at least part of it lies on a
            // current screen; otherwise the centred default follows.
            if (TryParsePlacement(App_Misc.HostWindowPlacement, out var bounds, out var maximized) && IsReachable(bounds))
            {
                // normalBounds takes the same rectangle, so restoring from maximized returns to
                // the saved normal size.
                Bounds = bounds;
                normalBounds = bounds;
                if (maximized)
                {
                    // Shown maximized and restored with its size: it goes
                    // straight to WindowState and avoids state artifacts.
                    WindowState = FormWindowState.Maximized;
                }

                return;
            }

            // Fallback: the default size is centred on the primary monitor's work area.
            var workArea = Screen.PrimaryScreen.WorkingArea;
            // The DPI is measured at the centre of that work area because the dpi field is not
            // updated until the handle exists.
            var scale = HostNative.GetDpiForPoint(
                            workArea.X + workArea.Width / 2,
                            workArea.Y + workArea.Height / 2) / 96.0;
            // The size is truncated, not rounded. For example, 1360x840 at scale 1.25 gives
            // 1700x1050, and each side is then clamped to the work area.
            var size = new Size(
                Math.Min((int)(DefaultSizeDip.Width * scale), workArea.Width),
                Math.Min((int)(DefaultSizeDip.Height * scale), workArea.Height));
            Bounds = new Rectangle(
                workArea.X + (workArea.Width - size.Width) / 2,
                workArea.Y + (workArea.Height - size.Height) / 2,
                size.Width,
                size.Height);
            normalBounds = Bounds;
        }

        /// <summary>
        /// Expects exactly five comma-separated integers in invariant culture: x, y, width, height
        /// and a maximized flag where any nonzero value means maximized. For example,
        /// "100,50,1360,840,1" yields (100,50,1360,840) maximized. Null, blank input or a width
        /// below 200 or height below 150 returns false.
        /// </summary>
        private static bool TryParsePlacement(string value, out Rectangle bounds, out bool maximized)
        {
            bounds = Rectangle.Empty;
            maximized = false;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var parts = value.Split(',');
            var fields = new int[5];
            if (parts.Length != 5)
            {
                return false;
            }

            for (var i = 0; i < parts.Length; i++)
            {
                // Each part is trimmed, so spaces after commas are accepted. One unparsable part
                // rejects the whole value.
                if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out fields[i]))
                {
                    return false;
                }
            }

            if (fields[2] < 200 || fields[3] < 150)
            {
                return false;
            }

            bounds = new Rectangle(fields[0], fields[1], fields[2], fields[3]);
            maximized = fields[4] != 0;
            return true;
        }

        private static bool IsReachable(Rectangle bounds)
        {
            // The saved rectangle must overlap some screen's work area by at least 160x80 px. A
            // window with only a 100 px wide sliver on screen is therefore rejected.
            foreach (var screen in Screen.AllScreens)
            {
                var intersection = Rectangle.Intersect(screen.WorkingArea, bounds);
                if (intersection.Width >= 160 && intersection.Height >= 80)
                {
                    return true;
                }
            }

            return false;
        }

        private void SavePlacement()
        {
            try
            {
                // Prefers the tracked normal bounds, because Bounds of a maximized window is the
                // maximized rectangle. Bounds is used only while normalBounds is still empty.
                var bounds = normalBounds.Width > 0 ? normalBounds : Bounds;
                // Counted as maximized when zoomed now, or when minimized from a maximized state.
                bool maximized = HostNative.IsZoomed(Handle)
                                 || (HostNative.IsIconic(Handle) && restoreToMaximized);
                App_Misc.HostWindowPlacement = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0},{1},{2},{3},{4}",
                    bounds.X,
                    bounds.Y,
                    bounds.Width,
                    bounds.Height,
                    maximized ? 1 : 0);
            }
            catch (Exception ex)
            {
                // Failures are logged so closing still goes ahead.
                HostLog.Warning("Could not save the window placement: " + ex.Message);
            }
        }

        private void TrackNormalBounds()
        {
            // Called from move and size events, which can occur before the handle exists; the
            // IsZoomed and IsIconic queries need a handle.
            if (!IsHandleCreated)
            {
                return;
            }

            bool maximized = HostNative.IsZoomed(Handle);
            bool minimized = HostNative.IsIconic(Handle);
            if (!minimized)
            {
                restoreToMaximized = maximized;
            }

            // Only a window that is neither maximized nor minimized updates normalBounds, so a
            // maximize or minimize never overwrites the restore size.
            if (!maximized && !minimized)
            {
                normalBounds = Bounds;
            }
        }

        /// <summary>
        /// Moves update the restore bounds but do not notify listeners, since position is not part
        /// of the snapshot.
        /// </summary>
        protected override void OnMove(EventArgs e)
        {
            base.OnMove(e);
            TrackNormalBounds();
        }

        /// <summary>
        /// Maximize, minimize and restore all arrive as size changes; this is the main trigger for
        /// WindowStateChanged.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            TrackNormalBounds();
            RaiseWindowStateChangedIfNeeded();
        }

        private void RaiseWindowStateChangedIfNeeded()
        {
            // Without a handle GetSnapshot would return all-false values, so no event is raised
            // before the window exists.
            if (!IsHandleCreated)
            {
                return;
            }

            // Also covers focus (WM_ACTIVATE / WM_ACTIVATEAPP), which changes
            // the snapshot on the same thread.
            var snapshot = GetSnapshot();
            if (snapshot.Equals(lastSnapshot))
            {
                return;
            }

            lastSnapshot = snapshot;
            WindowStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The placement is saved only while visible, where Handle already exists and the bounds
        /// reflect what the user saw.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (Visible)
            {
                SavePlacement();
            }

            // The base class runs FormClosing handlers first; the state only flips to Closed if
            // none of them cancelled.
            base.OnFormClosing(e);
            if (!e.Cancel)
            {
                isClosing = true;
                SetPageState(UiPageState.Closed);
            }
        }

        /// <summary>
        /// Runs after closing can no longer be cancelled.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Dispose WebView2 before closing its message pump (and the
            // user-data CoreWebView2Environment lock).
            DisposeWebView();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Only the control is created here; its CoreWebView2 does not exist until
        /// StartWebViewAsync awaits EnsureCoreWebView2Async.
        /// </summary>
        private void CreateWebViewControl()
        {
            webView = new WebView2
                          {
                              Dock = DockStyle.Fill,
                              BackColor = Color.Black,
                              // Color painted behind the content before navigation and in gaps.
                              DefaultBackgroundColor = Color.Black
                          };
            Controls.Add(webView);
        }

        private void DisposeWebView()
        {
            if (webView == null)
            {
                return;
            }

            // The field is cleared before raising CoreWebView2Closing, so handlers and pending
            // async continuations already see the control as gone and a second call returns
            // immediately.
            var view = webView;
            webView = null;

            var core = view.CoreWebView2;
            if (core != null)
            {
                try
                {
                    CoreWebView2Closing?.Invoke(this, core);
                }
                catch (Exception ex)
                {
                    HostLog.Error("CoreWebView2Closing handler failed.", ex);
                }
            }

            // The control is removed from the form before disposal so the form's layout no longer
            // references it.
            Controls.Remove(view);
            view.Dispose();
        }

        /// <summary>
        /// Fire-and-forget as async void; StartWebViewAsync handles its own start failures.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            await StartWebViewAsync();
        }

        private async Task StartWebViewAsync()
        {
            // The control is captured so that after each await the code can tell whether a
            // recreate replaced it.
            var view = webView;
            CoreWebView2 core;
            try
            {
                // Allows audio playback without a user gesture.
                string arguments = "--autoplay-policy=no-user-gesture-required";
                // The port is appended only when the environment provides one, formatted in
                // invariant culture.
                if (environment.RemoteDebuggingPort.HasValue)
                {
                    arguments += " --remote-debugging-port=" + environment.RemoteDebuggingPort.Value.ToString(CultureInfo.InvariantCulture);
                }

                var options = new CoreWebView2EnvironmentOptions
                                  {
                                      AdditionalBrowserArguments = arguments
                                  };
                // A null browser folder selects the installed runtime, and the environment's user
                // data folder holds the profile.
                var coreEnvironment = await CoreWebView2Environment.CreateAsync(
                                         null,
                                         environment.UserDataFolder,
                                         options);
                await view.EnsureCoreWebView2Async(coreEnvironment);
            }
            catch (WebView2RuntimeNotFoundException ex)
            {
                // A missing runtime cannot be fixed by retrying, so the user is offered the
                // download page and the window closes.
                HostLog.Error("The WebView2 runtime is not installed.", ex);
                SetPageState(UiPageState.Closed);
                ShowRuntimeMissing();
                Close();
                return;
            }
            catch (Exception ex)
            {
                // A failure after closing began or after the control was replaced is dropped
                // without logging or prompting.
                if (isClosing || IsDisposed || view != webView)
                {
                    return;
                }

                HostLog.Error("WebView2 initialization failed.", ex);
                SetPageState(UiPageState.Closed);
                // Retry builds a fresh control and starts again; Cancel closes the window.
                if (MessageBox.Show(
                        this,
                        I18n.T("engine.host.interface.startFailed", new { message = ex.Message }),
                        DefaultTitle,
                        MessageBoxButtons.RetryCancel,
                        MessageBoxIcon.Error) == DialogResult.Retry)
                {
                    RecreateWebView();
                    return;
                }

                Close();
                return;
            }

            // The window may have closed, or the control may have been replaced, while
            // initialization was awaited.
            if (isClosing || IsDisposed || view != webView)
            {
                return;
            }

            core = view.CoreWebView2;
            ConfigureCoreWebView2(core);

            HostLog.Info("WebView2 " + core.Environment.BrowserVersionString + " ready, loading " + environment.StartUri + ".");
            CoreWebView2Ready?.Invoke(this, core);
            // AbsoluteUri passes the full escaped form of the start URI.
            core.Navigate(environment.StartUri.AbsoluteUri);
            view.Focus();
        }

        private void ConfigureCoreWebView2(CoreWebView2 core)
        {
            // Dev tools, default context menus and browser accelerator keys are enabled only in
            // debug builds of the environment.
            var debugTools = environment.IsDebug;
            var settings = core.Settings;
            settings.AreDevToolsEnabled = debugTools;
            settings.AreDefaultContextMenusEnabled = debugTools;
            settings.AreBrowserAcceleratorKeysEnabled = debugTools;
            // The page talks to the host through web messages only; host objects are not exposed
            // to script.
            settings.AreHostObjectsAllowed = false;
            settings.IsWebMessageEnabled = true;
            settings.IsScriptEnabled = true;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsPinchZoomEnabled = false;
            settings.IsSwipeNavigationEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;

            try
            {
                // Lets app-region: drag in the page act as the caption
                // (DWM caption drag and resize).
                settings.IsNonClientRegionSupportEnabled = true;
            }
            catch (Exception ex)
            {
                // Older runtime: the page's drag region won't work.
                HostLog.Warning("The WebView2 runtime does not support app-region (update it): " + ex.Message);
            }

            // Deny keeps other origins from reading the UI folder, Allow lets any origin load
            // assets, and DenyCors allows plain loads of handler files while refusing CORS
            // requests to them.
            MapFolder(core, HostEnvironment.UiHost, environment.WebUiFolder, CoreWebView2HostResourceAccessKind.Deny);
            MapFolder(core, HostEnvironment.AssetsHost, environment.AssetsFolder, CoreWebView2HostResourceAccessKind.Allow);
            MapFolder(
                core,
                HostEnvironment.HandlersHost,
                environment.HandlersFolder,
                CoreWebView2HostResourceAccessKind.DenyCors);

            // Handlers are attached once per core; a recreated control gets a new core that is
            // configured again.
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += OnNewWindowRequested;
            core.LaunchingExternalUriScheme += OnLaunchingExternalUriScheme;
            core.PermissionRequested += OnPermissionRequested;
            core.ProcessFailed += OnProcessFailed;
            core.NavigationCompleted += OnNavigationCompleted;
        }

        /// <summary>
        /// A failed mapping is logged and skipped, so the page loads without that host rather than
        /// initialization failing.
        /// </summary>
        private static void MapFolder(
            CoreWebView2 core,
            string host,
            string folder,
            CoreWebView2HostResourceAccessKind access)
        {
            try
            {
                core.SetVirtualHostNameToFolderMapping(host, folder, access);
            }
            catch (Exception ex)
            {
                HostLog.Error("Could not map https://" + host + "/ to " + folder + ".", ex);
            }
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // App URIs proceed and mark the page Loading until OnNavigationCompleted reports
            // Ready.
            if (environment.IsAppUri(e.Uri))
            {
                SetPageState(UiPageState.Loading);
                return;
            }

            // Every other navigation is cancelled inside the WebView and passed on to OpenOutside.
            e.Cancel = true;
            OpenOutside(e.Uri, e.IsUserInitiated, "navigation");
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Handled is always set without supplying a window, so the WebView never opens a popup
            // of its own.
            e.Handled = true;
            OpenOutside(e.Uri, e.IsUserInitiated, "new window");
        }

        /// <summary>
        /// Two gates apply: the request must come from a user action, and
        /// ExternalLauncher.ParseWebUrl must accept the URI. Only then does it open in the default
        /// browser.
        /// </summary>
        private static void OpenOutside(string uri, bool userInitiated, string kind)
        {
            if (!userInitiated)
            {
                HostLog.Warning("Blocked a " + kind + " to " + uri + " that the user did not start.");
                return;
            }

            if (ExternalLauncher.ParseWebUrl(uri) == null)
            {
                HostLog.Warning("Blocked a " + kind + " to " + uri + ".");
                return;
            }

            HostLog.Info("Opening " + uri + " in the default browser (" + kind + ").");
            ExternalLauncher.TryOpenUrl(uri);
        }

        private void OnLaunchingExternalUriScheme(object sender, CoreWebView2LaunchingExternalUriSchemeEventArgs e)
        {
            // Every external protocol launch is cancelled and logged.
            e.Cancel = true;
            HostLog.Warning("Blocked external protocol " + e.Uri + ".");
        }

        private void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            // Only clipboard read requested by an app URI is allowed; every other permission and
            // origin is denied.
            bool allow = e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead
                         && environment.IsAppUri(e.Uri);
            e.State = allow ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            if (!allow)
            {
                HostLog.Info("Denied permission " + e.PermissionKind + " to " + e.Uri + ".");
            }
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Ready is set only when the completed document's source is an app URI.
            if (e.IsSuccess)
            {
                if (environment.IsAppUri((sender as CoreWebView2)?.Source))
                {
                    SetPageState(UiPageState.Ready);
                }
            }
            else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                // Errors on the app host or on external pages.
                SetPageState(UiPageState.Closed);
                HostLog.Warning("UI navigation failed: " + e.WebErrorStatus + " (HTTP " + e.HttpStatusCode + ").");
            }
        }

        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            HostLog.Error("WebView2 process failure: kind="
                          + e.ProcessFailedKind
                          + ", reason="
                          + e.Reason
                          + ", exit code="
                          + e.ExitCode
                          + ", process="
                          + e.ProcessDescription
                          + ".");

            // Only the three exit and hang kinds lead to action; other failure kinds are just
            // logged above. Recovery is posted so it runs after this handler returns.
            switch (e.ProcessFailedKind)
            {
                case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                    SetPageState(UiPageState.Closed);
                    BeginInvoke((Action)(() => RecoverFromCrash(browserProcessExited: true)));
                    break;

                case CoreWebView2ProcessFailedKind.RenderProcessExited:
                    SetPageState(UiPageState.Closed);
                    BeginInvoke((Action)(() => RecoverFromCrash(browserProcessExited: false)));
                    break;

                case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                    BeginInvoke((Action)OnRendererUnresponsive);
                    break;
            }
        }

        private void RecoverFromCrash(bool browserProcessExited)
        {
            // A crash reported while the window closes is ignored.
            if (isClosing || IsDisposed)
            {
                return;
            }

            var now = DateTime.UtcNow;
            // The count restarts when this is the first crash or more than a minute passed since
            // the window's first crash. With crashes at 0, 20, 40 and 50 s, the fourth exceeds 3
            // and closes the window; a crash at 70 s would instead start a new count of 1.
            if (crashCount == 0 || now - firstCrashUtc > TimeSpan.FromMinutes(1))
            {
                crashCount = 0;
                firstCrashUtc = now;
            }

            crashCount++;
            if (crashCount > MaxCrashesPerMinute)
            {
                MessageBox.Show(
                    this, I18n.T("engine.host.interface.keepsCrashing", new { path = @"content\app.log" }), DefaultTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            MessageBox.Show(
                this, I18n.T("engine.host.interface.crashed", null), DefaultTitle,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // After the browser process exits, the core cannot be reused, so the whole control is
            // rebuilt; a renderer exit only needs a reload.
            if (browserProcessExited || webView?.CoreWebView2 == null)
            {
                RecreateWebView();
            }
            else
            {
                ReloadUi();
            }
        }

        private void OnRendererUnresponsive()
        {
            // Skips when closing or when a prompt is already open.
            if (isClosing || IsDisposed || unresponsivePromptOpen)
            {
                return;
            }

            unresponsivePromptOpen = true;
            try
            {
                if (MessageBox.Show(
                        this,
                        I18n.T("engine.host.interface.notResponding", null),
                        DefaultTitle,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning)
                    == DialogResult.Yes)
                {
                    // The prompt is modal, so the window may have started closing while it was
                    // shown.
                    if (!isClosing && !IsDisposed)
                    {
                        ReloadUi();
                    }
                }
            }
            finally
            {
                unresponsivePromptOpen = false;
            }
        }

        private void ReloadUi()
        {
            // Does nothing without a core.
            var core = webView?.CoreWebView2;
            if (core == null)
            {
                return;
            }

            // An app page is reloaded in place; any other source is replaced by the start page.
            if (environment.IsAppUri(core.Source))
            {
                core.Reload();
            }
            else
            {
                core.Navigate(environment.StartUri.AbsoluteUri);
            }
        }

        private void RecreateWebView()
        {
            // The old control is disposed first so its CoreWebView2Closing handlers run before the
            // new one appears.
            DisposeWebView();
            CreateWebViewControl();
            // The start is posted so it runs after the current message. As an async lambda cast to
            // Action it is async void, so failures are caught and logged here.
            BeginInvoke((Action)(async () =>
                                     {
                                         try
                                         {
                                             await StartWebViewAsync();
                                         }
                                         catch (Exception ex)
                                         {
                                             HostLog.Error("Restarting the WebView2 failed.", ex);
                                         }
                                     }));
        }

        private void ShowRuntimeMissing()
        {
            // Yes opens the WebView2 download page in the default browser; No just returns, and
            // the caller closes the window.
            var result = MessageBox.Show(
                this,
                I18n.T("engine.host.interface.runtimeMissing", null),
                DefaultTitle,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Error);
            if (result == DialogResult.Yes)
            {
                ExternalLauncher.TryOpenUrl("https://developer.microsoft.com/microsoft-edge/webview2/");
            }
        }

        /// <summary>Icon of the running executable (also the taskbar icon).</summary>
        private static Icon LoadAppIcon()
        {
            try
            {
                // Takes the icon associated with the running executable's file; any failure,
                // including reading MainModule, returns null.
                return Icon.ExtractAssociatedIcon(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
