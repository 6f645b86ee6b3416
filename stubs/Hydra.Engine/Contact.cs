// A stand-in of Hydra's engine: only the members Hydra.Mcp uses.
namespace Hydra.Engine;

/// <summary>A person in Hydra's address book.</summary>
public sealed record Contact(string Name, string Address);
