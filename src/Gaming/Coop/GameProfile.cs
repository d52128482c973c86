namespace Nucleus.Gaming.Coop
{
    public static class GameProfile
    {
        /// <summary>The running session, or null.</summary>
        public static IGameHandler I_GameHandler { get; set; }
    }
}
