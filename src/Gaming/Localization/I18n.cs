/*
 * Looks up host strings in a key-to-text map loaded from a JSON file on first use. It fills {name}
 * placeholders from the public properties of an args object.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Nucleus.Gaming.Localization
{
    /// <summary>Host strings from &lt;InstallRoot&gt;\locales\en.json.</summary>
    public static class I18n
    {
        private static Dictionary<string, string> texts;

        /// <summary>Text of <paramref name="key"/>, each {name} replaced by the property name of args; an unknown key gives the key.</summary>
        public static string T(string key, object args)
        {
            if (texts == null)
            {
                string path = Path.Combine(InstallPaths.Root, "locales", "en.json");
                // A missing file leaves the map empty, so every call returns its key.
                texts = File.Exists(path)
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path))
                    : new Dictionary<string, string>();
            }

            string text;
            if (!texts.TryGetValue(key, out text))
            {
                return key;
            }

            // E.g. "{count} games" with new { count = 3 } gives "3 games". A placeholder with no
            // matching property stays as written, and a null property value becomes "".
            return args == null ? text : Regex.Replace(text, @"\{(\w+)\}", match =>
            {
                var property = args.GetType().GetProperty(match.Groups[1].Value);
                return property == null ? match.Value : System.Convert.ToString(property.GetValue(args));
            });
        }
    }
}
