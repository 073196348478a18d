// The start: does Outlook's part with the stand-ins in stubs/. It loads the add-in in Outlook's order,
// shows the EVTARO panel in its window, then reads one command a line and acts as the Outlook user
// and as the EVTARO page, printing after each what came of it.
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AddInDesignerObjects;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Web.WebView2.WinForms;
using SyvaNor;
using Application = Microsoft.Office.Interop.Outlook.Application;

namespace Example;

public static class Program
{
    /// <summary>
    /// The select command stores the received-for address under this property name on the mail it
    /// builds; as the tests show, the page's mailAddress comes from it, and a mail without it gets
    /// null.
    /// </summary>
    private const string ReceivedBy = "http://schemas.microsoft.com/mapi/proptag/0x5D08001F";
    /// <summary>
    /// Returned for any command whose guard fails, so a reply with nothing selected or a page call
    /// with the wrong number of words prints this line instead of throwing.
    /// </summary>
    private const string Usage = "usage: group <address> <name> | select <received-for> <categories> | unsent | reply | replyall | forward | new | from [<name>] | ribbon | page <Bridge method> [<argument> ...] | quit";

    private static readonly Application Outlook = new ();
    private static readonly Connect AddIn = new ();
    /// <summary>
    /// The panes the factory creates are docked into this window, and closing it ends the message
    /// loop started in Main.
    /// </summary>
    private static readonly Form Window = new () { Text = "Outlook", Width = 1000, Height = 600 };
    /// <summary>
    /// These three are set in Main before the command thread starts, so every later command and
    /// report can use them without null checks.
    /// </summary>
    private static Ribbon _ribbon = null!;
    private static CustomTaskPane _pane = null!;
    private static WebView2 _webView = null!;
    /// <summary>
    /// The response last opened by reply, replyall, forward or new; from edits it, and Report
    /// prints its from and BCC, or "none" until one of those commands has run.
    /// </summary>
    private static MailItem? _response;
    /// <summary>
    /// How many of the web view's text lines were already printed, so each report shows only what
    /// the page received since the previous one.
    /// </summary>
    private static int _pageLinesShown;

    [STAThread]
    public static void Main()
    {
        var factory = new CTPFactory(Window);
        Array custom = Array.Empty<object>();
        // The calls follow Outlook's order: connect first, then load the ribbon (which asks the
        // add-in for its XML and calls its onLoad), then hand over the pane factory, then report
        // startup complete.
        AddIn.OnConnection(Outlook, ext_ConnectMode.ext_cm_Startup, AddIn, ref custom);
        _ribbon = new Ribbon(AddIn, "Microsoft.Outlook.Explorer");
        AddIn.CTPFactoryAvailable(factory);
        AddIn.OnStartupComplete(ref custom);
        // The add-in creates its pane when it gets the factory, so Created is set by now; Single
        // throws unless the pane's content holds exactly one WebView2.
        _pane = factory.Created!;
        _webView = ((Control)_pane.ContentControl).Controls.OfType<WebView2>().Single();
        Console.WriteLine(Report());

        // Commands are read on a background thread so that Console.ReadLine does not block the
        // message loop; each command runs on the window's thread through Invoke, and a background
        // thread lets the process end once the window closes.
        Window.Shown += (_, _) => new Thread(ReadCommands) { IsBackground = true }.Start();
        System.Windows.Forms.Application.Run(Window);
    }

    private static void ReadCommands()
    {
        string? line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            Console.WriteLine($"> {line}");
            Console.WriteLine(Window.Invoke(new Func<string>(() => Run(line.Trim().Split(new[] { ' ' }, 2)))));
            // Any line that mentions SearchMail gets the pause; it runs on the reader thread, so
            // the window's thread stays free to finish the delayed search before the report is
            // taken.
            if (line.Contains("SearchMail"))
            {
                // The add-in waits for Outlook to switch stores before it searches.
                Thread.Sleep(800);
            }

            Console.WriteLine(Window.Invoke(new Func<string>(Report)));
        }

