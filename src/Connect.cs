/*
 * Ties the add-in into Outlook: it loads dependent assemblies from its own folder, supplies the
 * ribbon and a right-docked task pane, and wires Outlook events to a Bridge shared with the pane.
 * Selecting a sent, categorized mail reports its conversation tag and mailbox address to the page.
 * When a reply, forward or new mail is created, it sets the sender from page data and fills BCC.
 * While that mail's From field changes, a group's Exchange address is added to or removed from
 * BCC, using lookups built from the page's group emails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using SyvaNor.Models;
using SyvaNor.Models.Events;
using SyvaNor.Services;
using AddInDesignerObjects;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Exception = System.Exception;
using Selection = Microsoft.Office.Interop.Outlook.Selection;
using Task = System.Threading.Tasks.Task;

namespace SyvaNor;

/// <summary>
/// The object for implementing an Add-in.
/// </summary>
[ProgId("SyvaNor")]
[Guid("cf15498b-3691-479f-bbb8-3d0a367e9fb3")]
[ComVisible(true)]
public partial class Connect : _IDTExtensibility2, IRibbonExtensibility, ICustomTaskPaneConsumer
{
    /// <summary>
    /// Maps a group's Exchange address to the group email exactly as the page sent it; rebuilt each
    /// time page data is set.
    /// </summary>
    private Dictionary<string, string> _groupEmailAddressLdapMatchDictionary = new ();
    /// <summary>
    /// Maps the page's group email back to its Exchange address.
    /// </summary>
    private Dictionary<string, string> _groupEmailAddressLdapReverseMatchDictionary = new ();
    /// <summary>
    /// Maps the page's group email to its address-book display name; keys are compared exactly and
    /// case-sensitively.
    /// </summary>
    private Dictionary<string, string> _groupEmailAddressNames = new ();
    /// <summary>
    /// Inbox folders of shared mailboxes, cached by address so that each one is resolved once for
    /// the add-in's lifetime.
    /// </summary>
    private readonly Dictionary<string, MAPIFolder> _mailDefaultFolders = new ();

    private static readonly string _baseDirectory;

    private Application _application;
    private IRibbonUI _ribbon;
    private CustomTaskPane _taskPane;
    private Explorer _currentExplorer;
    private Bridge _bridge;

    private Inspectors _inspectors;
    private MailItem? _activeMailItem;
    /// <summary>
    /// The conversation id and mailbox address last sent to the page; used to skip sending again
    /// when another mail of the same conversation is selected.
    /// </summary>
    private string? _activeMailConversationId;
    private string? _activeMailAddress;
    private ActiveEmailBcc _activeEmailBcc = new ();

    // Matches: sbxg/12345678-1234-1234-1234-123456789012 as well as sbxg/ABCDEFGH-ABCD-ABCD-ABCD-ABCDEFGHIJKL
    private static readonly Regex EvtaroConversationIdRegex = new ("(?<=(?>^| )sbxg/)([0-f]{8}-[0-f]{4}-[0-f]{4}-[0-f]{4}-[0-f]{12})", RegexOptions.Compiled);
    /// <summary>
    /// The reply, forward or new mail whose From changes drive the BCC handling; only the most
    /// recent one is tracked.
    /// </summary>
    private MailItem? _activeResponseMailItem;

    static Connect()
    {
        var assemblyFolder = Path.GetDirectoryName(Assembly.GetAssembly(typeof(Connect)).Location);

        // When the folder can't be found, the resolver is not hooked and dependencies are found
        // only through default probing.
        if (assemblyFolder == null)
        {
            return;
        }

        _baseDirectory = assemblyFolder;

        AppDomain.CurrentDomain.AssemblyResolve += TryLoadFromBaseDirectory;
    }

    private static Assembly? TryLoadFromBaseDirectory(object sender, ResolveEventArgs e)
    {
        var assemblyName = new AssemblyName(e.Name);
        var assemblyPath = Path.Combine(_baseDirectory, $"{assemblyName.Name}.dll");

        return !File.Exists(assemblyPath) ? null : Assembly.Load(AssemblyName.GetAssemblyName(assemblyPath));
    }

    public void Initialize(Bridge bridge)
    {
        _bridge = bridge;
    }

    public void OnOpenEvtaroButton(IRibbonControl control)
    {
        _bridge.SwitchSidePanelState();
    }

    public string GetCustomUI(string ribbonId)
    {
        return Resources.ribbon;
    }

    public Bitmap GetEvtaroIcon(IRibbonControl control)
    {
        return Resources.icon_32;
    }

    public void Ribbon_Load(IRibbonUI ribbonUi)
    {
        _ribbon = ribbonUi;
    }

    public async void CTPFactoryAvailable(ICTPFactory factory)
    {
        // The pane hosts a TaskPane control created by its type name; _bridge must already be
        // assigned here, because the control is initialized with it.
        _taskPane = factory.CreateCTP(typeof(TaskPane).FullName, Constants.TaskPaneTitle);
        _taskPane.DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
        _taskPane.Width = 350;

        if (_taskPane.ContentControl is TaskPane taskPaneControl)
        {
            await taskPaneControl.InitializeAsync(_bridge);
        }
    }

    private async void ThisAddIn_Startup()
    {
        var authenticationService = new AuthenticationService(Constants.AzureClientId, Constants.AzureTenant, _application);

        try
        {
            await authenticationService.InitializeCacheAsync(Constants.EvtaroAppDataFolder);
        }
        catch (Exception)
        {
            // When there are multiple instances of Outlook running, only the first will be able to acquire a lock and start using the cache.
            // No one should be interested if this operation fails.
        }

        // The bridge is created before any Outlook event is hooked, because every handler below
        // reaches it.
        _bridge = new Bridge(authenticationService);

        _bridge.PageDataSet += BridgeOnPageDataSet;
        _bridge.OnSetSidePanelClosedState += BridgeOnOnSetSidePanelClosedState;
        _bridge.SearchEmail += BridgeOnSearchEmail;
        _bridge.OnSwitchSidePanelState += BridgeOnOnSwitchSidePanelState;

        _inspectors = _application.Inspectors;
        _currentExplorer = _application.ActiveExplorer();
        // Only the explorer that is active at startup is followed, so selection changes in other
        // explorer windows are not seen.
        _currentExplorer.SelectionChange += CurrentExplorerOnSelectionChange;
        _inspectors.NewInspector += InspectorsOnNewInspector;
    }

    /// <summary>
    /// Duplicate entries in GroupEmails keep one entry; when two groups resolve to one Exchange
    /// address, the later group is the one matched to it.
    /// </summary>
    private void BridgeOnPageDataSet(object? sender, EventArgs e)
    {
        // For each group email address, try to find a match in the address book, and add it to the dictionary if found.
        // This is done to avoid looking up the address entry of a group multiple times.
        _groupEmailAddressLdapMatchDictionary = new Dictionary<string, string>();
        _groupEmailAddressLdapReverseMatchDictionary = new Dictionary<string, string>();
        _groupEmailAddressNames = new Dictionary<string, string>();

        foreach (var retrievedEmail in _bridge.PageData!.GroupEmails)
        {
            var addressEntry = GetEmailAddressEntry(retrievedEmail);
            
            // A group address that does not resolve to an Exchange entry is left out of all three
            // maps, so it never sets the sender or BCC.
            if (addressEntry == null)
            {
                continue;
            }

            _groupEmailAddressLdapMatchDictionary[addressEntry.Address] = retrievedEmail;
            _groupEmailAddressLdapReverseMatchDictionary[retrievedEmail] = addressEntry.Address;
            _groupEmailAddressNames[retrievedEmail] = addressEntry.Name;
        }
    }

    private void InspectorsOnNewInspector(Inspector inspector)
    {
        if (inspector.CurrentItem is not MailItem mailItem)
        {
            return;
        }
        
        if (mailItem.EntryID is not null) // An existing mail has an EntryID
        {
            return;
        }
        
        // New mail gets the default reply address as its sender and becomes the response tracked
        // for BCC.
        SetDefaultEmailAddresses(mailItem);
    }

    private void CurrentExplorerOnSelectionChange()
    {
        // Cleared first so that an empty or non-mail selection leaves no active mail behind.
        _activeMailItem = null;
        Selection selection = _currentExplorer.Selection;
        
        if (selection.Count <= 0)
        {
            return;
        }

        // When several items are selected, only the first one counts.
        if (selection[1] is not MailItem mailItem)
        {
            return;
        }

        SetActiveEmail(mailItem);

        // Unsent or uncategorized mail tells the page that no conversation is open and resets the
        // cache, so the next tagged mail is always sent even when it matches the earlier one.
        if (!mailItem.Sent || mailItem.Categories == null)
        {
            _bridge.OnOpenConversation(null, null);
            _activeMailConversationId = null;
            _activeMailAddress = null;
            return;
        }

        string mailAddress = null;
        // Handle the possible exceptions
        try
        {
            // If reading the property throws, the address stays null and the conversation opens
            // without a mailbox address.
            mailAddress = mailItem.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x5D08001F") as string;
        }
        catch
        {
        }
        string conversationId = GetConversationEvtaroId(mailItem);

        // Open same conversation when opening 2 emails of the same conversation only once
        if (_activeMailConversationId == conversationId && _activeMailAddress == mailAddress)
        {
            // Selecting two sent mails tagged with the same id from the same mailbox reaches the
            // page once; the second selection returns here.
            return;
        }
        _bridge.OnOpenConversation(conversationId, mailAddress);
        _activeMailConversationId = conversationId;
        _activeMailAddress = mailAddress;
    }

    private static string GetConversationEvtaroId(MailItem mailItem)
    {
        // Categories is non-null here, because the caller returns earlier when it is null.
        if (!mailItem.Categories.Contains("sbxg/"))
        {
            return null;
        }

        var matches = EvtaroConversationIdRegex.Matches(mailItem.Categories!);

        if (matches.Count != 0)
        {
            // Only the first tag is used; the value excludes "sbxg/" because the regex matches the
            // prefix only as a lookbehind.
            return matches[0].Value;
        }

        return null;
    }

    private void BridgeOnOnSetSidePanelClosedState(object? sender, SetSidePanelClosedStateEventArgs e)
    {
        _taskPane.Visible = !e.IsClosed;
    }

    private async void BridgeOnSearchEmail(object? sender, SearchEmailEventArgs e)
    {
        try
        {
            // With no mailbox address, the search runs in whatever store is current.
            if (!string.IsNullOrEmpty(e.MailAddress))
            {
                if (!_mailDefaultFolders.TryGetValue(e.MailAddress, out var folder))
                {
                    var recipient = _currentExplorer.Session.CreateRecipient(e.MailAddress);
                    folder = _currentExplorer.Session.GetSharedDefaultFolder(recipient, OlDefaultFolders.olFolderInbox);
                    _mailDefaultFolders.Add(e.MailAddress, folder);
                }

                // The folder is switched only when the target mailbox is in a different store than
                // the current folder; the 500 ms delay comes before the search, which runs in the
                // current store.
                if (folder.StoreID != _currentExplorer.CurrentFolder.StoreID)
                {
                    _currentExplorer.SelectFolder(folder);
                    await Task.Delay(500);
                }
            }
        }
        catch
        {
        }

        // Any failure while resolving or switching the mailbox is ignored, and the search still
        // runs in the store that is current.
        _currentExplorer.Search(e.SearchText, OlSearchScope.olSearchScopeCurrentStore);
    }

    /// <summary>
    /// Starting a new response forgets which BCC value was filled for the previous one; the new
    /// response's From changes are followed from here on.
    /// </summary>
    private void SetActiveResponseMailItem(MailItem mailItem)
    {
        _activeResponseMailItem = mailItem;
        _activeEmailBcc = new ActiveEmailBcc();
        ((ItemEvents_10_Event)mailItem).PropertyChange += MailItemOnPropertyChange;
    }

    /// <summary>
    /// Detaching first keeps the handlers attached once when the same mail is selected again.
    /// </summary>
    private void SetActiveEmail(MailItem mailItem)
    {
        _activeMailItem = mailItem;
        var itemEvents = (ItemEvents_10_Event)mailItem;
        itemEvents.Reply -= MailItemOnReply;
        itemEvents.ReplyAll -= MailItemOnReplyAll;
        itemEvents.Forward -= MailItemOnForward;
        itemEvents.Reply += MailItemOnReply;
        itemEvents.ReplyAll += MailItemOnReplyAll;
        itemEvents.Forward += MailItemOnForward;
    }

    /// <summary>
    /// The conversation email set by the page goes in BCC; the reply goes out from the group the
    /// selected mail was received for when the page asks for it, else from the default reply address.
    /// </summary>
    private void SetEmailAddresses(object response)
    {
        var mailItem = (MailItem)response;
        SetActiveResponseMailItem(mailItem);

        if (_bridge.ConversationEmail is { } conversationEmail)
        {
            var recipient = mailItem.Recipients.Add(conversationEmail);
            recipient.Type = (int)OlMailRecipientType.olBCC;
            recipient.Resolve();
            _activeEmailBcc.SetFilledBccValue(conversationEmail, true);
        }

        // With ReplyGroupWithGroupMail true and a selected mail received for "team@x", which
        // resolved to an Exchange group, the reply is sent on behalf of that group's display name;
        // otherwise DefaultReplyMail is used, and nothing is set when that is empty too.
        var replyFromGroup = _bridge.PageData is { ReplyGroupWithGroupMail: true } && _activeMailAddress is not null && _groupEmailAddressNames.ContainsKey(_activeMailAddress);
        SetSentOnBehalfOf(mailItem, replyFromGroup ? _activeMailAddress : _bridge.PageData?.DefaultReplyMail);
    }

    /// <summary>
    /// New mail and forwards go out from the default reply address when the page has set one.
    /// </summary>
    private void SetDefaultEmailAddresses(object item)
    {
        var mailItem = (MailItem)item;
        SetActiveResponseMailItem(mailItem);
        SetSentOnBehalfOf(mailItem, _bridge.PageData?.DefaultReplyMail);
    }

    /// <summary>
    /// A group is set by its display name, any other address as it is; Outlook then raises
    /// PropertyChange("SentOnBehalfOfName").
    /// </summary>
    private void SetSentOnBehalfOf(MailItem mailItem, string? email)
    {
        if (string.IsNullOrEmpty(email))
        {
            return;
        }

        mailItem.SentOnBehalfOfName = _groupEmailAddressNames.TryGetValue(email!, out var name) ? name : email!;
    }

    /// <summary>
    /// Takes the group email found for the new sender and puts its Exchange address in BCC only
    /// once: when a BCC recipient already has that address, the address is just recorded as filled;
    /// otherwise a recipient is added, resolved and recorded. A group email that has no Exchange
    /// address does nothing.
    /// </summary>
    private void AddEmailToActiveResponseBcc(string email)
    {
        //email ldap format to email address for group
        if (!_groupEmailAddressLdapReverseMatchDictionary.TryGetValue(email, out var emailAddressEntryLdap))
        {
            return;
        }

        Recipients recipients = _activeResponseMailItem.Recipients;
        var alreadyHasRecipientBcc = recipients.Cast<Recipient>().Where(recipient => recipient.Type == (int)OlMailRecipientType.olBCC).Any(recipient => recipient.AddressEntry.Address == emailAddressEntryLdap);
        if (alreadyHasRecipientBcc)
        {
            _activeEmailBcc.SetFilledBccValue(emailAddressEntryLdap, false);
            return;
        }

        //group email format to ldap email
        if (!_groupEmailAddressLdapReverseMatchDictionary.ContainsKey(email))
        {
            return;
        }

        var bccRecipient = recipients.Add(emailAddressEntryLdap);
        bccRecipient.Type = (int)OlMailRecipientType.olBCC;
        bccRecipient.Resolve();
        _activeEmailBcc.SetFilledBccValue(emailAddressEntryLdap, false);
    }

    /// <summary>
    /// Removes the first BCC recipient whose address equals the recorded value and clears the
    /// record; when no recipient matches, both are left as they are.
    /// </summary>
    private void RemoveEmailFromActiveResponseBcc(string? email)
    {
        if (email is null)
        {
            return;
        }
        
        Recipients recipients = _activeResponseMailItem!.Recipients;

        foreach (Recipient recipient in recipients)
        {
            if (recipient.Type != (int)OlMailRecipientType.olBCC)
            {
                continue;
            }

            if (recipient.AddressEntry.Address != email)
            {
                continue;
            }
            
            recipients.Remove(recipient.Index);
            _activeEmailBcc.SetFilledBccValue(null, false);
            return;
        }
    }

    /// <summary>
    /// Reacts only to From changes: a cleared sender removes the BCC filled earlier, a sender that
    /// is a known group's Exchange address adds that group to BCC, and any other sender changes
    /// nothing.
    /// </summary>
    private void MailItemOnPropertyChange(string name)
    {
        if (_activeResponseMailItem == null)
        {
            return;
        }

        if (name == "SentOnBehalfOfName")
        {
            if (_activeResponseMailItem.Sender == null)
            {
                RemoveEmailFromActiveResponseBcc(_activeEmailBcc.FilledBccValue);
                return;
            }
            // The sender's Exchange address yields the page's group email, which
            // AddEmailToActiveResponseBcc maps back to the same Exchange address for BCC.
            if (_groupEmailAddressLdapMatchDictionary.TryGetValue(_activeResponseMailItem.Sender.Address, out var email))
            {
                AddEmailToActiveResponseBcc(email);
            }
        }
    }

    private AddressEntry? GetEmailAddressEntry(string email)
    {
        var session = _application.GetNamespace("MAPI");
        var recipient = session.CreateRecipient(email);
        recipient.Resolve();

        // Only Exchange entries are kept, so an address that resolves to any other entry type
        // yields null.
        if (recipient.AddressEntry.Type != "EX")
        {
            return null;
        }

        //AddressEntry object
        return recipient.AddressEntry;
    }

    private void BridgeOnOnSwitchSidePanelState(object? sender, EventArgs e)
    {
        // Toggles from the pane's current visibility, so both the ribbon button and the page's
        // switch call flip it.
        _taskPane.Visible = !_taskPane.Visible;
    }

    private void MailItemOnReply(object response, ref bool cancel)
    {
        SetEmailAddresses(response);
    }

    private void MailItemOnReplyAll(object response, ref bool cancel)
    {
        SetEmailAddresses(response);
    }

    /// <summary>
    /// A forward gets only the default sender, without the conversation BCC or the group sender
    /// that replies get.
    /// </summary>
    private void MailItemOnForward(object forward, ref bool cancel)
    {
        SetDefaultEmailAddresses(forward);
    }
}
