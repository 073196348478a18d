// Stand-in for Outlook and its interop assembly (Microsoft.Office.Interop.Outlook): a small
// in-memory Outlook with one explorer, a directory of address entries and mail items that raise
// Outlook's events. It has the members the add-in calls, plus the few a host uses to act as the
// user: Explorer.AddToSelection and ClearSelection, Inspectors.Add, MailItem.Reply, ReplyAll and
// Forward, PropertyAccessor.SetProperty and NameSpace.AddExchangeEntry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook;

public delegate void ExplorerEvents_10_SelectionChangeEventHandler();
public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);
public delegate void ItemEvents_10_ReplyEventHandler(object Response, ref bool Cancel);
public delegate void ItemEvents_10_ReplyAllEventHandler(object Response, ref bool Cancel);
public delegate void ItemEvents_10_ForwardEventHandler(object Forward, ref bool Cancel);
public delegate void ItemEvents_10_PropertyChangeEventHandler(string Name);

public enum OlDefaultFolders
{
    olFolderInbox = 6
}

public enum OlSearchScope
{
    olSearchScopeCurrentStore = 4
}

public enum OlMailRecipientType
{
    olTo = 1,
    olBCC = 3
}

public class Application
{
    private readonly Explorer _explorer;

    public Application()
    {
        _explorer = new Explorer(Session);
    }

    public NameSpace Session { get; } = new ();

    public Inspectors Inspectors { get; } = new ();

    public Explorer ActiveExplorer() => _explorer;

    public NameSpace GetNamespace(string Type) => Session;

    public object ActiveWindow() => _explorer;
}

public class NameSpace
{
    private readonly List<AddressEntry> _directory = new ();

    /// <summary>
    /// Adds an Exchange mailbox, found afterwards by its SMTP address, display name or legacy DN.
    /// </summary>
    public AddressEntry AddExchangeEntry(string smtpAddress, string name)
    {
        var entry = new AddressEntry($"/o=EVTARO/ou=Exchange/cn=Recipients/cn={smtpAddress.Split('@')[0]}", name, "EX", smtpAddress);
        _directory.Add(entry);
        return entry;
    }

    public Recipient CreateRecipient(string RecipientName) => new (this, RecipientName, null);

    /// <summary>
    /// Only an Exchange mailbox has a shared inbox; its StoreID is the mailbox's address.
    /// </summary>
    public MAPIFolder GetSharedDefaultFolder(Recipient Recipient, OlDefaultFolders FolderType)
    {
        Recipient.Resolve();
        if (Recipient.AddressEntry.Type != "EX")
        {
            throw new COMException($"The operation failed because '{Recipient.Name}' has no Exchange mailbox.");
        }

        return new MAPIFolder(Recipient.AddressEntry.Address);
    }

    internal AddressEntry Resolve(string name)
    {
        return _directory.FirstOrDefault(entry => new[] { entry.Address, entry.Name, entry.SmtpAddress }.Contains(name, StringComparer.OrdinalIgnoreCase))
               ?? new AddressEntry(name, name, "SMTP", name);
    }
}

public class AddressEntry
{
    internal AddressEntry(string address, string name, string type, string smtpAddress)
    {
        Address = address;
        Name = name;
        Type = type;
        SmtpAddress = smtpAddress;
    }

    public string Address { get; }
    public string Name { get; }
    public string Type { get; }
    internal string SmtpAddress { get; }
}

public class MAPIFolder
{
    internal MAPIFolder(string storeID)
    {
        StoreID = storeID;
    }

    public string StoreID { get; }
}

public class Explorer
{
    internal Explorer(NameSpace session)
    {
        Session = session;
        CurrentFolder = new MAPIFolder("personal");
    }

    public event ExplorerEvents_10_SelectionChangeEventHandler? SelectionChange;

    public NameSpace Session { get; }

    public Selection Selection { get; } = new ();

    public MAPIFolder CurrentFolder { get; set; }

    public string Caption => "Inbox - Outlook";

    /// <summary>
    /// The last search run, with the store it ran in.
    /// </summary>
    public string? LastSearch { get; private set; }

    public void SelectFolder(MAPIFolder Folder) => CurrentFolder = Folder;

    public void Search(string Query, OlSearchScope SearchScope) => LastSearch = $"{Query} ({SearchScope} {CurrentFolder.StoreID})";

    public void AddToSelection(object Item)
    {
        Selection.Items.Add(Item);
        SelectionChange?.Invoke();
    }

    public void ClearSelection()
    {
        Selection.Items.Clear();
        SelectionChange?.Invoke();
    }
}

public class Selection
{
    internal readonly List<object> Items = new ();

    public int Count => Items.Count;

    public object this[object Index] => Items[(int)Index - 1];
}

public class Inspectors
{
    public event InspectorsEvents_NewInspectorEventHandler? NewInspector;

    public Inspector Add(object Item)
    {
        var inspector = new Inspector(Item);
        NewInspector?.Invoke(inspector);
        return inspector;
    }
}

