// A stand-in of Hydra's engine: only the members Hydra.Mcp uses.
namespace Hydra.Engine;

/// <summary>A message's headers and state, without its body.</summary>
public sealed class Message
{
    public required string Id { get; init; }

    public required string FolderId { get; init; }

    public string Subject { get; init; } = "";

    public string SenderName { get; init; } = "";

    public string SenderAddress { get; init; } = "";

    public string To { get; init; } = "";

    public string? Cc { get; init; }

    public DateTimeOffset ReceivedAt { get; init; }

    public bool Unread { get; set; }

    /// <summary>Whether the message is flagged.</summary>
    public bool Flagged { get; set; }

    /// <summary>The same message held under another id, in another folder, as after a move.</summary>
    public Message CopyAt(string newId, string folderId) => new()
    {
        Id = newId,
        FolderId = folderId,
        Subject = Subject,
        SenderName = SenderName,
        SenderAddress = SenderAddress,
        To = To,
        Cc = Cc,
        ReceivedAt = ReceivedAt,
        Unread = Unread,
        Flagged = Flagged,
    };
}
