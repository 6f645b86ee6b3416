// A stand-in of the Hydra app: the mailbox file it reads in place of Hydra's accounts and its user.
using Hydra.Engine;
using Hydra.Mcp;

namespace Hydra;

/// <summary>Hydra's accounts, its address book, and the two answers the real Hydra gets from its user.</summary>
/// <param name="Access">The answer to Hydra's notification, or as set in its Settings.</param>
/// <param name="Send">The choice made in Hydra's send window.</param>
public sealed record MailboxFile(
    IReadOnlyList<AccountEntry> Accounts, IReadOnlyList<Contact> Contacts, AccessDecision Access, SendDecision Send);

/// <summary>One signed-in account with its folders and messages.</summary>
public sealed record AccountEntry(
    string Id, string Address, string Name, MailProvider Provider, string? Signature, bool SignatureOn,
    IReadOnlyList<MailFolder> Folders, IReadOnlyList<MessageEntry> Messages);

/// <summary>One message with its body and attachments.</summary>
public sealed record MessageEntry(
    string Id, string Folder, string FromName, string From, string To, string? Cc, string Subject,
    DateTimeOffset Date, bool Read, bool Flagged, string Body, IReadOnlyList<Attachment>? Attachments);
