using Nucleus.Coop.Host.Services;
using Nucleus.Gaming;
using Nucleus.Gaming.App.Settings;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Coop.InputManagement.Gamepads;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Nucleus.Coop.Host
{
    /// <summary>
    /// Startup and window-close handling of the host: the form's shown hook
    /// (OSD + gamepad threads), ending a running session before quitting on
    /// close, and the hard process exit.
    /// </summary>
    internal static class HostApplication
    {
        /// <summary>
        /// Upper bound of the wait after End; the process is killed once it passes.
        /// </summary>
        private static readonly TimeSpan SessionEndTimeout = TimeSpan.FromSeconds(90);
        /// <summary>
        /// 0 while running, 1 once an exit starts; never reset to 0.
        /// </summary>
        private static int exiting;

        /// <summary>True once an exit is in progress: the form then closes for real.</summary>
        public static bool IsExiting { get { return Volatile.Read(ref exiting) != 0; } }

        public static void Run()
        {
            // Per-monitor DPI for this thread only, set before any window is created.
            HostNative.TryEnablePerMonitorV2ForThread();

            HostEnvironment environment = HostEnvironment.Resolve();
            HostLog.Info(string.Format("Starting the web UI (debug={0}, start={1}, game={2}).",
                environment.IsDebug, environment.StartUri, HostStartup.GameId ?? "none"));

            using (var form = new HostForm(environment))
            {
                form.FormClosing += OnFormClosing;
                form.Shown += OnFirstShown;

                // The composition root lives for the whole message loop.
                using (new CompositionRoot(form, environment))
                {
                    Application.Run(form);
                }
            }

            // Exit kills the process, so nothing runs after this call.
            Exit();
        }

        /// <summary>The form is up: create the native OSD and start the gamepads.</summary>
        private static void OnFirstShown(object sender, EventArgs e)
        {
            var form = (HostForm)sender;
            // Unhooked at once so the OSD and gamepad threads are created at most once.
            form.Shown -= OnFirstShown;

            // An OSD failure is only logged; the gamepads still start.
            try
            {
                // Sized to the screen that holds the form.
                Globals.MainOSD = new WPF_OSD(Screen.FromHandle(form.Handle).Bounds);
            }
            catch (Exception ex)
            {
                HostLog.Error("Could not create the OSD.", ex);
            }

            StartGamepadThreads();
        }

        private static void StartGamepadThreads()
        {
            try
            {
                // False is logged as an OS limit and startup continues.
                if (!GamepadThreads.Start())
                {
                    HostLog.Info("Gamepad shortcuts need Windows 8 or later.");
                }
            }
            catch (Exception ex)
            {
                HostLog.Error("Could not start the gamepad threads.", ex);
            }
        }

        /// <summary>Closing while a session runs: end the session first, then quit for real.</summary>
        private static void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            IGameHandler handler = GameProfile.I_GameHandler;
            if (handler == null || handler.HasEnded)
            {
                return; // no running session: close normally
            }

            // The close is cancelled in every session case; the process ends through Kill, not
            // through the form closing.
            e.Cancel = true;
            // Only the first caller sees 0; later closes are cancelled and ignored, and IsExiting
            // stays true.
            if (Interlocked.Exchange(ref exiting, 1) != 0) return; // a second close attempt is ignored

            HostLog.Info("Window closed during a session: ending the session, then quitting.");
            ((Form)sender).Hide();
            // Teardown runs off the UI thread so the message loop keeps running for up to 90
            // seconds.
            Task.Run(() =>
            {
                try
                {
                    // End(false) throwing still falls through to the wait and the kill.
                    handler.End(false);
                }
                catch (Exception error)
                {
                    HostLog.Error("Ending the session failed.", error);
                }

                // Give the session teardown a bounded time to finish…
                var wait = Stopwatch.StartNew();
                // Polls every 100 ms, about 900 checks before the 90-second timeout.
                while (!handler.HasEnded && wait.Elapsed < SessionEndTimeout)
                {
                    Thread.Sleep(100);
                }

                if (!handler.HasEnded)
                {
                    HostLog.Warning("The session did not end in time; quitting anyway.");
                }

                Kill(); // …then quit even if a teardown step is stuck.
            });
        }

        private static void Exit()
        {
            // Sets the flag so IsExiting reads true while the process is being killed.
            Interlocked.Exchange(ref exiting, 1);
            Kill();
        }

        private static void Kill()
        {
            // Pause briefly, then stop the process hard.
            Thread.Sleep(200);
            // Ends the process at once; no code after this call runs.
            Process.GetCurrentProcess().Kill();
        }
    }
}
