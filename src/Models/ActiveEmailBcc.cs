/*
 * Records the BCC value last filled on the current response, and whether it was the conversation
 * email rather than a group's Exchange address.
 */
namespace SyvaNor.Models;

public class ActiveEmailBcc
{
    public string? FilledBccValue { get; private set; }

    public bool IsFilledBccValueEmail { get; private set; }

    public void SetFilledBccValue(string? value, bool isEmailAddress)
    {
        FilledBccValue = value;
        IsFilledBccValueEmail = isEmailAddress;
    }
}
