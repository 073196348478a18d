using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyvaNor;

/// <summary>
/// The EVTARO panel's content, created by Office from its ProgID; it shows the EVTARO page.
/// </summary>
[ComVisible(true)]
public class TaskPane : UserControl
{
    private readonly WebView2 _webView = new () { Dock = DockStyle.Fill };

    public TaskPane()
    {
        Controls.Add(_webView);
    }

    /// <summary>
    /// Gives the page the bridge as its "bridge" host object, passes each opened conversation to the
    /// page as a web message and reloads it when asked, then loads the page.
    /// </summary>
    public async Task InitializeAsync(Bridge bridge)
    {
        var environment = await CoreWebView2Environment.CreateAsync(null, Constants.EvtaroAppDataFolder);
        await _webView.EnsureCoreWebView2Async(environment);

        var coreWebView = _webView.CoreWebView2!;
        coreWebView.AddHostObjectToScript("bridge", bridge);
        bridge.OpenConversation += (_, e) => coreWebView.PostWebMessageAsJson(JsonSerializer.Serialize(new { conversationId = e.ConversationId, mailAddress = e.MailAddress }));
        bridge.RefreshPage += (_, _) => coreWebView.Reload();
        coreWebView.Navigate(Constants.EvtaroLocation);
    }
}
