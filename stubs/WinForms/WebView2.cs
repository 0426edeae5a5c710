// A stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms), for machines without
// the Microsoft Edge WebView2 Runtime. It renders no page: it draws the address its CoreWebView2 shows now.
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public bool CanGoBack { get { return CoreWebView2 != null && CoreWebView2.CanGoBack; } }

        public void GoBack()
        {
            CoreWebView2?.GoBack();
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2();
            CoreWebView2.SourceChanged += delegate { Invalidate(); };
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 != null) TextRenderer.DrawText(e.Graphics, CoreWebView2.Source, Font, ClientRectangle, ForeColor);
        }
    }
}
