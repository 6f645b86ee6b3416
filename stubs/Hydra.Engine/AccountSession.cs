// A stand-in of Hydra's engine: only the members Hydra.Mcp uses.
namespace Hydra.Engine;

/// <summary>A signed-in account with the store that reaches its mail and its settings.</summary>
public sealed record AccountSession(Account Account, IMailStore Mail, AccountConfig Config);

/// <summary>An account's settings that shape what it sends.</summary>
public sealed record AccountConfig(bool SignatureEnabled, string SignatureText);
