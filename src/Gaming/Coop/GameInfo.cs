/*
 * Reads game definitions into GameInfo objects, one for each subfolder of the handlers folder that
 * holds a handler.json, sorted by folder path.
 */
using Newtonsoft.Json;
using System.IO;
using System.Linq;

namespace Nucleus.Gaming.Coop
{
    /// <summary>One game, read from &lt;InstallRoot&gt;\handlers\&lt;Id&gt;\handler.json.</summary>
    public sealed class GameInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>The game's executable; a relative path in the file is taken from the handler's folder.</summary>
        public string Executable { get; set; }

        public string Arguments { get; set; }

        public int MaxPlayers { get; set; }

        public static GameInfo[] LoadAll()
        {
            string handlers = Path.Combine(InstallPaths.Root, "handlers");
            if (!Directory.Exists(handlers))
            {
                // A missing handlers folder means no games rather than an error.
                return new GameInfo[0];
            }

            return Directory.GetDirectories(handlers)
                .Where(folder => File.Exists(Path.Combine(folder, "handler.json")))
                .OrderBy(folder => folder)
                .Select(folder =>
                {
                    // A handler.json that is not valid JSON makes the whole call throw.
                    var game = JsonConvert.DeserializeObject<GameInfo>(File.ReadAllText(Path.Combine(folder, "handler.json")));
                    // The folder name replaces any Id given in the file.
                    game.Id = Path.GetFileName(folder);
                    // Path.Combine keeps a rooted path as is and resolves a relative one against
                    // the folder; e.g. "bin\game.exe" in handlers\Foo becomes
                    // handlers\Foo\bin\game.exe. A missing value gives the folder itself.
                    game.Executable = Path.Combine(folder, game.Executable ?? "");
                    return game;
                })
                .ToArray();
        }
    }
}
