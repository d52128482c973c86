/*
 * Raises the main window for shared services by posting the request to the UI synchronization
 * context rather than touching the form from the calling thread.
 */
using Nucleus.Coop.Services;
using System.Threading;

namespace Nucleus.Coop.Host.Services
{
    internal sealed class HostShell : IHostShell
    {
        private readonly HostForm form;
        private readonly SynchronizationContext sync;

        public HostShell(HostForm form, SynchronizationContext sync)
        {
            this.form = form;
            this.sync = sync;
        }

        /// <summary>Brings the window back after a session, unless the host is quitting.</summary>
        public void BringToForeground()
        {
            sync.Post(_ =>
            {
                // The check runs when the posted callback executes, so a quit that begins after
                // posting still keeps the window back.
                if (!HostApplication.IsExiting)
                {
                    form.BringToForeground();
                }
            }, null);
        }
    }
}
