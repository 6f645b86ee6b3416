// A stand-in of Hydra's engine: only the members Hydra.Mcp uses.
namespace Hydra.Engine;

/// <summary>One account signed in to Hydra.</summary>
public sealed record Account(string Id, string EmailAddress, string DisplayName, MailProvider Provider);

/// <summary>Who serves an account's mail.</summary>
public enum MailProvider
{
    Gmail,
    Outlook,
    Imap,
}
