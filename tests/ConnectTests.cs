/*
 * Runs the add-in end to end against the in-memory Outlook, ribbon, task pane factory and web
 * view. The constructor connects the add-in, loads its ribbon and hands it the factory, then takes
 * the pane's WebView2 and the Bridge the pane registered as the page's "bridge" host object. Tests
 * act as the user through explorer selections, Inspectors.Add and MailItem.Reply, ReplyAll and
 * Forward, and act as the page by calling Bridge methods directly. They check the pane, the
 * explorer's last search, a response's from and BCC recipients, and the lines the web view shows.
 * xUnit builds a fresh instance for each test, so no state carries from one test to the next.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AddInDesignerObjects;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Web.WebView2.WinForms;
using SyvaNor;
using Xunit;
using Application = Microsoft.Office.Interop.Outlook.Application;

namespace Tests;

/// <summary>
/// Each test loads the add-in into the stand-in Outlook as Outlook does and acts as the user and the page.
/// </summary>
public class ConnectTests
{
    /// <summary>
    /// The mails built by ReceivedMail carry this ID in their categories, and the tests expect it
    /// back as the conversationId the page receives.
    /// </summary>
    private const string ConversationId = "0a1b2c3d-0000-4000-8000-00000000beef";
    private const string ReceivedBy = "http://schemas.microsoft.com/mapi/proptag/0x5D08001F";

    private readonly Application _outlook = new ();
    private readonly Connect _connect = new ();
    private readonly CTPFactory _factory = new ();
    private readonly Ribbon _ribbon;
    private readonly WebView2 _webView;
    private readonly Bridge _bridge;
    private readonly AddressEntry _support;

    public ConnectTests()
    {
        // The support mailbox is added before the add-in connects, so it resolves as an Exchange
        // entry whose Address is its legacy DN rather than the SMTP address.
        _support = _outlook.Session.AddExchangeEntry("support@contoso.com", "Support");
        Array custom = Array.Empty<object>();
        // OnStartupComplete is not called here; the pane and the bridge are in place once
        // CTPFactoryAvailable returns.
        _connect.OnConnection(_outlook, ext_ConnectMode.ext_cm_Startup, _connect, ref custom);
        _ribbon = new Ribbon(_connect, "Microsoft.Outlook.Explorer");
        _connect.CTPFactoryAvailable(_factory);
        _webView = ((Control)Pane.ContentControl).Controls.OfType<WebView2>().Single();
        _bridge = (Bridge)_webView.CoreWebView2!.HostObjects["bridge"];
    }

    private CustomTaskPane Pane => _factory.Created!;
    private Explorer Explorer => _outlook.ActiveExplorer();
    /// <summary>
    /// The first line is always the "page:" line written when the pane navigated, so tests skip it
    /// or count it.
    /// </summary>
    private string[] Page => _webView.Text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

    [Fact]
    public void Ribbon_button_shows_the_icon_and_toggles_the_pane()
    {
        Assert.Equal(new Size(32, 32), ((Bitmap)_ribbon.Invoke("OpenEvtaroButton", "getImage")!).Size);

        _ribbon.Invoke("OpenEvtaroButton", "onAction");
        Assert.True(Pane.Visible);
        _ribbon.Invoke("OpenEvtaroButton", "onAction");
        Assert.False(Pane.Visible);
    }

    [Fact]
    public void Pane_is_docked_right_at_350_with_the_page_loaded()
    {
        var content = (Control)Pane.ContentControl;
        Assert.Equal(("EVTARO panel", DockStyle.Right, 350), (Pane.Title, content.Dock, content.Width));
        Assert.Equal($"page: {Constants.EvtaroLocation}", Page.Single());
    }

    [Fact]
    public void Selecting_a_mail_posts_its_conversation_once()
    {
        // The first select posts the conversation with its received-for address, the second select
        // of the same conversation posts nothing, the unsent mail posts two nulls, and the mail
        // without the property posts the ID with a null address: three messages after the page
        // line.
        Select(ReceivedMail());
        Select(ReceivedMail());
        Select(new MailItem(_outlook.Session));
        Select(ReceivedMail(receivedFor: null));

        Assert.Equal(new[]
        {
            $"message: {{\"conversationId\":\"{ConversationId}\",\"mailAddress\":\"support@contoso.com\"}}",
            "message: {\"conversationId\":null,\"mailAddress\":null}",
            $"message: {{\"conversationId\":\"{ConversationId}\",\"mailAddress\":null}}"
        }, Page.Skip(1));
    }

    [Fact]
    public void SetPageData_reopens_the_current_conversation()
    {
        Select(ReceivedMail());
        // Setting page data reposts the conversation already selected, giving the page line and
        // two identical messages.
        _bridge.SetPageData("{\"groupEmails\":[\"support@contoso.com\"]}");

        Assert.Equal(3, Page.Length);
        Assert.Equal(Page[1], Page[2]);
    }

    [Fact]
    public void SearchMail_selects_the_shared_inbox_before_searching()
    {
        // An address that is not an Exchange mailbox leaves the folder as it is, and the search
        // runs at once in the "personal" store.
        _bridge.SearchMail("invoice", "someone@elsewhere.example");
        Assert.Equal("invoice (olSearchScopeCurrentStore personal)", Explorer.LastSearch);

        _bridge.SearchMail("offer", "support@contoso.com");
        // For a group mailbox the search comes after the store switch, so the test pumps window
        // messages for up to five seconds until the second search shows up.
        var deadline = DateTime.Now.AddSeconds(5);
        while (!Explorer.LastSearch!.StartsWith("offer") && DateTime.Now < deadline)
        {
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(20);
        }

        Assert.Equal($"offer (olSearchScopeCurrentStore {_support.Address})", Explorer.LastSearch);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Reply_to_a_group_mail_goes_out_from_the_group(bool replyAll)
    {
        var response = ReplyToGroupMail(replyAll);

        Assert.Equal("Support", response.SentOnBehalfOfName);
        // The BCC holds the conversation address set through the bridge, then the group's Exchange
        // address, in that order.
        Assert.Equal(new[] { "case-42@evtaro.example", _support.Address }, Bcc(response));
    }

    [Fact]
    public void A_group_listed_twice_leaves_the_groups_after_it_mapped()
    {
        _outlook.Session.AddExchangeEntry("sales@contoso.com", "Sales");
        // Support is listed twice with Sales after it; a reply to a mail received for Sales must
        // still go out from Sales.
        _bridge.SetPageData("{\"groupEmails\":[\"support@contoso.com\",\"support@contoso.com\",\"sales@contoso.com\"],\"replyGroupWithGroupMail\":true}");
        var mail = ReceivedMail("sales@contoso.com");
        Select(mail);

        Assert.Equal("Sales", mail.Reply().SentOnBehalfOfName);
    }

    [Fact]
    public void Clearing_the_from_takes_the_group_bcc_out()
    {
        var response = ReplyToGroupMail(false);
        // Clearing the from removes only the group's BCC; the conversation address stays.
        response.SentOnBehalfOfName = "";

        Assert.Equal(new[] { "case-42@evtaro.example" }, Bcc(response));
    }

    [Fact]
    public void New_mail_and_forwards_get_the_default_from()
    {
        _bridge.SetPageData("{\"groupEmails\":[\"support@contoso.com\"],\"defaultReplyMail\":\"support@contoso.com\"}");
        var newMail = new MailItem(_outlook.Session);
        // The new mail is opened before any mail is selected and still gets the default from and
        // the group's BCC.
        _outlook.Inspectors.Add(newMail);
        var mail = ReceivedMail();
        Select(mail);

        Assert.Equal("Support", newMail.SentOnBehalfOfName);
        Assert.Equal(new[] { _support.Address }, Bcc(newMail));
        Assert.Equal("Support", mail.Forward().SentOnBehalfOfName);
    }

    [Fact]
    public void Replies_fall_back_to_the_default_from_and_existing_mail_is_left_alone()
    {
        // Sales is not in the directory here, so the default from stays the plain address;
        // replyGroupWithGroupMail is not set, so a reply to a Support mail takes the default
        // instead of the group.
        _bridge.SetPageData("{\"groupEmails\":[\"support@contoso.com\"],\"defaultReplyMail\":\"sales@contoso.com\"}");
        var mail = ReceivedMail();
        Select(mail);
        // Opening the received mail in an inspector must leave its own from untouched, as the
        // second assertion checks.
        _outlook.Inspectors.Add(mail);

        Assert.Equal("sales@contoso.com", mail.Reply().SentOnBehalfOfName);
        Assert.Equal("", mail.SentOnBehalfOfName);
    }

    [Fact]
    public void SetSidePanelClosedState_hides_and_shows_the_pane()
    {
        _bridge.SetSidePanelClosedState(false);
        Assert.True(Pane.Visible);
        _bridge.SetSidePanelClosedState(true);
        Assert.False(Pane.Visible);
    }

    [Fact]
    public void RemoveAuthenticatedAccount_reloads_the_page()
    {
        _bridge.RemoveAuthenticatedAccount();

        Assert.Equal($"reload: {Constants.EvtaroLocation}", Page.Last());
    }

    [Fact]
    public void Sign_in_returns_null_when_it_fails()
    {
        // Both calls are expected to return null here rather than throw.
        Assert.Null(_bridge.GetAccessToken());
        Assert.Null(_bridge.InitiateAuthentication());
    }

    private MailItem ReplyToGroupMail(bool replyAll)
    {
        // Mails received for Support are to be answered from Support; the mail is selected twice,
        // and as the earlier test shows, the second selection posts nothing new.
        _bridge.SetPageData("{\"groupEmails\":[\"support@contoso.com\"],\"replyGroupWithGroupMail\":true}");
        var mail = ReceivedMail();
        Select(mail);
        Select(mail);
        _bridge.SetConversationEmail("case-42@evtaro.example");
        return replyAll ? mail.ReplyAll() : mail.Reply();
    }

    private MailItem ReceivedMail(string? receivedFor = "support@contoso.com")
    {
        // The categories hold the conversation ID after "Work sbxg/"; a null receivedFor leaves
        // the property unset, so reading it throws in the accessor.
        var mail = new MailItem(_outlook.Session) { EntryID = Guid.NewGuid().ToString("N"), Sent = true, Categories = $"Work sbxg/{ConversationId}" };
        if (receivedFor != null)
        {
            mail.PropertyAccessor.SetProperty(ReceivedBy, receivedFor);
        }

        return mail;
    }

    private void Select(MailItem mail)
    {
        Explorer.ClearSelection();
        Explorer.AddToSelection(mail);
    }

    private static string[] Bcc(MailItem mail)
    {
        // Gives the addresses of BCC recipients in recipient order; Exchange entries give their
        // legacy DN, which is why tests compare with _support.Address.
        return mail.Recipients.Cast<Recipient>().Where(recipient => recipient.Type == (int)OlMailRecipientType.olBCC).Select(recipient => recipient.AddressEntry.Address).ToArray();
    }
}
