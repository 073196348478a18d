/*
 * Carries the page's search text and the mailbox whose inbox is searched, or null to search the
 * current store.
 */
using System;

namespace SyvaNor.Models.Events;

public class SearchEmailEventArgs : EventArgs
{
    public SearchEmailEventArgs(string searchText, string? mailAddress)
    {
        SearchText = searchText;
        MailAddress = mailAddress;
    }

    public string SearchText { get; }
    public string? MailAddress { get; }
}
