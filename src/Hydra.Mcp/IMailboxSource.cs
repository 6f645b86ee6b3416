using Hydra.Engine;

namespace Hydra.Mcp;

/// <summary>Hydra's accounts, asked for at every call, so an account signed in or out since shows at once.</summary>
public interface IMailboxSource
{
    /// <summary>The accounts signed in to Hydra now.</summary>
    Task<IReadOnlyList<AccountSession>> GetSessionsAsync(CancellationToken ct);
}