        // After quit or end of input, the add-in is shut down in Outlook's order on the window's
        // thread, and closing the window ends Application.Run in Main.
        Window.Invoke(new Action(() =>
        {
            Array custom = Array.Empty<object>();
            AddIn.OnBeginShutdown(ref custom);
            AddIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            Window.Close();
        }));
    }

    private static string Run(string[] command)
    {
        var explorer = Outlook.ActiveExplorer();
        var argument = command.Length > 1 ? command[1] : null;
        var words = argument?.Split(new[] { ' ' }, 2) ?? Array.Empty<string>();
        // Selection is indexed from 1; a selected item that is not a MailItem gives null, so
        // reply, replyall and forward then fall through to the usage line.
        var selected = explorer.Selection.Count > 0 ? explorer.Selection[1] as MailItem : null;
        switch (command[0])
        {
            case "group" when words.Length == 2:
                return $"directory: {words[1]} <{words[0]}> is {Outlook.Session.AddExchangeEntry(words[0], words[1]).Address}";
            case "select" when words.Length == 2:
                var mail = new MailItem(Outlook.Session) { EntryID = Guid.NewGuid().ToString("N"), Sent = true, Categories = words[1] };
                mail.PropertyAccessor.SetProperty(ReceivedBy, words[0]);
                return Select(explorer, mail);
            case "unsent":
                return Select(explorer, new MailItem(Outlook.Session));
            case "reply" when selected != null:
                _response = selected.Reply();
                return "reply opened";
            case "replyall" when selected != null:
                _response = selected.ReplyAll();
                return "reply all opened";
            case "forward" when selected != null:
                _response = selected.Forward();
                return "forward opened";
            case "new":
                // Adding it to Inspectors raises NewInspector, which is how the add-in learns of
                // the new mail.
                _response = new MailItem(Outlook.Session);
                Outlook.Inspectors.Add(_response);
                return "new mail opened";
            case "from" when _response != null:
                // With no argument the from is cleared to "", which sets Sender to null and still
                // raises PropertyChange.
                _response.SentOnBehalfOfName = argument ?? "";
                return "from set";
            case "ribbon":
                // Clicks the first button in the ribbon XML in document order; First throws if the
                // XML has no button.
                var button = (string)_ribbon.CustomUI.Descendants().First(element => element.Name.LocalName == "button").Attribute("id");
                _ribbon.Invoke(button, "onAction");
                return $"clicked {button}";
            case "page" when argument != null:
                return CallBridge(words);
            default:
                return Usage;
        }
    }

    private static string Select(Explorer explorer, MailItem mail)
    {
        explorer.ClearSelection();
        explorer.AddToSelection(mail);
        return "mail selected";
    }

    /// <summary>
    /// Calls a Bridge method through the host object the task pane gave the page; the last
    /// parameter takes the rest of the line, and "null" passes null.
    /// </summary>
    private static string CallBridge(string[] call)
    {
        var bridge = _webView.CoreWebView2!.HostObjects["bridge"];
        var method = bridge.GetType().GetMethod(call[0]);
        var parameters = method?.GetParameters() ?? Array.Empty<System.Reflection.ParameterInfo>();
        var values = call.Length > 1 ? call[1].Split(new[] { ' ' }, parameters.Length) : Array.Empty<string>();
        if (method == null || values.Length != parameters.Length)
        {
            return Usage;
        }

        // Each word is converted to its parameter's type, e.g. "true" to bool, and the exact word
        // "null" becomes null whatever the type.
        var arguments = parameters.Select((parameter, i) => values[i] == "null" ? null : Convert.ChangeType(values[i], parameter.ParameterType)).ToArray();
        try
        {
            var result = method.Invoke(bridge, arguments);
            return method.ReturnType == typeof(void) ? $"{call[0]} done" : $"{call[0]} returned {result ?? "null"}";
        }
        catch (System.Reflection.TargetInvocationException e)
        {
            // Reflection wraps an exception thrown inside the method, so the inner one carries the
            // message worth printing.
            return $"{call[0]} failed: {e.InnerException!.Message}";
        }
    }

    /// <summary>
    /// What the user sees: what the page received since the last report, the pane, the explorer and
    /// the open response.
    /// </summary>
    private static string Report()
    {
        // Each line the web view shows ends with a newline, so the split yields one entry per page
        // event in order, and the skip drops those already reported.
        var pageLines = _webView.Text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        var received = pageLines.Skip(_pageLinesShown).Select(line => $"  page received {line}{Environment.NewLine}");
        _pageLinesShown = pageLines.Length;
        var explorer = Outlook.ActiveExplorer();
        var response = _response == null ? "none" : $"from '{_response.SentOnBehalfOfName}', bcc [{string.Join(", ", _response.Recipients.Cast<Recipient>().Where(recipient => recipient.Type == (int)OlMailRecipientType.olBCC).Select(recipient => recipient.AddressEntry.Address))}]";
        return $"{string.Concat(received)}  {_pane.Title} {(_pane.Visible ? "shown" : "hidden")}; folder {explorer.CurrentFolder.StoreID}; search {explorer.LastSearch ?? "none"}; response {response}";
    }
}
