using System.ComponentModel;

namespace Hydra.Mcp;

/// <summary>One account the client can read and send from.</summary>
/// <param name="Account">The identifier to pass to the other tools.</param>
/// <param name="Name">The display name the account has in Hydra.</param>
/// <param name="Provider">The provider behind it, for example Gmail or a general IMAP account.</param>
public sealed record AccountInfo(
    [Description("The identifier to pass to the other tools.")] string Account,
    [Description("The display name the account has in Hydra.")] string Name,
    [Description("The provider behind it, for example Gmail or a general IMAP account.")] string Provider);
