/*
 * Calls the host's rules directly in the test process: how the environment chooses its start page
 * and debug port from a file in webui and an environment variable, which links and paths the
 * launcher accepts, and how I18n fills its texts. The file and the variable are shared by the
 * whole process, so the finally block removes both.
 */
using Nucleus.Gaming.Localization;
using System;
using System.IO;
using Xunit;

namespace Nucleus.Coop.Host.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RulesTests
    {
        [Fact]
        public void DebugBuildFollowsTheDevServerFileAndTheDebugPort()
        {
            string file = Path.Combine(HostRun.Root, "webui", HostEnvironment.DevServerFileName);
            try
            {
                // The blank first line and the spaces around the address are skipped, and only the
                // first non-empty line is used.
                File.WriteAllText(file, "\n  http://127.0.0.1:5173/  \nhttp://ignored/\n");
                Environment.SetEnvironmentVariable(HostEnvironment.DebugPortVariable, "9222");
                HostEnvironment env = HostEnvironment.Resolve();
                Assert.True(env.IsDebug);
                Assert.Equal("http://127.0.0.1:5173/", env.StartUri.AbsoluteUri);
                // The origin keeps the scheme, host and port but drops the trailing slash and the
                // path.
                Assert.Equal("http://127.0.0.1:5173", env.StartOrigin);
                Assert.Equal(9222, env.RemoteDebuggingPort);
                Assert.True(env.IsAppUri("http://127.0.0.1:5173/page"));
                // The bundled page's origin stays an app origin next to the dev server, and host
                // names are compared without regard to case.
                Assert.True(env.IsAppUri("https://UI.nucleus.example/index.html"));
                Assert.Contains("Loading the UI from the dev server http://127.0.0.1:5173/", HostRun.Log);

                // A file address in the dev server file is not taken, so the start page falls back
                // to StartUrl and the dev server is no longer an app origin.
                File.WriteAllText(file, "file:///etc/passwd");
                // "abc" is not a number and 70000 is above 65535, the largest TCP port; each is
                // logged and ignored.
                foreach (string port in new[] { "abc", "70000" })
                {
                    Environment.SetEnvironmentVariable(HostEnvironment.DebugPortVariable, port);
                    env = HostEnvironment.Resolve();
                    Assert.Null(env.RemoteDebuggingPort);
                    Assert.Contains("Ignoring " + HostEnvironment.DebugPortVariable + "=" + port + ": not a TCP port.", HostRun.Log);
                }

                Assert.Equal(HostEnvironment.StartUrl, env.StartUri.AbsoluteUri);
                Assert.False(env.IsAppUri("http://127.0.0.1:5173/page"));
                // The file scheme is refused even with the app's host name, and text that is not a
                // URI gives false rather than throwing.
                Assert.False(env.IsAppUri("file:///ui.nucleus.example/index.html"));
                Assert.False(env.IsAppUri("not a uri"));
            }
            finally
            {
                // Restores the shared state even when an assertion fails, so later tests resolve
                // without a dev server or debug port.
                File.Delete(file);
                Environment.SetEnvironmentVariable(HostEnvironment.DebugPortVariable, null);
            }
        }

        [Fact]
        public void ExternalLauncherTakesOnlyWebUrlsAndPlainAbsolutePaths()
        {
            // Surrounding spaces are trimmed, while the javascript scheme and text with no scheme
            // are refused.
            Assert.Equal("https://example.org/a", ExternalLauncher.ParseWebUrl("  https://example.org/a ").AbsoluteUri);
            Assert.Null(ExternalLauncher.ParseWebUrl("javascript:alert(1)"));
            Assert.Null(ExternalLauncher.ParseWebUrl("example.org"));

            // ".." segments are collapsed, and relative paths and paths containing a double quote
            // give null.
            Assert.Equal("/tmp/b", ExternalLauncher.NormalizeLocalPath("/tmp/a/../b"));
            Assert.Null(ExternalLauncher.NormalizeLocalPath("a/b"));
            Assert.Null(ExternalLauncher.NormalizeLocalPath("/tmp/\"x"));
        }

        [Fact]
        public void I18nFillsPlaceholdersAndFallsBackToTheKey()
        {
            Assert.Equal("The interface keeps crashing and will close. Details are in content/app.log.",
                I18n.T("engine.host.interface.keepsCrashing", new { path = "content/app.log" }));
            // A placeholder with no matching property stays in the text as written.
            Assert.Contains("{message}", I18n.T("engine.host.interface.startFailed", new { other = 1 }));
            // An unknown key comes back as the key itself.
            Assert.Equal("engine.host.interface.unknown", I18n.T("engine.host.interface.unknown", null));
        }
    }
}
