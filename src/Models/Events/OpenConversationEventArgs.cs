/*
 * Carries the conversation id and mailbox address sent to the page; either may be null when no
 * tagged conversation is selected.
 */
using System;

namespace SyvaNor.Models.Events;

public class OpenConversationEventArgs : EventArgs
{
    public OpenConversationEventArgs(string? conversationId, string? mailAddress)
    {
        ConversationId = conversationId;
        MailAddress = mailAddress;
    }

    public string? ConversationId { get; }
    public string? MailAddress { get; }
}
