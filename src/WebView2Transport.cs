/*
 * Connects a BridgeHost to one CoreWebView2. Outgoing bridge messages are posted to the page as
 * JSON, and incoming web messages reach the bridge only when their source has the expected origin.
 * The constructor subscribes to the view and attaches to the bridge, and Dispose undoes both.
 */
using Microsoft.Web.WebView2.Core;
using Nucleus.Bridge;
using System;

namespace Nucleus.Coop.Host
{
    /// <summary>Carries the bridge's messages over a CoreWebView2, taking only the app origin's messages.</summary>
    internal sealed class WebView2Transport : IBridgeTransport, IDisposable
    {
        private readonly CoreWebView2 core;
        private readonly BridgeHost bridge;
        private readonly string origin;

        public WebView2Transport(CoreWebView2 core, BridgeHost bridge, string origin)
        {
            this.core = core;
            this.bridge = bridge;
            this.origin = origin;
            core.WebMessageReceived += OnWebMessageReceived;
            bridge.Attach(this);
        }

        public void Send(string json) => core.PostWebMessageAsJson(json);

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Uri source;
            // A source that does not parse as an absolute URI is dropped the same way as a foreign
            // one. The comparison ignores case, so an origin that differs only in letter case
            // passes.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out source)
                || !string.Equals(HostEnvironment.GetOrigin(source), origin, StringComparison.OrdinalIgnoreCase))
            {
                HostLog.Warning("Dropped a web message from " + e.Source + ".");
                return;
            }

            bridge.Receive(e.WebMessageAsJson);
        }

        public void Dispose()
        {
            core.WebMessageReceived -= OnWebMessageReceived;
            bridge.Detach(this);
        }
    }
}
