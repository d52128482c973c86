namespace Nucleus.Coop.Services
{
    /// <summary>What the app's services may ask of the host window.</summary>
    public interface IHostShell
    {
        void BringToForeground();
    }
}
