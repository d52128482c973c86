/*
 * Answers the page's app-level requests: it reports version facts gathered at the moment of each
 * call, closes the window through a delegate supplied by its creator, and opens URLs or shows
 * local paths through ExternalLauncher. The WebView version and the close action arrive as
 * delegates, so this class keeps no reference to the form itself.
 */
using Nucleus.Bridge.Contracts;
using System;

namespace Nucleus.Coop.Host.Services
{
    internal sealed class AppService : IAppService
    {
        private readonly HostEnvironment environment;
        private readonly string contractHash;
        private readonly Func<string> webViewVersion;
        private readonly Action closeWindow;

        public AppService(HostEnvironment environment, string contractHash, Func<string> webViewVersion, Action closeWindow)
        {
            this.environment = environment;
            this.contractHash = contractHash;
            this.webViewVersion = webViewVersion;
            this.closeWindow = closeWindow;
        }

        public AppInfo GetInfo()
        {
            // Version is the host assembly's own version, WebViewVersion is read anew on each
            // call, and GameId is the value that Program took from the first command-line
            // argument, or null when none was given.
            return new AppInfo
            {
                Version = typeof(AppService).Assembly.GetName().Version.ToString(),
                ContractHash = contractHash,
                WebViewVersion = webViewVersion(),
                IsDebug = environment.IsDebug,
                GameId = HostStartup.GameId
            };
        }

        public void Quit() => closeWindow();

        public bool OpenUrl(string url) => ExternalLauncher.TryOpenUrl(url);

        public bool RevealPath(string path)
        {
            string fullPath = ExternalLauncher.NormalizeLocalPath(path);
            // A null result means NormalizeLocalPath refused the path, so the request is logged
            // and false is returned without starting Explorer.
            if (fullPath == null)
            {
                HostLog.Warning("Refused to reveal the path " + path + ".");
                return false;
            }

            try
            {
                ExternalLauncher.OpenInExplorer(fullPath);
                return true;
            }
            catch (Exception ex)
            {
                HostLog.Warning("Could not reveal " + fullPath + ": " + ex.Message);
                return false;
            }
        }
    }
}
