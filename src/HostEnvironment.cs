using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Nucleus.Gaming;

namespace Nucleus.Coop.Host
{
    /// <summary>
    /// Describes the folders the UI host works with: it resolves the install
    /// root (see <see cref="Nucleus.Gaming.InstallPaths"/>)
    /// and works out where the web UI is loaded from.
    /// </summary>
    internal sealed class HostEnvironment
    {
        /// <summary>The virtual host the bundled web UI is exposed on.</summary>
        public const string UiHost = "ui.nucleus.example";

        /// <summary>The virtual host the <c>gui\*</c> assets are exposed on.</summary>
        public const string AssetsHost = "assets.nucleus.example";

        /// <summary>The virtual host the <c>handlers\*</c> files are exposed on.</summary>
        public const string HandlersHost = "handlers.nucleus.example";

        /// <summary>Origin the bundled UI runs in — e.g. <c>https://ui.nucleus.example</c>.</summary>
        public const string UiOrigin = "https://" + UiHost;

        /// <summary>Entry page of the bundled UI.</summary>
        public const string StartUrl = UiOrigin + "/index.html";

        /// <summary>Environment variable that switches the remote debugging port on (opt-in).</summary>
        public const string DebugPortVariable = "NUCLEUS_WEBVIEW_DEBUG_PORT";

        /// <summary>File in <c>&lt;InstallRoot&gt;\webui</c> that points the debug UI at a dev server.</summary>
        public const string DevServerFileName = "dev-server.txt";

        /// <summary>
        /// Instances come only from Resolve, so every property is set before any caller sees the
        /// object.
        /// </summary>
        private HostEnvironment()
        {
        }

        /// <summary>Whether the host runs as a debug build.</summary>
        public bool IsDebug { get; private set; }

        /// <summary>Install root, see <see cref="InstallPaths"/>.</summary>
        public string InstallFolder { get; private set; }

        /// <summary>Folder with the bundled web UI (<c>index.html</c> and its files).</summary>
        public string WebUiFolder { get; private set; }

        /// <summary>Folder with the GUI's own assets.</summary>
        public string AssetsFolder { get; private set; }

        /// <summary>Folder with the handler files.</summary>
        public string HandlersFolder { get; private set; }

        /// <summary>WebView2 user data folder (cache, local settings). Kept inside the install dir.</summary>
        public string UserDataFolder { get; private set; }

        /// <summary>URL the main window navigates to first.</summary>
        public Uri StartUri { get; private set; }

        /// <summary>Origin of <see cref="StartUri"/>.</summary>
        public string StartOrigin
        {
            // Follows the dev server when one is configured, so this always matches the origin of
            // StartUri.
            get { return DevServerOrigin != null ? DevServerOrigin : UiOrigin; }
        }

        /// <summary>
        /// Origin of the configured dev server while debugging — or <c>null</c>
        /// when the bundled UI is loaded. Debug only.
        /// </summary>
        public string DevServerOrigin { get; private set; }

        /// <summary>Origins whose documents may run the host's web UI.</summary>
        public IReadOnlyList<string> AppOrigins { get; private set; }

        /// <summary>Port of the WebView2 remote debugging endpoint, or <c>null</c> when it is off.</summary>
        public int? RemoteDebuggingPort { get; private set; }

        /// <summary>Resolves the environment from the install root.</summary>
        public static HostEnvironment Resolve()
        {
            string installFolder = InstallPaths.Root;
            var env = new HostEnvironment
            {
                InstallFolder = installFolder,
                WebUiFolder = Path.Combine(installFolder, "webui"),
                AssetsFolder = Path.Combine(installFolder, "gui"),
                HandlersFolder = Path.Combine(installFolder, "handlers"),
                UserDataFolder = Path.Combine(installFolder, "webview", "ui"),
                StartUri = new Uri(StartUrl),
#if DEBUG
                IsDebug = true
#endif
            };

            // The bundled UI origin is always in the list and always first; the dev server origin
            // can only be added after it.
            var origins = new List<string> { UiOrigin };
            if (env.IsDebug)
            {
                Uri devServerUri = ReadDevServerUri(env.WebUiFolder);
                if (devServerUri != null)
                {
                    // While debugging, load the dev server instead of the files.
                    env.StartUri = devServerUri;
                    // Adding the dev server origin lets pages it serves pass IsAppUri, just like
                    // bundled pages.
                    env.DevServerOrigin = GetOrigin(devServerUri);
                    origins.Add(env.DevServerOrigin);
                }

                // The port is read whether or not a dev server file was found.
                env.RemoteDebuggingPort = ReadDebugPort();
            }

            // Callers get a read-only view, so they cannot add origins after Resolve returns.
            env.AppOrigins = origins.AsReadOnly();
            return env;
        }

        /// <summary>Reduces an absolute URI to its origin (<c>scheme://host:port</c>).</summary>
        public static string GetOrigin(Uri uri)
        {
            return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        }

        /// <summary>Whether a posted URL may come from the hosted web UI (bundled or dev server).</summary>
        public bool IsAppUri(string uri)
        {
            Uri parsed;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out parsed))
            {
                return false;
            }

            // Other schemes such as file are rejected before the origin check.
            if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }

            string origin = GetOrigin(parsed);
            return AppOrigins.Any(o => string.Equals(o, origin, StringComparison.OrdinalIgnoreCase));
        }

        private static Uri ReadDevServerUri(string webUiFolder)
        {
            string filePath = Path.Combine(webUiFolder, DevServerFileName);
            if (!File.Exists(filePath))
            {
                return null;
            }

            // A read failure becomes a warning and null, so a broken file falls back to the
            // bundled UI instead of ending startup.
            try
            {
                // Only the first non-blank line counts, trimmed, and later lines are ignored. An
                // empty or blank file gives null and hits the warning below.
                string line = File.ReadAllLines(filePath)
                    .Select(l => l.Trim())
                    .FirstOrDefault(l => l.Length > 0);
                Uri result;
                if (line != null
                    && Uri.TryCreate(line, UriKind.Absolute, out result)
                    && (result.Scheme == Uri.UriSchemeHttp || result.Scheme == Uri.UriSchemeHttps))
                {
                    HostLog.Info(string.Format(CultureInfo.InvariantCulture, "Loading the UI from the dev server {0} ({1}).", result, filePath));
                    return result;
                }

                HostLog.Warning("Ignoring " + filePath + ": it must contain an absolute http(s) URL.");
            }
            catch (Exception ex)
            {
                HostLog.Warning("Could not read " + filePath + ": " + ex.Message);
            }

            return null;
        }

        private static int? ReadDebugPort()
        {
            string raw = Environment.GetEnvironmentVariable(DebugPortVariable);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            int port;
            // NumberStyles.None rejects signs, separators and surrounding spaces, hence the Trim
            // first. "9222" gives 9222, while "0", "-1" and "70000" are refused.
            if (int.TryParse(raw.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port)
                && port > 0 && port <= 65535)
            {
                return port;
            }

            HostLog.Warning("Ignoring " + DebugPortVariable + "=" + raw + ": not a TCP port.");
            return null;
        }
    }
}
