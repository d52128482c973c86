namespace Nucleus.Gaming.Coop
{
    /// <summary>A running game session.</summary>
    public interface IGameHandler
    {
        bool HasEnded { get; }

        void End(bool wait);
    }
}
