/*
 * Gives the bridge the main window's state and its minimize and maximize commands, and publishes a
 * fresh snapshot as IWindowService.StateChanged whenever the form reports a change.
 */
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services;
using System;

namespace Nucleus.Coop.Host.Services
{
    internal sealed class WindowService : IWindowService
    {
        private readonly HostForm form;

        public WindowService(HostForm form, BridgeEvents events)
        {
            this.form = form;
            form.WindowStateChanged += (sender, e) => events.Publish("IWindowService.StateChanged", form.GetSnapshot());
        }

        /// <summary>Safe on the pipe worker.</summary>
        public HostWindowSnapshot GetState() => form.GetSnapshot();

        /// <summary>
        /// Invoke runs the command on the UI thread and waits for it to finish.
        /// </summary>
        public void Minimize() => form.Invoke((Action)form.MinimizeWindow);

        public void ToggleMaximize() => form.Invoke((Action)form.ToggleMaximizeWindow);
    }
}
