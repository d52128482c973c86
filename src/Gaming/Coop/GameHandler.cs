/*
 * Launches one process per player from a game's executable and tracks them with a shared counter.
 * Each exit decrements the counter, and the exit that reaches zero raises Ended at most once. End
 * kills every started process and can wait for the counter to drain. The instance list is locked
 * because End may run on another thread, such as a gamepad polling thread, while Start is adding
 * to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Nucleus.Gaming.Coop
{
    /// <summary>A session: one instance of the game's executable a player.</summary>
    public sealed class GameHandler : IGameHandler
    {
        private readonly GameInfo game;
        private readonly List<Process> instances = new List<Process>();
        /// <summary>
        /// Instances not yet gone. It is set to the full player count up front, so early exits
        /// cannot reach zero before all instances are started.
        /// </summary>
        private int running;
        /// <summary>
        /// 0 until the counter reaches zero, then 1; Interlocked.Exchange lets only one caller see
        /// the 0.
        /// </summary>
        private int ended;

        public GameHandler(GameInfo game)
        {
            this.game = game;
        }

        /// <summary>Raised once, when the last instance has exited.</summary>
        public event EventHandler Ended;

        public bool HasEnded => Volatile.Read(ref ended) != 0;

        public void Start(int players)
        {
            running = players;
            for (var started = 0; started < players; started++)
            {
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo(game.Executable, game.Arguments ?? "")
                    {
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(game.Executable)
                    },
                    EnableRaisingEvents = true
                };
                // Subscribed before Start, so an instance that exits at once is still counted.
                process.Exited += (sender, e) => InstanceGone();
                try
                {
                    process.Start();
                }
                catch (Exception)
                {
                    // The instances that did not start count as gone; the started ones are ended.
                    for (var i = started; i < players; i++) InstanceGone();
                    // E.g. with 3 players, the second start fails at started 1: InstanceGone runs
                    // for 1 and 2, leaving running at 1. Killing the first instance then brings it
                    // to 0 and raises Ended.
                    End(false);
                    throw;
                }

                lock (instances) instances.Add(process);
            }
        }

        public void End(bool wait)
        {
            Process[] all;
            lock (instances) all = instances.ToArray();
            foreach (Process process in all)
            {
                try
                {
                    if (!process.HasExited) process.Kill();
                }
                catch (InvalidOperationException)
                {
                    // It exited in the meantime.
                }
            }

            if (wait)
            {
                // Exited handlers may still be running after WaitForExit returns, so the loop
                // waits until the last exit has been counted.
                foreach (Process process in all) process.WaitForExit();
                while (!HasEnded) Thread.Sleep(10);
            }
        }

        private void InstanceGone()
        {
            if (Interlocked.Decrement(ref running) == 0 && Interlocked.Exchange(ref ended, 1) == 0)
            {
                Ended?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
