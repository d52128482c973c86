using Nucleus.Coop.Services;
using Nucleus.Gaming.Coop;

namespace Nucleus.Bridge.Contracts
{
    /// <summary>The host application: its facts, quitting, links and paths.</summary>
    public interface IAppService
    {
        AppInfo GetInfo();

        void Quit();

        bool OpenUrl(string url);

        bool RevealPath(string path);
    }

    public sealed class AppInfo
    {
        public string Version { get; set; }

        public string ContractHash { get; set; }

        public string WebViewVersion { get; set; }

        public bool IsDebug { get; set; }

        public string GameId { get; set; }
    }

    /// <summary>The main window; publishes IWindowService.StateChanged.</summary>
    public interface IWindowService
    {
        HostWindowSnapshot GetState();

        void Minimize();

        void ToggleMaximize();
    }

    /// <summary>The file and folder pickers; null when cancelled.</summary>
    public interface IDialogsService
    {
        string PickFile(string title, string filter);

        string PickFolder(string title);
    }

    /// <summary>Game sessions; publishes ISessionService.Ended.</summary>
    public interface ISessionService
    {
        GameInfo[] ListGames();

        void Start(string gameId, int players);

        void End();
    }
}
