// A stand-in of Hydra's engine: one account's mail held in memory, in place of its server.
namespace Hydra.Engine;

/// <summary>
/// One account's folders and messages in memory. Like an IMAP server, it gives a message a new id
/// whenever it moves, and it hands out copies, so what a caller holds is never changed under it.
/// </summary>
public sealed class InMemoryMailStore : IMailStore
{
    /// <summary>How many messages one search returns before it is cut short.</summary>
    private const int SearchCap = 100;

    private readonly Account _owner;
    private readonly IReadOnlyList<MailFolder> _folders;
    private readonly Dictionary<string, (Message Message, MessageContent Content)> _messages = [];
    private readonly HashSet<string> _answered = [];
    private readonly Lock _lock = new();
    private int _lastId;

    public InMemoryMailStore(Account owner, IReadOnlyList<MailFolder> folders,
        IEnumerable<(Message Message, MessageContent Content)> messages)
    {
        _owner = owner;
        _folders = folders;

        foreach ((Message message, MessageContent content) in messages)
            _messages[message.Id] = (message, content);
    }

    public Task<IReadOnlyList<MailFolder>> GetFoldersAsync(string accountId, CancellationToken ct) => Locked(() =>
        (IReadOnlyList<MailFolder>)_folders.Select(f => f with
        {
            UnreadCount = InFolder(f.Id).Count(m => m.Unread),
            TotalCount = InFolder(f.Id).Count(),
        }).ToList());

    public Task<IReadOnlyList<Message>> GetMessagesAsync(string folderId, int limit, CancellationToken ct) => Locked(() =>
        (IReadOnlyList<Message>)InFolder(Folder(folderId).Id).OrderByDescending(m => m.ReceivedAt).Take(limit).Select(Copy).ToList());

    public Task<SearchOutcome> SearchAsync(SearchQuery query, CancellationToken ct) => Locked(() =>
    {
        bool Has(string text) => text.Contains(query.Term, StringComparison.OrdinalIgnoreCase);

        List<Message> found = _messages.Values
            .Where(e => Has(e.Message.SenderName) || Has(e.Message.SenderAddress) || Has(e.Message.Subject)
                || (query.SearchBody && Has(e.Content.Body.Text)))
            .Select(e => e.Message)
            .OrderByDescending(m => m.ReceivedAt)
            .ToList();

        return new SearchOutcome(found.Take(SearchCap).Select(Copy).ToList(), found.Count > SearchCap);
    });

    public Task<MessageContent> GetMessageContentAsync(string messageId, CancellationToken ct) =>
        Locked(() => Entry(messageId).Content);

    public Task<ReplyContext> GetReplyContextAsync(string messageId, CancellationToken ct) =>
        Locked(() => new ReplyContext(Entry(messageId).Message.Id));

    public Task<string> SaveDraftAsync(ComposeMessage message, CancellationToken ct) =>
        Locked(() => Add(message, FolderKind.Drafts));

    public Task SendAsync(ComposeMessage message, CancellationToken ct) =>
        Locked(() => Add(message, FolderKind.Sent));

    public Task MarkAnsweredAsync(string messageId, ReplyVerb verb, CancellationToken ct) =>
        Locked(() => _answered.Add(Entry(messageId).Message.Id));

    public Task<IReadOnlyList<MessageOutcome>> MarkReadManyAsync(IReadOnlyList<string> ids, bool read, CancellationToken ct) =>
        Each(ids, id =>
        {
            Entry(id).Message.Unread = !read;
            return id;
        });

    public Task<IReadOnlyList<MessageOutcome>> FlagManyAsync(IReadOnlyList<string> ids, bool flagged, CancellationToken ct) =>
        Each(ids, id =>
        {
            Entry(id).Message.Flagged = flagged;
            return id;
        });

    public Task<IReadOnlyList<MessageOutcome>> MoveManyAsync(IReadOnlyList<string> ids, string folderId, CancellationToken ct) =>
        Each(ids, id => Move(id, Folder(folderId)));

    public Task<IReadOnlyList<MessageOutcome>> ArchiveManyAsync(IReadOnlyList<string> ids, CancellationToken ct) =>
        Each(ids, id => Move(id, Folder(FolderKind.Archive)));

    public Task<IReadOnlyList<MessageOutcome>> DeleteManyAsync(IReadOnlyList<DeleteRequest> requests, CancellationToken ct) =>
        Each(requests, r => r.Permanent && _messages.Remove(r.Id) ? r.Id : Move(r.Id, Folder(FolderKind.Trash)));

    public async Task<JunkReport> ReportJunkManyAsync(IReadOnlyList<string> ids, bool junk, CancellationToken ct) =>
        new(await Each(ids, id => Move(id, Folder(junk ? FolderKind.Junk : FolderKind.Inbox))));

    private Task<T> Locked<T>(Func<T> work)
    {
        lock (_lock)
        {
            try
            {
                return Task.FromResult(work());
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }
    }

    /// <summary>Changes each message on its own, so one that fails does not stop the rest.</summary>
    private Task<IReadOnlyList<MessageOutcome>> Each<T>(IReadOnlyList<T> items, Func<T, string> change) => Locked(() =>
        (IReadOnlyList<MessageOutcome>)items.Select(item =>
        {
            try
            {
                return MessageOutcome.Succeeded(change(item));
            }
            catch (InvalidOperationException e)
            {
                return MessageOutcome.Failed(e);
            }
        }).ToList());

    private IEnumerable<Message> InFolder(string folderId) =>
        _messages.Values.Select(e => e.Message).Where(m => m.FolderId == folderId);

    private (Message Message, MessageContent Content) Entry(string id) =>
        _messages.TryGetValue(id, out var entry)
            ? entry
            : throw new InvalidOperationException($"{_owner.EmailAddress} has no message {id}.");

    private MailFolder Folder(string id) =>
        _folders.FirstOrDefault(f => f.Id == id && f.HoldsMail)
        ?? throw new InvalidOperationException($"{_owner.EmailAddress} has no folder {id}.");

    private MailFolder Folder(FolderKind kind) =>
        _folders.FirstOrDefault(f => f.Kind == kind)
        ?? throw new InvalidOperationException($"{_owner.EmailAddress} has no {kind} folder.");

    /// <summary>An id no message holds, as a server gives a message it has just stored.</summary>
    private string NewId()
    {
        string id;

        do
            id = $"{_owner.Id}-{++_lastId}";
        while (_messages.ContainsKey(id));

        return id;
    }

    private static Message Copy(Message m) => m.CopyAt(m.Id, m.FolderId);

    private string Move(string id, MailFolder to)
    {
        (Message message, MessageContent content) = Entry(id);
        Message moved = message.CopyAt(NewId(), to.Id);
        _messages.Remove(id);
        _messages[moved.Id] = (moved, content);
        return moved.Id;
    }

    private string Add(ComposeMessage draft, FolderKind kind)
    {
        var message = new Message
        {
            Id = NewId(),
            FolderId = Folder(kind).Id,
            Subject = draft.Subject,
            SenderName = _owner.DisplayName,
            SenderAddress = _owner.EmailAddress,
            To = draft.To,
            Cc = draft.Cc.Length == 0 ? null : draft.Cc,
            ReceivedAt = DateTimeOffset.Now,
        };

        _messages[message.Id] = (message, new MessageContent(new MessageBody(draft.Body), []));
        return message.Id;
    }
}
