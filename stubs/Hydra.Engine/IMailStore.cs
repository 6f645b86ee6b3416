// A stand-in of Hydra's engine: only the members Hydra.Mcp uses.
namespace Hydra.Engine;

/// <summary>One account's mail, as its server holds it.</summary>
public interface IMailStore
{
    Task<IReadOnlyList<MailFolder>> GetFoldersAsync(string accountId, CancellationToken ct);

    /// <summary>A folder's newest messages, newest first.</summary>
    Task<IReadOnlyList<Message>> GetMessagesAsync(string folderId, int limit, CancellationToken ct);

    Task<SearchOutcome> SearchAsync(SearchQuery query, CancellationToken ct);

    Task<MessageContent> GetMessageContentAsync(string messageId, CancellationToken ct);

    Task<ReplyContext> GetReplyContextAsync(string messageId, CancellationToken ct);

    /// <returns>The id the draft is saved under.</returns>
    Task<string> SaveDraftAsync(ComposeMessage message, CancellationToken ct);

    Task SendAsync(ComposeMessage message, CancellationToken ct);

    Task MarkAnsweredAsync(string messageId, ReplyVerb verb, CancellationToken ct);

    Task<IReadOnlyList<MessageOutcome>> MarkReadManyAsync(IReadOnlyList<string> ids, bool read, CancellationToken ct);

    Task<IReadOnlyList<MessageOutcome>> FlagManyAsync(IReadOnlyList<string> ids, bool flagged, CancellationToken ct);

    Task<IReadOnlyList<MessageOutcome>> MoveManyAsync(IReadOnlyList<string> ids, string folderId, CancellationToken ct);

    Task<IReadOnlyList<MessageOutcome>> ArchiveManyAsync(IReadOnlyList<string> ids, CancellationToken ct);

    Task<IReadOnlyList<MessageOutcome>> DeleteManyAsync(IReadOnlyList<DeleteRequest> requests, CancellationToken ct);

    Task<JunkReport> ReportJunkManyAsync(IReadOnlyList<string> ids, bool junk, CancellationToken ct);
}
