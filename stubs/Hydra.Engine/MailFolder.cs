// A stand-in of Hydra's engine: only the members Hydra.Mcp uses.
namespace Hydra.Engine;

/// <summary>One of an account's folders, with its counts as the store last saw them.</summary>
/// <param name="ParentId">The folder it sits in; empty at the top.</param>
/// <param name="HoldsMail">False for a folder that only holds other folders, as IMAP's NoSelect.</param>
public sealed record MailFolder(string Id, string Name, string ParentId, FolderKind Kind, bool HoldsMail)
{
    public int UnreadCount { get; init; }

    public int TotalCount { get; init; }
}

/// <summary>What a folder is for.</summary>
public enum FolderKind
{
    Other,
    Inbox,
    Drafts,
    Sent,
    Archive,
    Junk,
    Trash,
}
