namespace Hydra.Mcp;

/// <summary>Whether the user lets this app use their mail, as they answered Hydra's notification or set it in Settings.</summary>
public interface IAccessGate
{
    Task<AccessDecision> CheckAsync(CancellationToken ct);
}

/// <summary>The user's answer to whether this app may use their mail.</summary>
public enum AccessDecision
{
    Allowed,
    /// <summary>
    /// The user has said no, unlike Pending, where no answer has come yet.
    /// </summary>
    Refused,

    /// <summary>Hydra has asked, and the user has not answered yet.</summary>
    Pending,
}
