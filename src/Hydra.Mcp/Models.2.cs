using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Hydra.Mcp;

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
/// The result of undo_move. Said says what was reverted.
/// </summary>
public sealed record UndoResult(string Said);
