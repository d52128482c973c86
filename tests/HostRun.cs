/*
 * Starts the host executable under mono in the install root as a child process, sends page
 * commands to it on standard input and collects its standard output line by line for tests to
 * search. The constructor blocks until a navigation line appears, so an instance is ready for
 * Send, Call and WaitFor as soon as it is built, and Dispose ends the process and waits for it.
 * Static helpers write or read the settings file and the demo handler in the install root, read
 * the host log and count processes named game. Test parallelization is turned off for the
 * assembly, so tests do not run at the same time against these shared files and process counts.
 */
using Nucleus.Gaming;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nucleus.Coop.Host.Tests
{
    /// <summary>The program as the README starts it: Mono, the stand-ins, the page played on standard input.</summary>
    internal sealed class HostRun : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public HostRun(params string[] args)
        {
            // Arguments are joined with single spaces, so an argument that contains a space
            // reaches the host as two arguments.
            var start = new ProcessStartInfo("mono", "Nucleus.Coop.Host.exe " + string.Join(" ", args))
            {
                WorkingDirectory = InstallPaths.Root,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // The stubs/bin folder, four levels above the install root, is put first on PATH so
            // that programs there are found before any of the same name; ':' is the Unix path
            // separator.
            start.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(InstallPaths.Root, "../../../../stubs/bin"))
                                                 + ":" + Environment.GetEnvironmentVariable("PATH");
            process = Process.Start(start);
            // The handler runs on another thread, so every read or write of lines takes the same
            // lock; a null Data marks the end of the stream and is not stored.
            process.OutputDataReceived += (sender, e) => { lock (lines) { if (e.Data != null) lines.Add(e.Data); } };
            process.BeginOutputReadLine();
            // Throws TimeoutException after 15 seconds if the host never reports a navigation.
            WaitFor("navigation ");
        }

        public static string Root => InstallPaths.Root;

        /// <summary>
        /// Gives an empty string when there is no log file, so Contains assertions fail instead of
        /// throwing.
        /// </summary>
        public static string Log => File.Exists(HostLog.FilePath) ? File.ReadAllText(HostLog.FilePath) : "";

        public void Send(string line)
        {
            // Flush sends the line to the host at once rather than leaving it in the writer's
            // buffer.
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>Posts a call from the page and returns the reply line.</summary>
        public string Call(int id, string service, string method, string args = "")
        {
            // args is inserted raw between the brackets, so callers pass values that are already
            // JSON, separated by commas, such as "\"demo\",2". The match ends with a comma after
            // the id, so waiting for id 1 does not pick up a reply for id 12.
            Send("post {\"id\":" + id + ",\"service\":\"" + service + "\",\"method\":\"" + method + "\",\"args\":[" + args + "]}");
            return WaitFor("page <= {\"id\":" + id + ",");
        }

        /// <summary>
        /// Searches all collected lines from the start on every poll, so a line that an earlier
        /// call already returned matches again.
        /// </summary>
        public string WaitFor(string text, int timeoutMs = 15000)
        {
            var wait = Stopwatch.StartNew();
            while (wait.ElapsedMilliseconds < timeoutMs)
            {
                lock (lines)
                {
                    // The first matching line wins, so later lines with the same text are never
                    // returned.
                    string found = lines.FirstOrDefault(l => l.Contains(text));
                    if (found != null) return found;
                }

                Thread.Sleep(50);
            }

            // The exception message carries the whole output, which shows what the host printed
            // before the wait ran out.
            throw new TimeoutException("No line with " + text + " in:\n" + Output);
        }

        public string Output
        {
            get { lock (lines) return string.Join("\n", lines); }
        }

        public bool WaitForExit(int timeoutMs = 10000) => process.WaitForExit(timeoutMs);

        public void Dispose()
        {
            // Kills the host only if it is still running, then waits, so the log and settings are
            // complete when a test reads them after the using block.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }

        /// <summary>Writes content/settings.json; null removes it.</summary>
        public static void WriteSettings(string json)
        {
            string path = Path.Combine(Root, "content", "settings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A null json deletes the file; File.Delete does not throw when the file is already
            // gone.
            if (json == null) File.Delete(path); else File.WriteAllText(path, json);
        }

        public static string ReadSettings() => File.ReadAllText(Path.Combine(Root, "content", "settings.json"));

        /// <summary>handlers/demo: a copy of sleep named "game", so its instances can be counted.</summary>
        public static void WriteDemoHandler(string seconds)
        {
            string folder = Path.Combine(Root, "handlers", "demo");
            Directory.CreateDirectory(folder);
            // The executable is copied only once, while handler.json is rewritten on each call, so
            // the seconds passed here become the game's run time through Arguments.
            if (!File.Exists(Path.Combine(folder, "game"))) File.Copy("/bin/sleep", Path.Combine(folder, "game"));
            File.WriteAllText(Path.Combine(folder, "handler.json"),
                "{\"Name\":\"Demo\",\"Executable\":\"game\",\"Arguments\":\"" + seconds + "\",\"MaxPlayers\":2}");
        }

        /// <summary>
        /// Counts every process named game on the machine, not just the children of one run.
        /// </summary>
        public static int RunningGames => Process.GetProcessesByName("game").Length;
    }
}
