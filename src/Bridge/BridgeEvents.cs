/*
 * Gives services a way to push named events to the page; each call is passed straight to the
 * host's Publish.
 */
namespace Nucleus.Bridge
{
    /// <summary>Sends named events to the page.</summary>
    public sealed class BridgeEvents
    {
        private readonly BridgeHost host;

        internal BridgeEvents(BridgeHost host)
        {
            this.host = host;
        }

        public void Publish(string name, object data)
        {
            host.Publish(name, data);
        }
    }
}
