/*
 * Exposes a COM-visible object through which the task pane page drives the add-in. Each page call
 * either returns a token from the authentication service or raises an event that Connect handles.
 * It also keeps the state the page sets: the parsed page data, the conversation email, and the
 * last conversation requested, which is sent again once page data arrives.
 */
using SyvaNor.Models;
using SyvaNor.Models.Events;
using SyvaNor.Services;
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyvaNor;

[ComVisible(true)]
public class Bridge
{
    /// <summary>
    /// Case-insensitive names let the page send camelCase JSON such as "groupEmails" and still fill
    /// GroupEmails.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new ()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly AuthenticationService authenticationService;
    /// <summary>
    /// The last conversation requested by the host, kept so IsReady can raise OpenConversation
    /// again after the page data arrives.
    /// </summary>
    private string? _conversationId;
    private string? _mailAddress;

    public Bridge(AuthenticationService authenticationService)
    {
        this.authenticationService = authenticationService;
    }

    public PageData? PageData { get; private set; }
    public string? ConversationEmail { get; private set; }

    public string InitiateAuthentication()
    {
        // Blocks until the interactive sign-in finishes; the service returns null for any failure.
        return authenticationService.GetAccessTokenInteractive().Result;
    }

    public string GetAccessToken()
    {
        return authenticationService.GetAccessTokenSilent().Result;
    }

    public event EventHandler<SetSidePanelClosedStateEventArgs>? OnSetSidePanelClosedState;

    public void SetSidePanelClosedState(bool isClosed)
    {
        OnSetSidePanelClosedState?.Invoke(this, new SetSidePanelClosedStateEventArgs(isClosed));
    }

    public event EventHandler? OnSwitchSidePanelState;

    public void SwitchSidePanelState()
    {
        OnSwitchSidePanelState?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler<OpenConversationEventArgs>? OpenConversation;

    public void OnOpenConversation(string? conversationId, string? mailAddress)
    {
        // Cleared so that replies in the new conversation get no BCC until the page calls
        // SetConversationEmail for it.
        _conversationId = conversationId;
        _mailAddress = mailAddress;
        ConversationEmail = null;
        OpenConversation?.Invoke(this, new(conversationId, mailAddress));
    }

    public event EventHandler<SearchEmailEventArgs>? SearchEmail;

    public void SearchMail(string searchText, string? mailAddress)
    {
        SearchEmail?.Invoke(this, new(searchText, mailAddress));
    }

    public event EventHandler? PageDataSet;

    public void SetPageData(string pageDataJson)
    {
        // PageDataSet is raised before IsReady so Connect rebuilds its group lookups before the
        // conversation is sent again.
        PageData = JsonSerializer.Deserialize<PageData>(pageDataJson, JsonSerializerOptions);
        PageDataSet?.Invoke(this, EventArgs.Empty);
        IsReady();
    }

    public void SetConversationEmail(string? conversationEmail)
    {
        ConversationEmail = conversationEmail;
    }

    public void IsReady()
    {
        // Nothing is raised when no conversation is stored; after OnOpenConversation("id", "a@b")
        // followed by SetPageData, OpenConversation fires a second time with ("id", "a@b").
        if (_conversationId is not null)
        {
            OpenConversation?.Invoke(this, new(_conversationId, _mailAddress));
        }
    }

    public event EventHandler? RefreshPage;

    public void RemoveAuthenticatedAccount()
    {
        // Waits until every cached account has been removed before RefreshPage is raised; the
        // boolean result is discarded.
        _ = authenticationService.RemoveAccounts().Result;
        RefreshPage?.Invoke(this, EventArgs.Empty);
    }
}
