// Stand-in for the WebView2 browser (Microsoft.Web.WebView2.Core and .WinForms): no browser runs
// here and the EVTARO page is not reachable, so the control shows as text the page address, each
// message posted to the page and each reload, and hands its host objects by name (HostObjects) to
// whatever plays the page.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2
    {
        private readonly Action<string> _show;

        internal CoreWebView2(Action<string> show)
        {
            _show = show;
        }

        public Dictionary<string, object> HostObjects { get; } = new ();

        public string Source { get; private set; } = "about:blank";

        public void AddHostObjectToScript(string name, object rawObject) => HostObjects[name] = rawObject;

        public void Navigate(string uri)
        {
            Source = uri;
            _show($"page: {uri}");
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => _show($"message: {webMessageAsJson}");

        public void Reload() => _show($"reload: {Source}");
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(line =>
            {
                Text += line + Environment.NewLine;
                Invalidate();
            });
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }
    }
}
