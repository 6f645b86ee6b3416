// A stand-in of the Hydra app: its five seams to Hydra.Mcp, answered from a mailbox file.
using System.Text.Json;
using System.Text.Json.Serialization;
using Hydra.Engine;
using Hydra.Mcp;

namespace Hydra;

/// <summary>
/// Plays Hydra's part for its MCP server: the accounts from a mailbox file, each in its own in-memory store,
/// and the user's answers from the same file. What Hydra would show its user goes to standard error.
/// </summary>
public sealed class HydraHost : IMailboxSource, IAddressBookSource, IAccessGate, ISendConfirmation, IMailChangeReport
{
    /// <summary>How many changes Hydra keeps to undo, as its Ctrl+Z does.</summary>
    private const int UndoKept = 5;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly IReadOnlyList<Contact> _contacts;
    private readonly List<MailChange> _undoable = [];
    private readonly Lock _lock = new();

    public HydraHost(MailboxFile file)
    {
        Sessions = file.Accounts.Select(Open).ToList();
        _contacts = file.Contacts;
        Access = file.Access;
        Send = file.Send;
    }

    /// <summary>The signed-in accounts.</summary>
    public List<AccountSession> Sessions { get; }

    /// <summary>What the user answered Hydra's notification, or set in its Settings.</summary>
    public AccessDecision Access { get; set; }

    /// <summary>What the user chooses in Hydra's send window.</summary>
    public SendDecision Send { get; set; }

    public static HydraHost Load(string path) =>
        new(JsonSerializer.Deserialize<MailboxFile>(File.ReadAllText(path), Json)
            ?? throw new InvalidDataException($"{path} holds no mailbox."));

    public Task<IReadOnlyList<AccountSession>> GetSessionsAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<AccountSession>>(Sessions);

    public Task<IReadOnlyList<Contact>?> GetContactsAsync(CancellationToken ct) =>
        Task.FromResult(Sessions.Count == 0 ? null : _contacts);

    public Task<AccessDecision> CheckAsync(CancellationToken ct) => Task.FromResult(Access);

    public Task<SendDecision> ConfirmAsync(OutgoingPreview preview, CancellationToken ct)
    {
        Console.Error.WriteLine(
            $"Hydra asks the user to send this message:\nFrom: {preview.From}\nTo: {preview.To}\nCc: {preview.Cc}\n"
            + $"Bcc: {preview.Bcc}\nSubject: {preview.Subject}\n\n{preview.Body}\n\nThe user chooses: {Send}");
        return Task.FromResult(Send);
    }

    public void ReportOutcome(OutgoingPreview preview, string? failure) =>
        Console.Error.WriteLine(failure is null ? "Hydra sent the message." : $"Hydra did not send the message. {failure}");

    public void Changed(MailChange change)
    {
        Console.Error.WriteLine(change.Sentence("Hydra"));

        if (!change.Undoable)
            return;

        lock (_lock)
        {
            _undoable.Add(change);

            if (_undoable.Count > UndoKept)
                _undoable.RemoveAt(0);
        }
    }

    /// <summary>Moves each message of the newest undoable change back to the folder it was in.</summary>
    public async Task<string?> UndoLastAsync(CancellationToken ct)
    {
        MailChange? change;

        lock (_lock)
            change = _undoable.LastOrDefault();

        if (change is null)
            return null;

        foreach (IGrouping<string, ChangedMessage> back in change.Messages.GroupBy(m => m.Before.FolderId))
        {
            IReadOnlyList<MessageOutcome> outcomes =
                await change.Session.Mail.MoveManyAsync([.. back.Select(m => m.IdNow)], back.Key, ct);

            if (outcomes.FirstOrDefault(o => !o.Done) is { } refused)
                throw new InvalidOperationException(ActionFailure.Describe(refused.Failure, "put the messages back"));
        }

        lock (_lock)
            _undoable.Remove(change);

        string said = change.Messages.Count == 1
            ? "Hydra put a message back where it was."
            : $"Hydra put {change.Messages.Count} messages back where they were.";
        Console.Error.WriteLine(said);
        return said;
    }

    private static AccountSession Open(AccountEntry a)
    {
        var account = new Account(a.Id, a.Address, a.Name, a.Provider);
        var store = new InMemoryMailStore(account, a.Folders, a.Messages.Select(m => (
            new Message
            {
                Id = m.Id,
                FolderId = m.Folder,
                Subject = m.Subject,
                SenderName = m.FromName,
                SenderAddress = m.From,
                To = m.To,
                Cc = m.Cc,
                ReceivedAt = m.Date,
                Unread = !m.Read,
                Flagged = m.Flagged,
            },
            new MessageContent(new MessageBody(m.Body), m.Attachments ?? []))));

        return new AccountSession(account, store, new AccountConfig(a.SignatureOn, a.Signature ?? ""));
    }
}