public class Inspector
{
    internal Inspector(object item)
    {
        CurrentItem = item;
    }

    public object CurrentItem { get; }
}

public interface ItemEvents_10_Event
{
    event ItemEvents_10_ReplyEventHandler? Reply;
    event ItemEvents_10_ReplyAllEventHandler? ReplyAll;
    event ItemEvents_10_ForwardEventHandler? Forward;
    event ItemEvents_10_PropertyChangeEventHandler? PropertyChange;
}

/// <summary>
/// A mail; Reply, ReplyAll and Forward create an unsent response and raise the matching event.
/// </summary>
public class MailItem : ItemEvents_10_Event
{
    private readonly NameSpace _session;
    private string _sentOnBehalfOfName = "";
    private ItemEvents_10_ReplyEventHandler? _reply;
    private ItemEvents_10_ReplyAllEventHandler? _replyAll;
    private ItemEvents_10_ForwardEventHandler? _forward;

    public MailItem(NameSpace session)
    {
        _session = session;
        Recipients = new Recipients(session);
    }

    event ItemEvents_10_ReplyEventHandler? ItemEvents_10_Event.Reply { add => _reply += value; remove => _reply -= value; }
    event ItemEvents_10_ReplyAllEventHandler? ItemEvents_10_Event.ReplyAll { add => _replyAll += value; remove => _replyAll -= value; }
    event ItemEvents_10_ForwardEventHandler? ItemEvents_10_Event.Forward { add => _forward += value; remove => _forward -= value; }
    public event ItemEvents_10_PropertyChangeEventHandler? PropertyChange;

    public string? EntryID { get; set; }
    public bool Sent { get; set; }
    public string? Categories { get; set; }
    public PropertyAccessor PropertyAccessor { get; } = new ();
    public Recipients Recipients { get; }
    public AddressEntry? Sender { get; private set; }

    /// <summary>
    /// The From: Sender becomes the entry the name resolves to, or null when it is cleared.
    /// </summary>
    public string SentOnBehalfOfName
    {
        get => _sentOnBehalfOfName;
        set
        {
            _sentOnBehalfOfName = value;
            Sender = value == "" ? null : _session.Resolve(value);
            PropertyChange?.Invoke(nameof(SentOnBehalfOfName));
        }
    }

    /// <summary>
    /// Outlook's Reply pre-addresses the response to the original sender and does not complete it
    /// when a Reply handler sets Cancel; here the response has no recipients and the Cancel value
    /// the handlers set is ignored.
    /// </summary>
    public MailItem Reply()
    {
        var (response, cancel) = (new MailItem(_session), false);
        _reply?.Invoke(response, ref cancel);
        return response;
    }

    /// <summary>
    /// As with Reply, the response starts without recipients and a Cancel set by a handler is
    /// ignored here.
    /// </summary>
    public MailItem ReplyAll()
    {
        var (response, cancel) = (new MailItem(_session), false);
        _replyAll?.Invoke(response, ref cancel);
        return response;
    }

    public MailItem Forward()
    {
        var (response, cancel) = (new MailItem(_session), false);
        _forward?.Invoke(response, ref cancel);
        return response;
    }
}

/// <summary>
/// Reading a property the mail lacks throws, as in Outlook.
/// </summary>
public class PropertyAccessor
{
    private readonly Dictionary<string, object> _properties = new ();

    public object GetProperty(string SchemaName)
    {
        return _properties.TryGetValue(SchemaName, out var value) ? value : throw new COMException($"The property \"{SchemaName}\" is unknown or cannot be found.");
    }

    public void SetProperty(string SchemaName, object Value) => _properties[SchemaName] = Value;
}

public class Recipients : IEnumerable
{
    private readonly NameSpace _session;
    internal readonly List<Recipient> Items = new ();

    internal Recipients(NameSpace session)
    {
        _session = session;
    }

    public Recipient Add(string Name)
    {
        var recipient = new Recipient(_session, Name, this);
        Items.Add(recipient);
        return recipient;
    }

    public void Remove(int Index) => Items.RemoveAt(Index - 1);

    public IEnumerator GetEnumerator() => Items.GetEnumerator();
}

public class Recipient
{
    private readonly NameSpace _session;
    private readonly Recipients? _owner;

    internal Recipient(NameSpace session, string name, Recipients? owner)
    {
        _session = session;
        _owner = owner;
        Name = name;
        AddressEntry = new AddressEntry(name, name, "SMTP", name);
    }

    public string Name { get; }
    public int Type { get; set; } = (int)OlMailRecipientType.olTo;
    public AddressEntry AddressEntry { get; private set; }
    public int Index => _owner?.Items.IndexOf(this) + 1 ?? 0;

    /// <summary>
    /// Outlook's Resolve returns false when a name cannot be resolved; here it always returns true,
    /// and an unknown name becomes a plain SMTP entry with the name as its address.
    /// </summary>
    public bool Resolve()
    {
        AddressEntry = _session.Resolve(Name);
        return true;
    }
}
