namespace Nucleus.Bridge
{
    /// <summary>Carries the bridge's JSON messages to the page.</summary>
    public interface IBridgeTransport
    {
        void Send(string json);
    }
}
