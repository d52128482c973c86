/*
 * Lazily reads one settings JSON file into a shared object guarded by a lock. Typed lookups are
 * answered from that object, and the whole object is written back when the window placement
 * changes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace Nucleus.Gaming.App.Settings
{
    /// <summary>Settings kept in &lt;InstallRoot&gt;\content\settings.json, a plain JSON object.</summary>
    public static class App_Misc
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Null until the first Load. After that every read and write uses this object, so later
        /// edits to the file on disk are not seen.
        /// </summary>
        private static JObject settings;

        private static string FilePath => Path.Combine(InstallPaths.Root, "content", "settings.json");

        /// <summary>Whether the bridge's verbose entries go to the log.</summary>
        public static bool DebugLog => Get("DebugLog")?.Value<bool>() ?? false;

        /// <summary>The main window's "x,y,width,height,maximized", or null.</summary>
        public static string HostWindowPlacement
        {
            // A missing key or a JSON null gives null.
            get { return Get("HostWindowPlacement")?.Value<string>(); }
            set
            {
                lock (Gate)
                {
                    Load()["HostWindowPlacement"] = value;
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    // Rewrites the whole file, indented, with every key. A file that failed to
                    // parse is replaced by the in-memory object.
                    File.WriteAllText(FilePath, settings.ToString());
                }
            }
        }

        private static JToken Get(string name)
        {
            lock (Gate)
            {
                JToken value = Load()[name];
                return value == null || value.Type == JTokenType.Null ? null : value;
            }
        }

        private static JObject Load()
        {
            // Every caller shown holds Gate, so the file is read at most once.
            if (settings == null)
            {
                try
                {
                    settings = File.Exists(FilePath) ? JObject.Parse(File.ReadAllText(FilePath)) : new JObject();
                }
                catch (JsonException)
                {
                    // Malformed JSON counts as empty, so every setting reads as missing, e.g.
                    // DebugLog as false.
                    settings = new JObject();
                }
            }

            return settings;
        }
    }
}
