namespace Nucleus.Coop.Host.Services
{
    /// <summary>What the command line asked for at start-up.</summary>
    internal static class HostStartup
    {
        /// <summary>The game id given as the first command-line argument, or null.</summary>
        public static string GameId { get; set; }
    }
}
