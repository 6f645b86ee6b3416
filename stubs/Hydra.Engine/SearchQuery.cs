// A stand-in of Hydra's engine: only the members Hydra.Mcp uses.
namespace Hydra.Engine;

/// <summary>What to search one account for.</summary>
public sealed class SearchQuery
{
    public required string Term { get; init; }

    public bool SearchBody { get; init; }

    public SearchScope Scope { get; init; }

    public required string AccountId { get; init; }
}

/// <summary>Which folders a search reaches.</summary>
public enum SearchScope
{
    AllFolders,
}

/// <summary>What a search found; Capped when the store stopped at its limit.</summary>
public sealed record SearchOutcome(IReadOnlyList<Message> Messages, bool Capped)
{
    public static SearchOutcome Empty { get; } = new([], false);
}
