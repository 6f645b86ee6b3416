namespace Hydra.Mcp;

public sealed record FolderInfo(
    string Id,
    string Name,
    string ParentId,
    string Kind,
    int Unread,
    int Total);
