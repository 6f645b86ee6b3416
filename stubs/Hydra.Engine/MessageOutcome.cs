// A stand-in of Hydra's engine: only the members Hydra.Mcp uses.
namespace Hydra.Engine;

/// <summary>What became of one message in a change of many: its id now, or why it failed.</summary>
public sealed record MessageOutcome(bool Done, string? NewId, Exception? Failure)
{
    public static MessageOutcome Succeeded(string newId) => new(true, newId, null);

    public static MessageOutcome Failed(Exception failure) => new(false, null, failure);
}

/// <summary>One message to delete; permanently, or to Trash.</summary>
public sealed record DeleteRequest(string Id, bool Permanent);

/// <summary>What a junk report did to each message.</summary>
public sealed record JunkReport(IReadOnlyList<MessageOutcome> Outcomes);
