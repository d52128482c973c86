/*
 * Each test starts the host through HostRun, drives it with post lines and other commands on
 * standard input, and checks the reply lines on standard output. The host log is checked after the
 * using block, once Dispose has ended the process. Settings and the demo handler are written
 * before the host starts. Tests whose log assertions could be satisfied by an earlier run delete
 * the log first.
 */
using Nucleus.Bridge;
using System.IO;
using System.Threading;
using Xunit;

namespace Nucleus.Coop.Host.Tests
{
    /// <summary>The jobs of the running program, driven as a user drives the start command.</summary>
    public class HostTests
    {
        [Fact]
        public void StartsOnTheBundledPageAndAnswersItsInfo()
        {
            // Without this, the log assertions below could pass on lines written by an earlier
            // run.
            File.Delete(HostLog.FilePath);
            using (var host = new HostRun("demo"))
            {
                // The constructor waited for any navigation line; this waits for the bundled page
                // to finish loading successfully.
                host.WaitFor("navigation https://ui.nucleus.example/index.html : completed (success)");
                string reply = host.Call(1, "IAppService", "GetInfo");
                Assert.Contains("\"WebViewVersion\":\"0.0.0.0-standin\"", reply);
                Assert.Contains("\"GameId\":\"demo\"", reply);
                // The expected hash comes from a BridgeHost built in the test process, so the host
                // and the tests must share the same bridge contract for this to match.
                Assert.Contains("\"ContractHash\":\"" + new BridgeHost(new SynchronizationContext(), null, null).ContractHash + "\"", reply);
            }

            // These run after Dispose, when the host has written its log for the whole run,
            // including the error raised when the OSD could not be created.
            Assert.Contains("game=demo)", HostRun.Log);
            Assert.Contains("ready, loading https://ui.nucleus.example/index.html.", HostRun.Log);
            Assert.Contains("[ERROR] Could not create the OSD.", HostRun.Log);
            Assert.DoesNotContain("Windows 8", HostRun.Log);
        }

        [Fact]
        public void QuitSavesThePlacementThatTheNextStartRestores()
        {
            // Writes a placement, starts the host with no arguments, quits it and returns the
            // settings as the host saved them.
            string Run(string placement)
            {
                HostRun.WriteSettings("{\"HostWindowPlacement\":\"" + placement + "\"}");
                using (var host = new HostRun())
                {
                    // The window closes before the reply goes out.
                    host.Send("post {\"id\":1,\"service\":\"IAppService\",\"method\":\"Quit\",\"args\":[]}");
                    // Send is used instead of Call because no reply is awaited; the test only
                    // requires the process to exit within 10 seconds.
                    Assert.True(host.WaitForExit());
                }

                return HostRun.ReadSettings();
            }

            // An on-screen placement comes back unchanged.
            Assert.Contains("\"100,50,1200,700,0\"", Run("100,50,1200,700,0"));
            string centered = Run("9000,9000,1200,700,0");
            // A window far off screen is moved, so the saved settings no longer hold 9000.
            Assert.DoesNotContain("9000", centered);
            // A value that cannot be parsed gives the same saved settings as the off-screen one,
            // so both fall back to the same centered placement.
            Assert.Equal(centered, Run("broken"));
        }

        [Fact]
        public void WindowServiceFollowsMinimizeAndMaximize()
        {
            using (var host = new HostRun())
            {
                host.Call(1, "IWindowService", "Minimize");
                // The event is matched only up to IsMinimized, so any later fields in its data are
                // not checked.
                host.WaitFor("{\"event\":\"IWindowService.StateChanged\",\"data\":{\"IsMaximized\":false,\"IsMinimized\":true");
                Assert.Contains("\"IsMinimized\":true", host.Call(2, "IWindowService", "GetState"));
                host.Call(3, "IWindowService", "ToggleMaximize");
                Assert.Contains("\"IsMaximized\":true", host.Call(4, "IWindowService", "GetState"));
                host.Call(5, "IWindowService", "ToggleMaximize");
                // The second toggle undoes the first, leaving neither flag set.
                Assert.Contains("\"IsMaximized\":false,\"IsMinimized\":false", host.Call(6, "IWindowService", "GetState"));
            }
        }

