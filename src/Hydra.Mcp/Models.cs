using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;
using Hydra.Engine;

namespace Hydra.Mcp;

/// <summary>
/// One folder with its unread and total message counts. It has no Account field, unlike the message
/// records, so the caller has to keep track of which account a folder belongs to. Unlike the
/// records below, its fields carry no Description attributes.
/// </summary>
public sealed record FolderInfo(
    string Id,
    string Name,
    string ParentId,
    string Kind,
    int Unread,
    int Total);

/// <summary>
/// Result of send_message: the account it went out from, the
/// recipient and the subject.
///
/// Example: new MessageSent("work", "someone@example.com", "Hi").
/// </summary>
public sealed record MessageSent(string Account, string To, string Subject);

/// <summary>
/// The plain-text rendering of one message. A truncated body is
/// flagged in BodyTruncated rather than cut silently.
///
/// Received is null when the message carries no date, and Cc is
/// null when the message has no Cc header.
///
/// Example: new MessageText("work", "42", "Someone <someone@example.com>", "",
/// null, "Hi", null, "Ahoy", false, []).
/// </summary>
public sealed record MessageText(
    string Account, string Id, string From, string To, string? Cc, string Subject,
    DateTimeOffset? Received, string Body, bool BodyTruncated,
    IReadOnlyList<AttachmentInfo> Attachments);

/// <summary>
/// The shaped result of a mark/flag change: the account, the ids
/// that were changed, and the per-account failures that ride
/// beside the data.
/// Example: { Changed: [{ OldId: "42", NewId: null }], Failures: ["dead: login failed"] }.
/// </summary>
public sealed record MailChangeResult(
    string Account, IReadOnlyList<ChangedId> Changed, IReadOnlyList<string> Failures);

/// <summary>
/// One changed id and what became of it: the id before the change
/// and, where the change gave the message a new id, that new id.
/// Example: new ChangedId("42", null).
/// </summary>
public sealed record ChangedId(string OldId, string? NewId);

/// <summary>
/// The result of undo_last_change. Said says what was reverted.
/// </summary>
public sealed record UndoResult(string Said);

/// <summary>One message in a listing or a search, without its body.</summary>
/// <param name="Account">The account it is in.</param>
/// <param name="Id">The identifier to pass to read_message and the tools that change messages.</param>
/// <param name="FolderId">The folder it is in, as given by list_folders.</param>
/// <param name="From">Who sent it: "Name &lt;address&gt;", or just the address.</param>
/// <param name="Subject">Its subject.</param>
/// <param name="Received">When it arrived.</param>
/// <param name="Unread">Whether it is still unread.</param>
/// <param name="Flagged">Whether it is flagged.</param>
public sealed record MessageSummary(
    [Description("The account it is in.")] string Account,
    [Description("The identifier to pass to read_message and the tools that change messages.")] string Id,
    [Description("The folder it is in, as given by list_folders.")] string FolderId,
    [Description("Who sent it: \"Name <address>\", or just the address.")] string From,
    [Description("Its subject.")] string Subject,
    [Description("When it arrived.")] DateTimeOffset Received,
    [Description("Whether it is still unread.")] bool Unread,
    [Description("Whether it is flagged.")] bool Flagged)
{
    /// <summary>
    /// The account comes in as a parameter because the engine Message does not supply it here. The
    /// sender is built by MailTools.FormatSender rather than copied from the message, so the "Name
    /// &lt;address&gt;" shape promised in the From description holds only while that helper keeps
    /// it. Every other field is copied unchanged, so Received is always set, unlike the nullable
    /// Received in MessageText.
    /// </summary>
    public static MessageSummary Of(string account, Message m) =>
        new(account, m.Id, m.FolderId, MailTools.FormatSender(m), m.Subject, m.ReceivedAt, m.Unread, m.Flagged);
}

/// <summary>What search_mail found.</summary>
/// <param name="Messages">The messages found, newest first.</param>
/// <param name="Truncated">Whether more were found than are shown.</param>
/// <param name="FailedAccounts">Why an account could not be searched, one sentence for each.</param>
public sealed record SearchResult(
    [Description("The messages found, newest first.")] IReadOnlyList<MessageSummary> Messages,
    [Description("Whether more were found than are shown.")] bool Truncated,
    [Description("Why an account could not be searched, one sentence for each.")] IReadOnlyList<string> FailedAccounts);

/// <summary>One person in Hydra's address book.</summary>
/// <param name="Name">Their name.</param>
/// <param name="Address">Their email address, to write to them.</param>
public sealed record ContactMatch(
    [Description("Their name.")] string Name,
    [Description("Their email address, to write to them.")] string Address)
{
    /// <summary>
    /// Copies just the name and the address, the two fields a ContactMatch exposes to the caller.
    /// </summary>
    public static ContactMatch Of(Contact c) => new(c.Name, c.Address);
}

/// <summary>What find_contacts found.</summary>
/// <param name="People">The people who match.</param>
/// <param name="Truncated">Whether more match than are shown.</param>
public sealed record ContactSearchResult(
    [Description("The people who match.")] IReadOnlyList<ContactMatch> People,
    [Description("Whether more match than are shown.")] bool Truncated);

/// <summary>A draft saved by save_draft.</summary>
/// <param name="Account">The account whose Drafts folder holds it.</param>
/// <param name="Id">The draft's message id.</param>
public sealed record DraftSaved(
    [Description("The account whose Drafts folder holds it.")] string Account,
    [Description("The draft's message id.")] string Id);

/// <summary>One file attached to a message.</summary>
/// <param name="Name">The file's name.</param>
/// <param name="SizeBytes">Its size in bytes.</param>
/// <param name="MimeType">Its MIME type, for example application/pdf.</param>
public sealed record AttachmentInfo(
    [Description("The file's name.")] string Name,
    [Description("Its size in bytes.")] long SizeBytes,
    [Description("Its MIME type, for example application/pdf.")] string MimeType);
