// A stand-in of Hydra's engine: only the members Hydra.Mcp uses.
namespace Hydra.Engine;

/// <summary>A message written to be saved as a draft or sent.</summary>
public sealed class ComposeMessage
{
    public required string AccountId { get; init; }

    public string To { get; init; } = "";

    public string Cc { get; init; } = "";

    public string Bcc { get; init; } = "";

    public string Subject { get; init; } = "";

    public string Body { get; init; } = "";

    public string? InReplyToId { get; init; }

    public ReplyContext? ReplyTo { get; init; }
}

/// <summary>The message a reply answers, so the reply joins its conversation.</summary>
public sealed record ReplyContext(string MessageId);

/// <summary>How a message was answered.</summary>
public enum ReplyVerb
{
    Reply,
}
