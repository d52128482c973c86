using System;
using System.Diagnostics;
using System.IO;

namespace Nucleus.Coop.Host
{
    /// <summary>
    /// Actions the web UI asks the host for about paths and links: a URL always
    /// goes to the default browser (the embedded WebView2 window is not a
    /// browser), and a folder can be revealed in Explorer.
    /// </summary>
    internal static class ExternalLauncher
    {
        /// <summary>
        /// Returns null for empty, relative or non-http(s) input; surrounding whitespace is trimmed
        /// first, so a file: or javascript: URI yields null.
        /// </summary>
        public static Uri ParseWebUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            Uri uri;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)) return null;
            // Only plain web links are ever handed to the shell.
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps
                ? uri : null;
        }

        /// <summary>Opens the URL in the default browser; returns false when it could not.</summary>
        public static bool TryOpenUrl(string url)
        {
            Uri uri = ParseWebUrl(url);
            if (uri == null)
            {
                HostLog.Warning("Refused to open a non-http(s) URL: " + url);
                return false;
            }

            try
            {
                // The parsed AbsoluteUri is passed, not the raw string; shell execution lets
                // Windows choose the default browser. Mono's shell execution cannot open a URL, so
                // there the desktop's opener, xdg-open, takes it.
                Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
                    ? new ProcessStartInfo("xdg-open", "\"" + uri.AbsoluteUri + "\"")
                    : new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                return true;
            }
            catch (Exception e)
            {
                HostLog.Warning("Could not open " + uri.AbsoluteUri + " in the default browser: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Normalizes a path the UI hands over for Explorer: it must be absolute
        /// and free of characters that would change the explorer command line.
        /// </summary>
        public static string NormalizeLocalPath(string path)
        {
            // A quote anywhere is refused because OpenInExplorer wraps the path in quotes;
            // relative paths are refused so the current directory never decides the target.
            if (string.IsNullOrWhiteSpace(path) || path.IndexOf('"') >= 0 || !Path.IsPathRooted(path))
            {
                return null;
            }

            try
            {
                // Collapses "." and ".." segments; invalid path characters throw and yield null.
                return Path.GetFullPath(path.Trim());
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void OpenInExplorer(string fullPath)
        {
            // Anything that is not an existing directory, including a missing path, is passed with
            // /select. Process.Start failures reach the caller.
            string args = Directory.Exists(fullPath)
                ? "\"" + fullPath + "\""
                : "/select,\"" + fullPath + "\""; // reveal a file inside its folder
            Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
        }
    }
}
