/*
 * Builds HostForm and CompositionRoot on one shared UI thread and drives the page through
 * CoreWebView2 from the test thread with Invoke. A timer closes each modal dialog and counts it,
 * so tests can count the dialogs the window raises without anyone answering them. Open blocks
 * until the page is Ready, and FormClosed disposes the timer and the root and sets closed.
 */
using Microsoft.Web.WebView2.Core;
using Nucleus.Coop.Services;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Nucleus.Coop.Host.Tests
{
    /// <summary>The window and the bridge joined in this process as HostApplication joins them; dialogs are dismissed.</summary>
    public class WindowTests
    {
        /// <summary>One UI thread for all tests: Mono's WindowsFormsSynchronizationContext posts to the first one.</summary>
        private static readonly Control Ui = StartUiThread();

        private HostForm form;
        private bool closed;
        private int dialogsClosed;

        /// <summary>
        /// The control is created on the new thread so it has a handle there before other threads
        /// Invoke on it. ready is set before Application.Run starts the message loop, and a
        /// background thread does not keep the test process alive.
        /// </summary>
        private static Control StartUiThread()
        {
            var ready = new ManualResetEventSlim();
            Control ui = null;
            var thread = new Thread(() =>
            {
                ui = new Control();
                ui.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return ui;
        }

        private void Open()
        {
            Ui.Invoke((Action)(() =>
            {
                HostEnvironment environment = HostEnvironment.Resolve();
                form = new HostForm(environment);
                var root = new CompositionRoot(form, environment);
                // Cancels every dialog over the window.
                var closer = new System.Windows.Forms.Timer { Interval = 300, Enabled = true };
                closer.Tick += (sender, e) =>
                {
                    // The list is copied first because closing a dialog changes OpenForms during
                    // the loop.
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Modal).ToList())
                    {
                        dialog.Close();
                        dialogsClosed++;
                    }
                };
                form.FormClosed += (sender, e) =>
                {
                    closer.Dispose();
                    root.Dispose();
                    closed = true;
                };
                form.Show();
            }));
            // WaitUntil gives up after 300 polls of 50 ms, about fifteen seconds, then fails the
            // assertion.
            WaitUntil(() => form.PageState == UiPageState.Ready);
        }

        /// <summary>
        /// Runs the action on the form's thread, where the WebView core may be used.
        /// </summary>
        private void OnPage(Action<CoreWebView2> action) => form.Invoke((Action)(() => action(form.CoreWebView2)));

        private static void WaitUntil(Func<bool> condition)
        {
            for (var i = 0; i < 300 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void RendererCrashReloadsAndTheFourthInAMinuteCloses()
        {
            Open();
            OnPage(core => core.FailProcess(CoreWebView2ProcessFailedKind.RenderProcessExited));
            // The first crash raises one dialog and the page reloads to Ready.
            WaitUntil(() => dialogsClosed == 1 && form.PageState == UiPageState.Ready);

            for (var crash = 2; crash <= 4; crash++)
            {
                OnPage(core => core.FailProcess(CoreWebView2ProcessFailedKind.RenderProcessExited));
                // The lambda reads crash while WaitUntil runs inside this same iteration, so it
                // always sees the current value.
                WaitUntil(() => dialogsClosed == crash);
            }

            WaitUntil(() => closed);
            // After the fourth crash the window closes by itself and the page state becomes
            // Closed.
            Assert.Equal(UiPageState.Closed, form.PageState);
        }

        [Fact]
        public void PickFileAnswersNullWhenCancelled()
        {
            var page = new StringWriter();
            TextWriter console = Console.Out;
            // Page lines are written from the UI thread while the test reads them here, so the
            // writer is synchronized.
            Console.SetOut(TextWriter.Synchronized(page));
            try
            {
                Open();
                OnPage(core => core.PostWebMessageFromPage(
                    "{\"id\":1,\"service\":\"IDialogsService\",\"method\":\"PickFile\",\"args\":[\"Pick\",\"All files|*.*\"]}"));
                // The timer cancels the file dialog, and the reply carries a null result.
                WaitUntil(() => page.ToString().Contains("page <= {\"id\":1,\"result\":null}"));
                Assert.Equal(1, dialogsClosed);
                form.CloseWindow();
                WaitUntil(() => closed);
            }
            finally
            {
                // Puts back the real console even if the test fails.
                Console.SetOut(console);
            }
        }
    }
}
