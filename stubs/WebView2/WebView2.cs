// Stand-in for the WebView2 SDK, used on machines without the WebView2 runtime.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get; set; } = Color.White;

        /// <summary>Creates the CoreWebView2 at once, bound to this control and the calling (UI) thread.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(WebView2));
            }

            CoreWebView2 = CoreWebView2 ?? new CoreWebView2(this, environment ?? new CoreWebView2Environment());
            return Task.CompletedTask;
        }

        /// <summary>No page is drawn: the control shows what it would have loaded.</summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            TextRenderer.DrawText(e.Graphics, "WebView2 stand-in: " + CoreWebView2?.Source, Font, new Point(24, 24), Color.Gray);
        }

        protected override void Dispose(bool disposing)
        {
            CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}
