using System.Collections.Generic;
using Hydra.Engine;

namespace Hydra.Mcp;

/// <summary>
/// A change a client has made to the user's mail, in the form Hydra shows for its own changes.
/// </summary>
/// <param name="Session">The account the change is made in.</param>
/// <param name="Kind">What was done to the messages.</param>
/// <param name="Messages">The messages as they were before the change.</param>
/// <param name="Destination">Where they went; <see langword="null"/> when they kept their folder.</param>
public sealed record MailChange(
    AccountSession Session,
    MailChangeKind Kind,
    IReadOnlyList<ChangedMessage> Messages,
    MailFolder? Destination)
{
    /// <summary>Whether the change can be put back: only a move, an archive or a delete.</summary>
    public bool Undoable => Kind is MailChangeKind.Moved or MailChangeKind.Archived
        or MailChangeKind.Deleted;

    /// <summary>
    /// What is announced, for example "Hydra archived 3 messages. Press Control Z to put them back."
    /// </summary>
    /// <param name="appName">The shell's name, which begins the sentence.</param>
    public string Sentence(string appName)
    {
        var count = Messages.Count;
        // One message reads "a message" and "it"; three read "3 messages" and "them". A count of
        // zero also takes the plural.
        var what = count == 1 ? "a message" : $"{count} messages";
        var pronoun = count == 1 ? "it" : "them";

        // The default arm serves MarkedNotJunk, and any kind added later without an arm of its own
        // would be announced as going back to the Inbox.
        var action = Kind switch
        {
            MailChangeKind.MarkedRead => "marked " + what + " as read",
            MailChangeKind.MarkedUnread => "marked " + what + " as unread",
            MailChangeKind.Flagged => "flagged " + what,
            MailChangeKind.Unflagged => "removed the flag from " + what,
            MailChangeKind.Moved => "moved " + what + " to " + (Destination?.Name ?? "another folder"),
            MailChangeKind.Archived => "archived " + what,
            MailChangeKind.Deleted => "deleted " + what,
            MailChangeKind.MarkedJunk => "moved " + what + " to Junk",
            _ => "moved " + what + " back to your Inbox",
        };

        // Only undoable kinds get the Control Z hint, as in "Hydra archived 3 messages. Press
        // Control Z to put them back." against "Hydra flagged a message." MarkedJunk moves mail
        // yet gets no hint.
        return Undoable
            ? $"{appName} {action}. Press Control Z to put {pronoun} back."
            : $"{appName} {action}.";
    }
}

/// <summary>One message as it was before the change, with where it is held now.</summary>
/// <param name="Before">The message as it was before the change.</param>
/// <param name="IdNow">The identifier the message has now.</param>
public sealed record ChangedMessage(Message Before, string IdNow);

/// <summary>What a client did to the messages of a <see cref="MailChange"/>.</summary>
public enum MailChangeKind
{
    MarkedRead,
    MarkedUnread,
    Flagged,
    Unflagged,
    Moved,
    Archived,
    Deleted,
    MarkedJunk,
    MarkedNotJunk,
}
