// A stand-in of Hydra's engine: only the members Hydra.Mcp uses.
namespace Hydra.Engine;

/// <summary>A message's body and attachments, fetched on their own.</summary>
public sealed record MessageContent(MessageBody Body, IReadOnlyList<Attachment> Attachments);

/// <summary>A message's body as plain text.</summary>
public sealed record MessageBody(string Text);

/// <summary>One attached file.</summary>
public sealed record Attachment(string Name, long SizeBytes, string MimeType);
