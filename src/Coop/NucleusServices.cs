using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;

namespace Nucleus.Coop.Services
{
    /// <summary>Registers the app's own services on the bridge.</summary>
    public static class NucleusServices
    {
        public static void Register(BridgeHost bridge, IHostShell shell)
        {
            bridge.Register<ISessionService>(new SessionService(shell, bridge.Events));
        }
    }
}
