/*
 * The test class serves as both the bridge's transport and its host shell: messages go in through
 * BridgeHost.Receive, replies and events collect in sent, log entries in logged, and
 * bring-to-front calls are counted. xUnit builds a new instance for each test, so every test gets
 * a fresh bridge and fresh lists. Game processes, the handler files and GameProfile.I_GameHandler
 * stay shared between tests.
 */
using Nucleus.Bridge;
using Nucleus.Coop.Services;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Coop.InputManagement.Gamepads;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Nucleus.Coop.Host.Tests
{
    /// <summary>Sessions through the bridge, as NucleusServices registers them.</summary>
    public class SessionTests : IBridgeTransport, IHostShell
    {
        private readonly List<string> sent = new List<string>();
        private readonly List<BridgeLogEntry> logged = new List<BridgeLogEntry>();
        private readonly BridgeHost bridge;
        private int broughtToFront;

        public SessionTests()
        {
            // The base SynchronizationContext posts work to the thread pool, so replies can arrive
            // on other threads; the locks and polling below exist for that reason.
            bridge = new BridgeHost(new SynchronizationContext(), entry => { lock (logged) logged.Add(entry); }, null);
            NucleusServices.Register(bridge, this);
            bridge.Attach(this);
        }

        void IBridgeTransport.Send(string json)
        {
            lock (sent) sent.Add(json);
        }

        /// <summary>
        /// Interlocked keeps the count exact when the call comes from a pool thread.
        /// </summary>
        void IHostShell.BringToForeground() => Interlocked.Increment(ref broughtToFront);

        private string Call(int id, string method, string args = "")
        {
            bridge.Receive("{\"id\":" + id + ",\"service\":\"ISessionService\",\"method\":\"" + method + "\",\"args\":[" + args + "]}");
            // Matching the id followed by a comma keeps id 1 from matching a reply for id 12.
            return WaitSent("{\"id\":" + id + ",");
        }

        private string WaitSent(string prefix)
        {
            // Gives up after 200 polls of 50 ms, about ten seconds.
            for (var i = 0; i < 200; i++)
            {
                lock (sent)
                {
                    string found = sent.FirstOrDefault(s => s.StartsWith(prefix));
                    if (found != null) return found;
                }

                Thread.Sleep(50);
            }

            throw new TimeoutException("Nothing sent starting with " + prefix);
        }

        [Fact]
        public void ListsStartsAndEndsASession()
        {
            HostRun.WriteDemoHandler("300");
            string list = Call(1, "ListGames");
            // The handler's relative executable name is reported as an absolute path under the
            // install root.
            Assert.Contains("\"Id\":\"demo\",\"Name\":\"Demo\",\"Executable\":\"" + Path.Combine(HostRun.Root, "handlers", "demo", "game") + "\"", list);
            // A successful Start answers with a null result.
            Assert.Equal("{\"id\":2,\"result\":null}", Call(2, "Start", "\"demo\",2"));
            Assert.Equal(2, HostRun.RunningGames);

            Call(3, "End");
            // By the time End replies, the game processes are gone.
            Assert.Equal(0, HostRun.RunningGames);
            Assert.Equal("{\"event\":\"ISessionService.Ended\",\"data\":\"demo\"}", WaitSent("{\"event\":\"ISessionService.Ended\""));
            // Ending one session brings the window to the front exactly once.
            Assert.Equal(1, broughtToFront);
        }

        [Fact]
        public void RefusedStartsStartNothing()
        {
            HostRun.WriteDemoHandler("300");
            Call(1, "Start", "\"demo\",1");
            // Keeps the first session's handler so the check below can show that the refused
            // starts did not replace it.
            IGameHandler running = GameProfile.I_GameHandler;
            Assert.Equal("{\"id\":2,\"error\":\"A session is already running.\"}", Call(2, "Start", "\"demo\",1"));
            Call(3, "End");

            // The handler allows at most two players, so both 0 and 3 are refused.
            Assert.Contains("\"error\":\"Demo takes 1 to 2 players.\"", Call(4, "Start", "\"demo\",0"));
            Assert.Contains("\"error\":\"Demo takes 1 to 2 players.\"", Call(5, "Start", "\"demo\",3"));
            Assert.Contains("\"error\":\"Unknown game: nope.\"", Call(6, "Start", "\"nope\",1"));
            Assert.Same(running, GameProfile.I_GameHandler);
            Assert.Equal(0, HostRun.RunningGames);
            // The four errors are the second start, the two bad player counts and the unknown
            // game.
            lock (logged) Assert.Equal(4, logged.Count(e => e.Level == BridgeLogLevel.Error));
        }

        [Fact]
        public void GamesThatExitEndTheSession()
        {
            // The game exits after 0.3 seconds, and the Ended event is sent without any End call.
            HostRun.WriteDemoHandler("0.3");
            Call(1, "Start", "\"demo\",2");
            WaitSent("{\"event\":\"ISessionService.Ended\"");
            Assert.True(GameProfile.I_GameHandler.HasEnded);
        }

        [Fact]
        public void BackAndStartOnAPadEndTheSession()
        {
            string pads = Path.GetTempFileName();
            // The variable points the gamepad reader at this file, where each line holds a number
            // followed by button names.
            Environment.SetEnvironmentVariable("XINPUT_STANDIN", pads);
            HostRun.WriteDemoHandler("300");
            Assert.True(GamepadThreads.Start());
            Call(1, "Start", "\"demo\",2");
            // A on one pad and Back alone on another do not end the session; the 300 ms sleep
            // leaves time for the file to be read.
            File.WriteAllText(pads, "1 A\n0 BACK\n");
            Thread.Sleep(300);
            Assert.False(GameProfile.I_GameHandler.HasEnded);

            // Back and Start together on one line end the session.
            File.WriteAllText(pads, "0 BACK START\n");
            WaitSent("{\"event\":\"ISessionService.Ended\"");
            Assert.Equal(0, HostRun.RunningGames);
            File.Delete(pads);
        }
    }
}
