/*
 * Holds the settings the page sends as JSON; the arrays start empty, so a missing property gives
 * an empty array rather than null.
 */
namespace SyvaNor.Models;

public class PageData
{
    public string[] GroupEmails { get; set; } = System.Array.Empty<string>();

    public string[] Groups { get; set; } = System.Array.Empty<string>();

    public string? DefaultReplyMail { get; set; }

    public bool ReplyGroupWithGroupMail { get; set; }
}