        [Fact]
        public void OnlyWebLinksAndAbsolutePathsLeaveTheWindow()
        {
            using (var host = new HostRun())
            {
                // A web link is accepted and handed to the browser program found on PATH; the file
                // scheme on the next call is refused.
                Assert.Contains("\"result\":true", host.Call(1, "IAppService", "OpenUrl", "\"https://example.org/a?b=1#c\""));
                host.WaitFor("browser stand-in: open https://example.org/a?b=1#c");
                Assert.Contains("\"result\":false", host.Call(2, "IAppService", "OpenUrl", "\"file:///etc/passwd\""));
                // The path is normalized before it is handed on, so /tmp/../etc reaches the
                // explorer program as /etc.
                Assert.Contains("\"result\":true", host.Call(3, "IAppService", "RevealPath", "\"/tmp/../etc\""));
                host.WaitFor("explorer stand-in: /etc");
                // A relative path and a path containing a double quote are both refused.
                Assert.Contains("\"result\":false", host.Call(4, "IAppService", "RevealPath", "\"etc\""));
                Assert.Contains("\"result\":false", host.Call(5, "IAppService", "RevealPath", "\"/tmp/a\\\"b\""));

                // A navigation the page starts by itself is cancelled and logged, while a clicked
                // link opens in the browser. The scheme and permission lines show which requests
                // the host allows.
                host.Send("navigate https://example.org/script");
                host.WaitFor("navigation https://example.org/script : cancelled");
                host.Send("click https://example.org/user");
                host.WaitFor("browser stand-in: open https://example.org/user");
                host.Send("scheme mailto:a@b.c");
                host.WaitFor("scheme mailto:a@b.c: cancelled");
                host.Send("permission ClipboardRead");
                host.WaitFor("permission ClipboardRead: Allow");
                host.Send("permission Camera");
                host.WaitFor("permission Camera: Deny");
                Assert.DoesNotContain("open https://example.org/script", host.Output);
                // Splitting on the marker gives one more piece than there are matches, so this
                // checks for exactly two openings: the OpenUrl call and the click. The 0 is
                // StringSplitOptions.None.
                Assert.Equal(2, host.Output.Split(new[] { "browser stand-in" }, 0).Length - 1);
            }

            Assert.Contains("Blocked a navigation to https://example.org/script that the user did not start.", HostRun.Log);
        }

        [Fact]
        public void RefusedMessagesGetErrorsAndTheHostGoesOn()
        {
            using (var host = new HostRun())
            {
                // An unknown method and a wrong argument count each come back as an error reply
                // that carries the caller's id.
                Assert.Contains("\"error\":\"Unknown service or method IAppService.Nope.\"", host.Call(1, "IAppService", "Nope"));
                Assert.Contains("\"error\":\"IAppService.OpenUrl takes 1 argument(s), not 0.\"", host.Call(2, "IAppService", "OpenUrl"));
                // Malformed JSON has no id and gets no reply, and the message posted from another
                // origin is dropped. Call 4 then shows the host still answers, and no reply with
                // id 3 ever appears.
                host.Send("post {not json");
                host.Send("post-from https://evil.example/ {\"id\":3,\"service\":\"IAppService\",\"method\":\"GetInfo\",\"args\":[]}");
                Assert.Contains("\"result\":{", host.Call(4, "IAppService", "GetInfo"));
                Assert.DoesNotContain("{\"id\":3,", host.Output);
            }

            Assert.Contains("[WARN] [bridge] Bad message:", HostRun.Log);
            Assert.Contains("[WARN] Dropped a web message from https://evil.example/.", HostRun.Log);
        }

        [Fact]
        public void DebugLogWritesEachBridgeCall()
        {
            // The test runs twice with a fresh log, and expects the debug line only when DebugLog
            // is true.
            foreach (bool debugLog in new[] { true, false })
            {
                File.Delete(HostLog.FilePath);
                HostRun.WriteSettings("{\"DebugLog\":" + (debugLog ? "true" : "false") + "}");
                using (var host = new HostRun())
                {
                    host.Call(1, "IAppService", "GetInfo");
                }

                Assert.Equal(debugLog, HostRun.Log.Contains("[DEBUG] [bridge] Call IAppService.GetInfo (id 1)."));
            }
        }

        [Fact]
        public void EndingASessionBringsTheWindowBack()
        {
            // The game runs for 300 seconds, so it can only be gone before then if the session
            // ends it.
            HostRun.WriteDemoHandler("300");
            using (var host = new HostRun())
            {
                // The arguments are the game id and the player count.
                host.Call(1, "ISessionService", "Start", "\"demo\",2");
                host.Call(2, "ISessionService", "End");
                host.WaitFor("{\"event\":\"ISessionService.Ended\",\"data\":\"demo\"}");
                // The focus change shows that the window came back to the front after the session
                // ended.
                host.WaitFor("\"IsFocused\":true");
            }

            Assert.DoesNotContain("Could not bring the window to the front", HostRun.Log);
        }

        [Fact]
        public void ClosingDuringASessionEndsTheGamesThenTheProgram()
        {
            HostRun.WriteDemoHandler("300");
            using (var host = new HostRun())
            {
                host.Call(1, "ISessionService", "Start", "\"demo\",2");
                // Checked right after the Start reply, so both game processes exist by the time
                // Start answers.
                Assert.Equal(2, HostRun.RunningGames);
                host.Call(2, "IAppService", "Quit");
                // Quitting during a session ends the games before the process exits within 10
                // seconds.
                Assert.True(host.WaitForExit());
                // No window came back: the stand-in window was never brought to the front.
                Assert.DoesNotContain("\"IsFocused\":true", host.Output);
            }

            // Once the host has exited, no game process is left running.
            Assert.Equal(0, HostRun.RunningGames);
            Assert.Contains("Window closed during a session: ending the session, then quitting.", HostRun.Log);
        }
    }
}
