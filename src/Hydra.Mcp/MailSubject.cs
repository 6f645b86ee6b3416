namespace Hydra.Mcp;

/// <summary>Subjects as mail clients write them, so a reply threads with its original everywhere.</summary>
public static class MailSubject
{
    /// <summary>The subject with "Re: " in front, unless it already starts with Re: in any case.</summary>
    public static string ForReply(string subject)
    {
        subject = subject.Trim();

        return subject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? subject : "Re: " + subject;
    }
}
