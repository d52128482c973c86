/*
 * Builds the bridge host once on the UI thread, registers the app, window and dialog services on
 * it, then follows the form's WebView2 lifecycle. Each ready event replaces the current transport
 * with one bound to the new CoreWebView2, and each closing event drops it, so at most one
 * transport is held. Dispose unsubscribes from the form before releasing the last transport.
 */
using Microsoft.Web.WebView2.Core;
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Host.Services;
using Nucleus.Coop.Services;
using Nucleus.Gaming.App.Settings;
using System;
using System.Threading;

namespace Nucleus.Coop.Host
{
    /// <summary>
    /// The single wiring point of the web UI. It creates the bridge host and
    /// re-creates the WebView2 transport each time a CoreWebView2 becomes
    /// ready, detaching the previous one first.
    /// </summary>
    internal sealed class CompositionRoot : IDisposable
    {
        private readonly HostForm form;
        private readonly HostEnvironment environment;
        private WebView2Transport transport;

        public CompositionRoot(HostForm form, HostEnvironment environment)
        {
            this.form = form;
            this.environment = environment;

            // The bridge host needs the UI SynchronizationContext; the form is created there.
            var sync = SynchronizationContext.Current;
            // Construction fails fast here rather than building a bridge with no UI context.
            if (sync == null)
            {
                throw new InvalidOperationException(
                    "The composition root must be created on the UI thread.");
            }

            Bridge = new BridgeHost(sync, LogBridgeEntry, null);
            // The version is passed as a lambda, so it is read from the form each time it is
            // needed, not fixed at construction.
            Bridge.Register<IAppService>(new AppService(environment, Bridge.ContractHash,
                () => form.WebViewVersion,
                form.CloseWindow));
            Bridge.Register<IWindowService>(new WindowService(form, Bridge.Events));
            Bridge.Register<IDialogsService>(new DialogsService(form));
            RegisterAppServices(Bridge, new HostShell(form, sync));

            // Handlers are attached only after every service is registered, so a transport created
            // by a ready event finds the bridge complete.
            form.CoreWebView2Ready += OnCoreWebView2Ready;
            form.CoreWebView2Closing += OnCoreWebView2Closing;
        }

        public BridgeHost Bridge { get; }

        /// <summary>Registers the app capability services (see <see cref="NucleusServices"/>).</summary>
        private static void RegisterAppServices(BridgeHost bridge, IHostShell shell)
        {
            NucleusServices.Register(bridge, shell);
        }

        private void OnCoreWebView2Ready(object sender, CoreWebView2 core)
        {
            DetachTransport();
            transport = new WebView2Transport(core, Bridge, environment.StartOrigin);
        }

        private void OnCoreWebView2Closing(object sender, CoreWebView2 core)
        {
            DetachTransport();
        }

        private void DetachTransport()
        {
            // The field is cleared before Dispose runs, so a repeated call finds null and never
            // disposes the same transport twice.
            var old = transport;
            transport = null;
            if (old != null) old.Dispose();
        }

        private static void LogBridgeEntry(BridgeLogEntry entry)
        {
            switch (entry.Level)
            {
                case BridgeLogLevel.Verbose:
                    // Verbose entries are written only when debug logging is on, unlike the other
                    // levels.
                    if (App_Misc.DebugLog) HostLog.Write("DEBUG", "[bridge] " + entry);
                    break;
                case BridgeLogLevel.Information:
                    HostLog.Write("INFO", "[bridge] " + entry);
                    break;
                case BridgeLogLevel.Warning:
                    HostLog.Write("WARN", "[bridge] " + entry);
                    break;
                // Any level not matched above is logged as ERROR.
                default:
                    HostLog.Write("ERROR", "[bridge] " + entry);
                    break;
            }
        }

        public void Dispose()
        {
            // Unsubscribing first means a late ready event cannot create a transport after the
            // final detach.
            form.CoreWebView2Ready -= OnCoreWebView2Ready;
            form.CoreWebView2Closing -= OnCoreWebView2Closing;
            DetachTransport();
        }
    }
}
